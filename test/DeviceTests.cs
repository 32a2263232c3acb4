/*
 * Integration tests for suppliers, device categories, devices, SOP checklists of devices and of
 * device models, and the check plan, detail and result services. Most calls run in-process: the
 * Call helpers resolve an app service inside InProcessAsync, so each call gets its own scope and
 * committed unit of work as the default test user and tenant. Failures there surface as the
 * service's own exceptions, such as EntityNotFoundException, UserFriendlyException or
 * AbpAuthorizationException, not as HTTP statuses. The check services are driven over HTTP
 * instead. All tests share one database, so filter texts and expected counts rely on names from
 * different tests not overlapping.
 */
using System.Net;
using System.Text.Json;
using Am.AssetProperty;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.DeviceModels;
using Jalrinix.DeviceManagement.DeviceModels.Dtos;
using Jalrinix.DeviceManagement.Devices;
using Jalrinix.DeviceManagement.Devices.Dtos;
using Jalrinix.DeviceManagement.Shared;
using Jalrinix.DeviceManagement.Suppliers;
using Jalrinix.WorkList.ListDefine;
using Microsoft.Extensions.DependencyInjection;
using RootModel.Instance;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Jalrinix.DeviceManagement
{
    /// <summary>
    /// One shared host for every test in the class, and so one shared database.
    /// </summary>
    public class DeviceTests : IClassFixture<DeviceManagementHostFactory>
    {
        private readonly DeviceManagementHostFactory _host;

        public DeviceTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        /// <summary>
        /// Resolves TService from the scope's provider and runs the action in a unit of work of its
        /// own; Devices and Models fix the service type so their lambdas need no type arguments.
        /// </summary>
        private Task<T> Call<TService, T>(Func<TService, Task<T>> action) => _host.InProcessAsync(sp => action(sp.GetRequiredService<TService>()));

        private Task Call<TService>(Func<TService, Task> action) => _host.InProcessAsync(sp => action(sp.GetRequiredService<TService>()));

        private Task<T> Devices<T>(Func<IDeviceAppService, Task<T>> action) => Call(action);

        private Task Devices(Func<IDeviceAppService, Task> action) => Call(action);

        private Task<T> Models<T>(Func<IDeviceModelAppService, Task<T>> action) => Call(action);

        private Task Models(Func<IDeviceModelAppService, Task> action) => Call(action);

        /// <summary>
        /// Reads a checklist's raw items through IListDataManager; the tests use it to get item ids
        /// by position or by name.
        /// </summary>
        private Task<List<ListDataItem>> ItemsAsync(Guid listId) => Call<IListDataManager, List<ListDataItem>>(m => m.FindItemsAsync(listId));

        /// <summary>
        /// One attachment DTO per token, with file name token + ".pdf"; the tests compare tokens
        /// only.
        /// </summary>
        private static List<CreateAttachmentDto> Files(params string[] tokens) => tokens.Select(t => new CreateAttachmentDto { FileToken = t, FileName = t + ".pdf" }).ToList();

        [Fact]
        public async Task Suppliers_are_created_filtered_paged_updated_and_deleted()
        {
            // Each field is derived from name, alias or city, so every filter below has its own
            // field to match.
            Task<SupplierDto> Create(string name, string alias, string city, bool abroad) => Call<ISupplierAppService, SupplierDto>(s => s.CreateAsync(new SupplierCreateDto
            {
                Name = name, Alias = alias, City = city, Address = city + "路1号", Contact = alias + "经理", Email = alias + "@mail.cn", IsAbroad = abroad, Description = name + "供货"
            }));
            var motor = await Create("华东电机", "HD", "上海", false);
            await Create("华南阀门", "HN", "广州", false);
            await Create("西门子", "SIE", "慕尼黑", true);

            // Traced against the three suppliers: FilterText "华" matches the two names starting
            // with it, giving 2. Address "上海路" matches only the address built as city + "路1号".
            // Contact "HD" matches only "HD经理". Email "SIE@" matches only the abroad supplier.
            // IsAbroad false matches 2. Every other filter matches 1.
            var filters = new[]
            {
                new GetSuppliersInput { FilterText = "华" }, new GetSuppliersInput { Name = "电机" }, new GetSuppliersInput { Alias = "SIE" },
                new GetSuppliersInput { City = "广州" }, new GetSuppliersInput { Address = "上海路" }, new GetSuppliersInput { Contact = "HD" },
                new GetSuppliersInput { Email = "SIE@" }, new GetSuppliersInput { IsAbroad = false }, new GetSuppliersInput { Description = "阀门" }
            };
            var counts = new List<long>();
            foreach (var filter in filters)
            {
                counts.Add((await Call<ISupplierAppService, Volo.Abp.Application.Dtos.PagedResultDto<SupplierDto>>(s => s.GetListAsync(filter))).TotalCount);
            }
            Assert.Equal(new long[] { 2, 1, 1, 1, 1, 1, 1, 2, 1 }, counts);
            // The same two matches sorted by Name, skip 1, take 1: 华东电机 sorts first, so the single
            // item on the page is 华南阀门, while TotalCount stays 2.
            var page = await Call<ISupplierAppService, Volo.Abp.Application.Dtos.PagedResultDto<SupplierDto>>(s => s.GetListAsync(new GetSuppliersInput { FilterText = "华", Sorting = "Name", SkipCount = 1, MaxResultCount = 1 }));
            Assert.Equal(2, page.TotalCount);
            Assert.Equal("华南阀门", Assert.Single(page.Items).Name);
            // The entity gets the test tenant from the tenant change made in InProcessAsync.
            var stored = await Call<IRepository<Supplier, Guid>, Supplier>(r => r.GetAsync(motor.Id));
            Assert.Equal(DeviceManagementHostFactory.TenantId, stored.TenantId);

            // Only Name and City are sent, and Alias comes back null, so the update writes every
            // field from the DTO rather than merging.
            await Call<ISupplierAppService, SupplierDto>(s => s.UpdateAsync(motor.Id, new SupplierUpdateDto { Name = "华东电机集团", City = "杭州" }));
            var updated = await Call<ISupplierAppService, SupplierDto>(s => s.GetAsync(motor.Id));
            Assert.Equal(("华东电机集团", "杭州", (string)null), (updated.Name, updated.City, updated.Alias));
            await Call<ISupplierAppService>(s => s.DeleteAsync(motor.Id));
            await Assert.ThrowsAsync<EntityNotFoundException>(() => Call<ISupplierAppService, SupplierDto>(s => s.GetAsync(motor.Id)));
        }

        [Fact]
        public async Task Suppliers_refuse_a_caller_without_the_permission()
        {
            // The unprivileged user has an empty permission list; the refusal message names the
            // permission that was required.
            var refused = await Assert.ThrowsAsync<Volo.Abp.Authorization.AbpAuthorizationException>(() => _host.InProcessAsync(
                sp => sp.GetRequiredService<ISupplierAppService>().CreateAsync(new SupplierCreateDto { Name = "无权供应商" }),
                DeviceManagementHostFactory.UnprivilegedUserId));

            Assert.Contains("ProductTreeManagement.Suppliers", refused.Message);
        }

        [Fact]
        public async Task Devices_get_a_new_code_on_every_create_and_look_up_categories_and_suppliers()
        {
            var pump = await Call<IDeviceCategoryAppService, DeviceCategoryDto>(s => s.CreateAsync(new DeviceCategoryCreateDto { Name = "离心泵" }));
            await Call<IDeviceCategoryAppService, DeviceCategoryDto>(s => s.CreateAsync(new DeviceCategoryCreateDto { Name = "真空泵" }));
            await Call<ISupplierAppService, SupplierDto>(s => s.CreateAsync(new SupplierCreateDto { Name = "金泉泵业" }));

            // Both creates send Code "X", but each device gets a generated code starting with
            // "SB", and the two codes differ.
            var first = await Devices(s => s.CreateAsync(new DeviceCreateDto { Code = "X", Name = "1号泵", CategoryId = pump.Id }));
            var second = await Devices(s => s.CreateAsync(new DeviceCreateDto { Code = "X", Name = "2号泵" }));
            Assert.StartsWith("SB", first.Code);
            Assert.NotEqual(first.Code, second.Code);
            Assert.Equal(pump.Id, (await Devices(s => s.GetAsync(first.Id))).CategoryId);
            await Devices(s => s.UpdateAsync(first.Id, new DeviceUpdateDto { Code = first.Code, Name = "1号离心泵" }));
            Assert.Equal("1号离心泵", (await Devices(s => s.GetAsync(first.Id))).Name);
            await Devices(s => s.DeleteAsync(first.Id));
            await Assert.ThrowsAsync<EntityNotFoundException>(() => Devices(s => s.GetAsync(first.Id)));

            // Filter "泵" matches both categories, so TotalCount is 2 while MaxResultCount 1 limits
            // Items to one.
            var categories = await Devices(s => s.GetCategoryLookupAsync(new LookupRequestDto { Filter = "泵", MaxResultCount = 1 }));
            Assert.Equal(2, categories.TotalCount);
            Assert.Single(categories.Items);
            // The supplier lookup exposes the supplier name as DisplayName.
            var suppliers = await Devices(s => s.GetSupplierLookupAsync(new LookupRequestDto { Filter = "泵业", MaxResultCount = 10 }));
            Assert.Equal("金泉泵业", Assert.Single(suppliers.Items).DisplayName);
        }

        [Fact]
        public async Task Device_categories_are_listed_by_text_and_parent_updated_and_deleted()
        {
            var root = await Call<IDeviceCategoryAppService, DeviceCategoryDto>(s => s.CreateAsync(new DeviceCategoryCreateDto { Name = "动设备" }));
            var fan = await Call<IDeviceCategoryAppService, DeviceCategoryDto>(s => s.CreateAsync(new DeviceCategoryCreateDto { Name = "风机", ParentId = root.Id }));
            await Call<IDeviceCategoryAppService, DeviceCategoryDto>(s => s.CreateAsync(new DeviceCategoryCreateDto { Name = "压缩机", ParentId = root.Id }));

            // Children of root sorted by Name descending, one per page: TotalCount is 2, and 风机
            // sorts before 压缩机 in descending order.
            var children = await Call<IDeviceCategoryAppService, Volo.Abp.Application.Dtos.PagedResultDto<DeviceCategoryDto>>(s => s.GetListAsync(new GetCategoriesInput { ParentId = root.Id, MaxResultCount = 1, Sorting = "Name desc" }));
            Assert.Equal(2, children.TotalCount);
            Assert.Equal("风机", Assert.Single(children.Items).Name);
            // The rename keeps the same ParentId; the text filter then finds the category by its
            // new name.
            await Call<IDeviceCategoryAppService, DeviceCategoryDto>(s => s.UpdateAsync(fan.Id, new DeviceCategoryUpdateDto { Name = "轴流风机", ParentId = root.Id }));
            Assert.Equal("轴流风机", (await Call<IDeviceCategoryAppService, DeviceCategoryDto>(s => s.GetAsync(fan.Id))).Name);
            Assert.Equal(1, (await Call<IDeviceCategoryAppService, Volo.Abp.Application.Dtos.PagedResultDto<DeviceCategoryDto>>(s => s.GetListAsync(new GetCategoriesInput { FilterText = "轴流" }))).TotalCount);
            await Call<IDeviceCategoryAppService>(s => s.DeleteAsync(fan.Id));
            await Assert.ThrowsAsync<EntityNotFoundException>(() => Call<IDeviceCategoryAppService, DeviceCategoryDto>(s => s.GetAsync(fan.Id)));
        }

        [Fact]
        public async Task Device_sop_checklists_are_kept_with_items_and_attachments_bound_and_unbound()
        {
            Guid device = Guid.NewGuid(), other = Guid.NewGuid();
            // SOP calls for a device need an Asset with that id; the next test shows an unknown id
            // is refused.
            await Call<IRepository<Asset, Guid>>(async r => { await r.InsertAsync(new Asset(device)); await r.InsertAsync(new Asset(other)); });
            var created = await Devices(s => s.CreateSopAsync(new CreateDeviceSopDto
            {
                List = new DeviceSopDto { Name = "日点检", DeviceId = device },
                Items = new() { new() { Name = "油位", Sort = 1, Attachments = Files("t1") }, new() { Name = "噪音", Sort = 2 } }
            }));
            var sop = Assert.Single((await Devices(s => s.GetSopsAsync(new GetDeviceSopInput { DeviceId = device }))).Items);
            // List.Id is nullable in the DTO; the test expects it to be set after creation.
            var listId = sop.List.Id!.Value;
            Assert.Equal(listId, created.List.Id);
            Assert.Equal(new[] { "油位", "噪音" }, sop.Items.Select(x => x.Name));
            Assert.Equal("t1", Assert.Single(sop.Items[0].Attachments).FileToken);
            // The raw items are read in creation order, so items[0] is 油位 and items[1] is 噪音.
            var items = await ItemsAsync(listId);
            Guid oil = items[0].Id, noise = items[1].Id;

            // Renames the list, adds 温度 with t3, replaces 油位's attachment t1 with t2 and removes
            // 噪音; sorted by Sort, the list reads "油位:t2", "温度:t3", which shows attachments are
            // replaced, not appended.
            await Devices(s => s.UpdateSopAsync(new DeviceSopDto { Id = listId, Name = "周点检", DeviceId = device }));
            await Devices(s => s.AddSopItemAsync(device, listId, new CreateDeviceSopItemDto { Name = "温度", Sort = 3, Attachments = Files("t3") }));
            await Devices(s => s.UpdateSopItemAsync(device, listId, new CreateDeviceSopItemDto { ListDataItemId = oil, Name = "油位", Sort = 1, Attachments = Files("t2") }));
            await Devices(s => s.RemoveSopItemAsync(device, listId, noise));
            var one = await Devices(s => s.GetSopAsync(device, listId));
            Assert.Equal("周点检", one.List.Name);
            Assert.Equal(new[] { "油位:t2", "温度:t3" }, one.Items.OrderBy(x => x.Sort).Select(x => x.Name + ":" + string.Join(",", x.Attachments.Select(a => a.FileToken))));
            // An empty Attachments list clears every attachment of the item.
            await Devices(s => s.UpdateSopItemAsync(device, listId, new CreateDeviceSopItemDto { ListDataItemId = oil, Name = "油位", Sort = 1, Attachments = new() }));
            Assert.Empty((await Devices(s => s.GetSopAsync(device, listId))).Items.Single(x => x.Name == "油位").Attachments);

            // RemoveSop unbinds the list from the device but keeps it. It then shows up among
            // unoccupied lists under its new name 周点检, still with 温度 and t3. BindSop attaches it
            // to the other asset.
            await Devices(s => s.RemoveSopAsync(device, listId));
            Assert.Empty((await Devices(s => s.GetSopsAsync(new GetDeviceSopInput { DeviceId = device }))).Items);
            var unbound = await Devices(s => s.GetUnoccupiedSopsAsync(new FilterPagedRequestDto { Filter = "周", MaxResultCount = 10 }));
            Assert.Equal(1, unbound.TotalCount);
            Assert.Contains(unbound.Items[0].Items, x => x.Name == "温度" && x.Attachments.Single().FileToken == "t3");
            await Devices(s => s.BindSopAsync(other, listId));
            Assert.Equal(listId, Assert.Single((await Devices(s => s.GetSopsAsync(new GetDeviceSopInput { DeviceId = other }))).Items).List.Id);
        }

        [Fact]
        public async Task Device_sop_changes_are_refused_for_unknown_devices_and_duplicate_names()
        {
            var device = Guid.NewGuid();
            await Call<IRepository<Asset, Guid>, Asset>(r => r.InsertAsync(new Asset(device)));
            // An unknown device id gives a UserFriendlyException here, whereas an unknown device
            // model id in the model test gives EntityNotFoundException.
            var unknown = await Assert.ThrowsAsync<UserFriendlyException>(() => Devices(s => s.GetSopsAsync(new GetDeviceSopInput { DeviceId = Guid.NewGuid() })));
            Assert.Contains("未找到", unknown.Message);
            // Two lists, A and B, on the same device, each with items "1" and "2".
            foreach (var name in new[] { "A", "B" })
            {
                await Devices(s => s.CreateSopAsync(new CreateDeviceSopDto { List = new DeviceSopDto { Name = name, DeviceId = device }, Items = new() { new() { Name = "1" }, new() { Name = "2" } } }));
            }
            var b = (await Devices(s => s.GetSopsAsync(new GetDeviceSopInput { DeviceId = device, Filter = "B" }))).Items.Single().List.Id!.Value;
            // Renaming B to A is refused; renaming item "2" to "1" within B is refused as well,
            // each with its own message.
            var duplicate = await Assert.ThrowsAsync<UserFriendlyException>(() => Devices(s => s.UpdateSopAsync(new DeviceSopDto { Id = b, Name = "A", DeviceId = device })));
            Assert.Equal("SOP清单名称必须唯一", duplicate.Message);
            var second = (await ItemsAsync(b)).Single(x => x.Name == "2").Id;
            var item = await Assert.ThrowsAsync<UserFriendlyException>(() => Devices(s => s.UpdateSopItemAsync(device, b, new CreateDeviceSopItemDto { ListDataItemId = second, Name = "1" })));
            Assert.Equal("SOP清单项名称必须唯一", item.Message);
        }

        [Fact]
        public async Task Device_model_sop_checklists_are_kept_and_made_from_a_source_list()
        {
            Guid model = Guid.NewGuid(), other = Guid.NewGuid();
            // ModelInstance rows stand for the device models that SOP model calls are made
            // against.
            await Call<IRepository<ModelInstance, Guid>>(async r => { await r.InsertAsync(new ModelInstance(model)); await r.InsertAsync(new ModelInstance(other)); });
            await Models(s => s.CreateSopAsync(new CreateDeviceModelSopDto { List = new DeviceModelSopDto { Name = "模板", DeviceModelId = model }, Items = new() { new() { Name = "紧固" } } }));
            var template = Assert.Single((await Models(s => s.GetSopsAsync(new GetDeviceModelSopInput { DeviceModelId = model }))).Items).List.Id!.Value;
            // Unbinding the template leaves exactly one unoccupied model list.
            await Models(s => s.RemoveSopAsync(model, template));
            Assert.Equal(1, (await Models(s => s.GetUnoccupiedSopsAsync(new FilterPagedRequestDto { MaxResultCount = 10 }))).TotalCount);

            // Created from the template through SourceListId; afterwards no unoccupied model list
            // remains, so the source list is taken up by this creation.
            var made = await Models(s => s.CreateSopAsync(new CreateDeviceModelSopDto
            {
                SourceListId = template,
                List = new DeviceModelSopDto { Name = "保养", DeviceModelId = model },
                Items = new() { new() { Name = "紧固", Sort = 1, Attachments = Files("m1") }, new() { Name = "润滑", Sort = 2 } }
            }));
            Assert.Equal(0, (await Models(s => s.GetUnoccupiedSopsAsync(new FilterPagedRequestDto { MaxResultCount = 10 }))).TotalCount);
            var sop = Assert.Single((await Models(s => s.GetSopsAsync(new GetDeviceModelSopInput { DeviceModelId = model }))).Items);
            var listId = sop.List.Id!.Value;
            Assert.Equal(listId, made.List.Id);
            Assert.Equal(model, sop.List.DeviceModelId);
            Assert.Equal("m1", Assert.Single(sop.Items[0].Attachments).FileToken);
            var items = await ItemsAsync(listId);

            // CreateSop with an existing List.Id updates that list. The item given by
            // ListDataItemId gets m2 in place of m1, and an item without an id, 清洁, is added.
            await Models(s => s.CreateSopAsync(new CreateDeviceModelSopDto
            {
                List = new DeviceModelSopDto { Id = listId, Name = "月保养", DeviceModelId = model },
                Items = new() { new() { ListDataItemId = items[0].Id, Name = "紧固", Sort = 1, Attachments = Files("m2") }, new() { Name = "清洁", Sort = 3 } }
            }));
            await Models(s => s.AddSopItemAsync(model, listId, new CreateDeviceModelSopItemDto { Name = "点检", Sort = 4 }));
            // items[1], 润滑, is renamed to 加油 and kept at Sort 2.
            await Models(s => s.UpdateSopItemAsync(model, listId, new CreateDeviceModelSopItemDto { ListDataItemId = items[1].Id, Name = "加油", Sort = 2 }));
            var cleaning = (await ItemsAsync(listId)).Single(x => x.Name == "清洁").Id;
            await Models(s => s.RemoveSopItemAsync(model, listId, cleaning));
            await Models(s => s.UpdateSopAsync(new DeviceModelSopDto { Id = listId, Name = "年保养", DeviceModelId = model }));
            var one = await Models(s => s.GetSopAsync(model, listId));
            Assert.Equal("年保养", one.List.Name);
            // After removing 清洁, the items by Sort are "紧固:m2", "加油:" and "点检:", the last two
            // without attachments.
            Assert.Equal(new[] { "紧固:m2", "加油:", "点检:" }, one.Items.OrderBy(x => x.Sort).Select(x => x.Name + ":" + string.Join(",", x.Attachments.Select(a => a.FileToken))));
            await Models(s => s.UpdateSopItemAsync(model, listId, new CreateDeviceModelSopItemDto { ListDataItemId = items[0].Id, Name = "紧固", Sort = 1, Attachments = new() }));
            Assert.Empty((await Models(s => s.GetSopAsync(model, listId))).Items.Single(x => x.Name == "紧固").Attachments);

            // Binding to the other model moves the list: the first model then has none, and the
            // other has one.
            await Models(s => s.BindSopAsync(other, listId));
            Assert.Empty((await Models(s => s.GetSopsAsync(new GetDeviceModelSopInput { DeviceModelId = model }))).Items);
            Assert.Single((await Models(s => s.GetSopsAsync(new GetDeviceModelSopInput { DeviceModelId = other }))).Items);
            await Assert.ThrowsAsync<EntityNotFoundException>(() => Models(s => s.GetSopsAsync(new GetDeviceModelSopInput { DeviceModelId = Guid.NewGuid() })));
        }

        [Fact]
        public async Task Device_check_plans_details_and_results_are_kept_sorted_and_paged()
        {
            // Each of the three services is checked over HTTP with the same create, list, update,
            // delete and get sequence, created from an empty input.
            foreach (var service in new[] { "DeviceCheckPlan", "DeviceCheckDetail", "DeviceCheckResult" })
            {
                var ids = new List<Guid>();
                for (var i = 0; i < 3; i++)
                {
                    ids.Add((await _host.CallAsync<JsonElement>(service, "Create", new { input = new { } })).GetProperty("id").GetGuid());
                }
                async Task<List<Guid>> ListAsync(string sorting, int skip, int max)
                {
                    var page = await _host.CallAsync<JsonElement>(service, "GetList", new { input = new { Sorting = sorting, SkipCount = skip, MaxResultCount = max } });
                    // Each page reports a total of 3, so only these three records are expected to
                    // exist for each service.
                    Assert.Equal(3, page.GetProperty("totalCount").GetInt64());
                    return page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id").GetGuid()).ToList();
                }
                var descending = await ListAsync("Id desc", 0, 10);
                // Ascending order is the descending list reversed; skip 1, take 1 in descending
                // order gives its second entry.
                Assert.Equal(descending.AsEnumerable().Reverse(), await ListAsync("Id", 0, 10));
                Assert.Equal(descending[1], Assert.Single(await ListAsync("Id desc", 1, 1)));
                // Update returns the DTO with the same id.
                Assert.Equal(ids[0], (await _host.CallAsync<JsonElement>(service, "Update", new { id = ids[0], input = new { } })).GetProperty("id").GetGuid());
                await _host.CallAsync<JsonElement>(service, "Delete", new { id = ids[0] });
                // After the delete, Get answers 404.
                Assert.Equal(HttpStatusCode.NotFound, (await _host.PostAsync(service, "Get", new { id = ids[0] })).StatusCode);
            }
        }
    }
}
