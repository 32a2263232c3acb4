/*
 * Integration tests that share one DeviceManagementHostFactory across their facts. Each fact seeds
 * rows straight through repositories, then drives the plan, group, package, synchronizer,
 * auto-affirm and export services and checks their results and refusal messages. Services are
 * reached in two ways: in process, by resolving a service from the host's provider (optionally as
 * a given user), or over HTTP through CallAsync/PostAsync. Helpers build assets and devices,
 * product-tree placements, maintenance records with two SOP items and one detail per device,
 * packages whose device states are set before SyncState, and work orders. Time-driven behaviour is
 * reached by advancing the host's jobs with RunJobsAsync or by calling a worker's TriggerAsync
 * directly.
 */
using System.Net;
using System.Text.Json;
using DataPipeline;
using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.AssetManagement.AssetExtraPropertyConfigs;
using Jalrinix.AssetManagement.AssetScraps.Dtos;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Jalrinix.DeviceManagement.DeviceMainteabces.DailyDeviceMainteabces.Packagess;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.EpPlusExcelExport;
using Jalrinix.DeviceManagement.DeviceMainteabces.Groups;
using Jalrinix.DeviceManagement.DeviceMainteabces.Groups.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess;
using Jalrinix.DeviceManagement.DeviceMainteabces.PlanFlowable;
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.ProductStructureManagement.ProductStructures;
using Jalrinix.Workflow.Workflows;
using Jalrinix.WorkList.ListDefine;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.SettingManagement;
using Xunit;
using PkgState = Jalrinix.DeviceManagement.DeviceMainteabces.Packages.DeviceMainteabcePackageState;
using PlanState = Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans.DeviceMainteabcePlanState;

namespace Jalrinix.DeviceManagement
{
    /// <summary>
    /// IClassFixture hands every fact the same host instance, which the constructor keeps in _host.
    /// </summary>
    public class DeviceMainteabcePlanTests : IClassFixture<DeviceManagementHostFactory>
    {
        /// <summary>
        /// Tenant id stamped on every seeded row that carries a tenant. The auto-affirm fact also
        /// seeds a tenant row with this id.
        /// </summary>
        private static readonly Guid Tenant = DeviceManagementHostFactory.TenantId;
        private readonly DeviceManagementHostFactory _host;

        public DeviceMainteabcePlanTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        /// <summary>
        /// Inserts all rows of one entity type in a host scope with autoSave, so later calls made
        /// in other scopes read them back. Seeding different types therefore takes one call per
        /// type, as in DeviceAsync.
        /// </summary>
        private Task InsertAsync<T>(params T[] rows) where T : class, Volo.Abp.Domain.Entities.IEntity
            => _host.InProcessAsync(sp => sp.GetRequiredService<IRepository<T>>().InsertManyAsync(rows, autoSave: true));

        /// <summary>
        /// Resolves TService inside the host and runs the call. A non-null user is handed to the
        /// host as the caller; the permission check at the end of the first fact relies on this.
        /// </summary>
        private Task<T> InProcessAsync<TService, T>(Func<TService, Task<T>> call, Guid? user = null)
            => _host.InProcessAsync(sp => call(sp.GetRequiredService<TService>()), user);

        /// <summary>
        /// Seeds an in-use Asset, a Device pointing at it, and an AssetExtraProperty holding
        /// workCenter as text. Names derive from code, so "T1" gives asset "资产T1" (read back at
        /// 381) and device "设备T1".
        /// </summary>
        private async Task<Device> DeviceAsync(string code, bool crucial = true, string workCenter = null, Guid? unit = null)
        {
            // IsCrucial carries the crucial flag; T3 is seeded non-crucial and the first fact
            // expects it to be left out of the plan's devices.
            var asset = new Asset(N()) { TenantId = Tenant, Name = "资产" + code, AssetCode = "A" + code, Status = AssetStatus.InUse, DeviceCode = code, IsCrucial = crucial, UsageOrganizationUnitId = unit, PlaceOfStorage = "一号库" };
            var device = new Device(N()) { TenantId = Tenant, AssetId = asset.Id, Name = "设备" + code, Code = code };
            await InsertAsync(asset);
            await InsertAsync(device);
            await InsertAsync(new AssetExtraProperty(N()) { TenantId = Tenant, AssetId = asset.Id, WorkCenter = workCenter });
            return device;
        }

        /// <summary>
        /// One placement of a device in a product tree. The dotted Code names the path, so level 2
        /// "R1.N2" sits under level 1 "R1"; the first fact expects such a device to get the level-1
        /// device as its TopDeviceId.
        /// </summary>
        private Task TreeAsync(Device device, int level, string code)
            => InsertAsync(new ProductTree(N()) { TenantId = Tenant, DeviceId = device.Id, Level = level, Code = code });

        /// <summary>
        /// Shortcut to the plan service. The overload below it wraps a plain Task into
        /// Task&lt;object&gt; returning null so that both reuse InProcessAsync; that overload takes
        /// no user.
        /// </summary>
        private Task<T> Plans<T>(Func<IDeviceMainteabcePlanAppService, Task<T>> call, Guid? user = null) => InProcessAsync(call, user);

        private Task Plans(Func<IDeviceMainteabcePlanAppService, Task> call) => Plans<object>(async s => { await call(s); return null; });

        /// <summary>
        /// Group-service counterparts of the two plan shortcuts, always run as the host's default
        /// caller.
        /// </summary>
        private Task<T> Groups<T>(Func<IDeviceMainteabceGroupAppService, Task<T>> call) => InProcessAsync(call);

        private Task Groups(Func<IDeviceMainteabceGroupAppService, Task> call) => Groups<object>(async s => { await call(s); return null; });

        private static Guid N() => Guid.NewGuid();

        /// <summary>
        /// Read on each use, so every helper dates from the same local midnight.
        /// </summary>
        private static DateTime Today => DateTime.Today;

        /// <summary>
        /// Assert.ThrowsAsync matches the exact exception type, not a subclass. It returns the
        /// message for comparing with the expected Chinese text.
        /// </summary>
        private static async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<UserFriendlyException>(call)).Message;

        /// <summary>
        /// Fixed 2025 span with both flags on. State defaults to Draft; passing Auditing submits
        /// the plan as it is created (400).
        /// </summary>
        private static DeviceMainteabcePlanCreateDto PlanInput(string name, PlanState state = PlanState.Draft) => new()
        {
            Name = name, BeginTime = new DateTime(2025, 1, 1), EndTime = new DateTime(2025, 12, 31), IsIntegralMaintenance = true, IsCheckDeviceExists = true, State = state
        };

        [Fact]
        public async Task Plans_are_created_from_assets_in_use_walking_the_trees_then_edited_submitted_and_published()
        {
            // The config row maps the WorkCenter column. The test expects the extra property's
            // value (the center id as text) to come back as the center's name in 370.
            var center = new BaseData(N()) { Name = "装配中心" };
            var unit = new HdOrganizationUnit(N(), "动力车间", "001");
            await InsertAsync(center);
            await InsertAsync(unit);
            await InsertAsync(new AssetExtraPropertyConfig(N()) { TenantId = Tenant, ColumnName = "WorkCenter", ColumnValue = "WorkCenter" });
            // T1 is the top device with a work center and unit, T2 is a part placed under it, and
            // T3 is non-crucial.
            var top = await DeviceAsync("T1", workCenter: center.Id.ToString(), unit: unit.Id);
            var part = await DeviceAsync("T2");
            await DeviceAsync("T3", crucial: false);
            await TreeAsync(top, 1, "R1");
            await TreeAsync(part, 2, "R1.N2");

            // The test expects creation to pull in crucial in-use assets only, so rows come back
            // as T1 then T2 and T3 is absent.
            var plan = await Plans(s => s.CreateDeviceMainteabcePlanAsync(PlanInput("年度维保")));
            var rows = await Plans(s => s.GetFrontendFriendlyDeviceMainteabcePlanDeviceAsync(new GetPlanDeviceWithDetailListInput { PlanFilter = "年度", MaxResultCount = 10 }));
            Assert.Equal(new[] { "T1", "T2" }, rows.Items.Select(x => x.DeviceCode));
            // The top device is maintained itself. The part is expected unmaintained, with
            // TopDeviceId pointing at T1 and a remark that refers to T1.
            var (first, second) = (rows.Items[0], rows.Items[1]);
            Assert.True(first.IsMainteabce);
            Assert.Equal(("装配中心", "动力车间", "年度维保"), (first.WorkCenterName, first.ManageOrganizationUnitName, first.DeviceMainteabcePlanName));
            Assert.Equal((false, top.Id, "维保方案参见设备T1T1"), (second.IsMainteabce, second.TopDeviceId, second.Remark));

            // Marks the part for its own maintenance, renames it 副机 and replaces the remark.
            var edited = await Plans(s => s.UpdatePlanDeviceAsync(new DeviceMainteabcePlanDeviceUpdateDto
            {
                DeviceMainteabcePlanId = plan.Id, DeviceId = part.Id, DeviceName = "副机", DeviceCode = "T2", IsMainteabce = true, Remark = "单独维保"
            }));
            Assert.Equal("单独维保", edited.Remark);
            // Filter "副" only matches the new name. TotalCount 1 with MaxResultCount 1 shows the
            // filter, not the page size, narrows the lines to one.
            var lines = await Plans(s => s.GetPlanDevicesWithOrderDetailAsync(new GetPlanDeviceListInput { DeviceMainteabcePlanId = plan.Id, Filter = "副", IsMainteabce = true, MaxResultCount = 1 }));
            Assert.Equal((1, "副机"), (lines.TotalCount, lines.Items.Single().DeviceMainteabcePlanDevice.DeviceName));
            // PlanDeviceFilter "T1" returns one line joined with its asset and plan.
            var withAsset = await Plans(s => s.GetDeviceMainteabcePlanDeviceWithDetailAsync(new GetPlanDeviceWithDetailListInput { PlanDeviceFilter = "T1", MaxResultCount = 10 }));
            Assert.Equal(("资产T1", "年度维保"), (withAsset.Items.Single().DeviceWithAsset.Asset.Name, withAsset.Items.Single().DeviceMainteabcePlan.Name));

            // Without an enabled workflow a submitted plan passes at once; only a passed plan is published, only a draft edited.
            Assert.Equal("请审核后再发布！", await Refused(() => Plans(s => s.PublishAsync(plan.Id))));
            // Setting State to Auditing in an update is how a plan is submitted. The same input is
            // reused at 390 to show that even an unchanged resubmission is refused once the plan
            // is published.
            var update = new DeviceMainteabcePlanUpdateDto { Name = "年度维保2", BeginTime = plan.BeginTime, EndTime = plan.EndTime, State = PlanState.Auditing };
            plan = await Plans(s => s.UpdateAsync(plan.Id, update));
            Assert.Equal((PlanState.AuditPass, "年度维保2"), (plan.State, plan.Name));
            await Plans(s => s.PublishAsync(plan.Id));
            Assert.True((await Plans(s => s.GetAsync(plan.Id))).IsPublish);
            Assert.Equal("该计划已不可修改！", await Refused(() => Plans(s => s.UpdateAsync(plan.Id, update))));

            // After deletion, the plan list and both line queries are expected empty, so the
            // plan's device lines go with it.
            await Plans(s => s.DeleteAsync(plan.Id));
            Assert.Equal(0, (await Plans(s => s.GetListAsync(new GetListInput { Filter = "年度", MaxResultCount = 10 }))).TotalCount);
            var lineFilter = new GetPlanDeviceWithDetailListInput { PlanDeviceFilter = "T1", MaxResultCount = 10 };
            Assert.Equal(0, (await Plans(s => s.GetDeviceMainteabcePlanDeviceWithDetailAsync(lineFilter))).TotalCount);
            Assert.Empty((await Plans(s => s.GetFrontendFriendlyDeviceMainteabcePlanDeviceAsync(lineFilter))).Items);

            // Under an enabled workflow a submitted plan waits in the auditing list until audited.
            await InsertAsync(new WorkflowSetting(N(), PlanFlowableHelper.PlanProcessKey, true, null));
            // With the plan workflow enabled, submission is expected to leave the plan in
            // Auditing. Single() at 403 holds only because the earlier plan was deleted at 392.
            plan = await Plans(s => s.CreateDeviceMainteabcePlanAsync(PlanInput("送审计划", PlanState.Auditing)));
            Assert.Equal(PlanState.Auditing, plan.State);
            var waiting = await Plans(s => s.GetListAsync(new GetListInput { State = PlanState.Auditing, MaxResultCount = 10 }));
            Assert.Equal(plan.Id, waiting.Items.Single().Id);
#pragma warning disable CS0618
            // AuditAsync is marked obsolete, hence the suppressed CS0618. The test expects this
            // call to move the plan to AuditPass and publish it (408).
            await Plans(s => s.AuditAsync(new AuditDto { BusinessId = plan.Id, Result = 2 }));
#pragma warning restore CS0618
            plan = await Plans(s => s.GetAsync(plan.Id));
            Assert.Equal((PlanState.AuditPass, true), (plan.State, plan.IsPublish));

            // A device listed twice in one parent's tree is bound under that parent once.
            var twice = await DeviceAsync("T5");
            // T5 is placed twice under the same top R1: directly at level 2 and again below T2 at
            // level 3. The test expects one line bound under T1, not a duplicate-binding refusal.
            await TreeAsync(twice, 2, "R1.N5");
            await TreeAsync(twice, 3, "R1.N2.N5");
            await Plans(s => s.CreateDeviceMainteabcePlanAsync(PlanInput("复查")));
            rows = await Plans(s => s.GetFrontendFriendlyDeviceMainteabcePlanDeviceAsync(new GetPlanDeviceWithDetailListInput { PlanFilter = "复查", PlanDeviceFilter = "T5", MaxResultCount = 10 }));
            Assert.Equal(top.Id, rows.Items.Single().TopDeviceId);

            // A device bound under two other devices is refused; a caller without the permission too.
            var other = await DeviceAsync("T4");
            // T4 starts a second tree R4 and T2 is placed under it too, so T2 now has two
            // different tops.
            await TreeAsync(other, 1, "R4");
            await TreeAsync(part, 2, "R4.N2");
            // The refusal is expected to mention duplicate binding (重复绑定); only part of the
            // message is checked.
            Assert.Contains("重复绑定", await Refused(() => Plans(s => s.CreateDeviceMainteabcePlanAsync(PlanInput("二期")))));
            // The double binding is still present here, yet an authorization exception is
            // expected, so the permission check must come before the binding check.
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Plans(
                s => s.CreateDeviceMainteabcePlanAsync(PlanInput("三期")), DeviceManagementHostFactory.UnprivilegedUserId));
        }

        /// <summary>
        /// Builds a plan-type maintenance record coded "PM-" + name. It has one SOP list with two
        /// items (紧固 sort 1, 润滑 sort 2) and one detail per device. List and items are inserted
        /// first; the record goes in last, together with its SOPs and details.
        /// </summary>
        private async Task<DeviceMainteabce> RecordAsync(string name, params Guid[] devices)
        {
            var record = new DeviceMainteabce(N(), "PM-" + name, name, 0, null, DeviceMainteabceType.Plan, null, null, "说明" + name, null, null, null, null, Tenant);
            var list = new ListData(N(), "保养", null, true, "SOP", "Device", "{}", tenantId: Tenant);
            var items = new[] { new ListDataItem(N(), list.Id, "紧固", "A", "检查螺栓", null, null, 1, Tenant), new ListDataItem(N(), list.Id, "润滑", "A", "加油", null, null, 2, Tenant) };
            await InsertAsync(list);
            await InsertAsync(items);
            foreach (var item in items)
            {
                record.AddSop(list.Id, item.Id);
            }
            // Pairs each device with its position. Devices (d1, d2) give details 泵0/P0 with Sort 0
            // and 泵1/P1 with Sort 1; 510 reads 泵1 back for d2.
            foreach (var (device, i) in devices.Select((d, i) => (d, i)))
            {
                record.AddDetail(new DeviceMainteabceDetail(N(), device, record.Id, "泵" + i, "P" + i, null, null, Today, Today.AddDays(1), null, i, Tenant));
            }
            await InsertAsync(record);
            return record;
        }

        /// <summary>
        /// Every group gets code "G"; only the name tells groups apart. The name-conflict refusal
        /// at 457 is about names.
        /// </summary>
        private Task<DeviceMainteabceGroupDto> CreateGroupAsync(string name, params Guid[] ids)
            => Groups(s => s.CreateAsync(new DeviceMainteabceGroupCreateDto { Code = "G", Name = name, DeviceMainteabceIds = ids.ToList() }));

        [Fact]
        public async Task Groups_take_free_items_pass_approval_and_dispatch_work_orders_item_by_item()
        {
            // Three records, each with one random device.
            var (r1, r2, r3) = (await RecordAsync("G1", N()), await RecordAsync("G2", N()), await RecordAsync("G3", N()));
            // No group workflow setting exists yet, so the group is expected to be Audited on
            // creation.
            var group = await CreateGroupAsync("一组", r1.Id, r2.Id);
            Assert.Equal(DeviceMainteabceGroupState.Audited, group.State);
            // r2 already belongs to 一组. The test expects 二组 to be created without it rather than
            // refused.
            var taken = await CreateGroupAsync("二组", r2.Id);
            Assert.Empty((await Groups(s => s.GetAsync(taken.Id))).DeviceMainteabces);
            // Renaming to an existing group's name is refused.
            Assert.Equal("名称为一组的分组已存在！", await Refused(() => Groups(s => s.UpdateAsync(taken.Id, new DeviceMainteabceGroupUpdateDto { Name = "一组" }))));
            // Re-audit is only allowed from a rejected state.
            Assert.Equal("驳回的包才能重新审核！", await Refused(() => Groups(s => s.ReAuditAsync(group.Id))));

            // Local function capturing the variable group. Its id is read each time a dispatch
            // input is built, which is what lets 473 redirect it. It builds a single-item dispatch
            // with fixed March 2025 times.
            EditTimesAndDispatchDto Dispatch(DeviceMainteabce r) => new() { DeviceMainteabceGroupId = group.Id, DeviceMainteabceIdWithTimes = new() { new() { DeviceMainteabceId = r.Id, BeginTime = new DateTime(2025, 3, 1), EndTime = new DateTime(2025, 3, 2), IsDispatch = true } } };
            // After r1 alone is dispatched, the group stays Audited and r1's ExtraProperties
            // record the work order state as Unreleased.
            await Groups(s => s.DispatchAsync(Dispatch(r1)));
            group = await Groups(s => s.GetAsync(group.Id));
            Assert.Equal(DeviceMainteabceGroupState.Audited, group.State);
            Assert.Equal(WorkOrderState.Unreleased.ToString(), group.DeviceMainteabces.Single(x => x.Id == r1.Id).ExtraProperties["WorkOrderState"].ToString());
            // Once every item (r1 and r2) is dispatched, the group is expected to become Released.
            await Groups(s => s.DispatchAsync(Dispatch(r2)));
            Assert.Equal(DeviceMainteabceGroupState.Released, (await Groups(s => s.GetAsync(group.Id))).State);

            // Under an enabled workflow the group waits for its approver and cannot be dispatched.
            await InsertAsync(new WorkflowSetting(N(), PlanFlowableHelper.GroupProcessKey, true, null));
            // With the group workflow enabled, the new group is expected to wait in WaitUpload,
            // listed with its one item.
            var waiting = await CreateGroupAsync("三组", r3.Id);
            var list = await Groups(s => s.GetListAsync(new GetDeviceMainteabceGroupListDto { State = DeviceMainteabceGroupState.WaitUpload, MaxResultCount = 10 }));
            Assert.Equal((waiting.Id, r3.Id), (list.Items.Single().Id, list.Items.Single().DeviceMainteabces.Single().Id));
            // Points the captured group at 三组 so that Dispatch(r3) targets the waiting group.
            group.Id = waiting.Id;
            Assert.Equal("请审核分组后再下发！", await Refused(() => Groups(s => s.DispatchAsync(Dispatch(r3)))));
            // Deleting the group is expected to free its item, clearing r3's
            // DeviceMainteabceGroupId.
            await Groups(s => s.DeleteAsync(waiting.Id));
            Assert.Null((await InProcessAsync<IRepository<DeviceMainteabce, Guid>, DeviceMainteabce>(r => r.GetAsync(r3.Id))).DeviceMainteabceGroupId);
        }

        /// <summary>
        /// Builds one package device per tuple, matched to the record's details in Sort order, so
        /// tuple i takes detail i's device. More tuples than details would index past the list.
        /// Each device runs two hours from its begin in group "G". SyncState runs after all device
        /// states are set, so the package state is derived before insert.
        /// </summary>
        private async Task<DeviceMainteabcePackage> PackageAsync(DeviceMainteabce record, params (PkgState State, DateTime Begin)[] devices)
        {
            var package = new DeviceMainteabcePackage(N(), record.Id, Today, Today.AddDays(7), Tenant);
            var details = record.Details.OrderBy(x => x.Sort).ToList();
            for (var i = 0; i < devices.Length; i++)
            {
                var device = new DeviceMainteabcePackageDevice(package.Id, details[i].DeviceId, devices[i].Begin, devices[i].Begin.AddHours(2), "G");
                device.SetState(devices[i].State);
                package.Devices.Add(device);
            }
            package.SyncState();
            await InsertAsync(package);
            return package;
        }

        /// <summary>
        /// The HTTP path expects a refused call to answer 403 Forbidden. It reads the message from
        /// error.message in the JSON body.
        /// </summary>
        private static async Task<string> RefusalAsync(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetProperty("message").GetString();
        }

        [Fact]
        public async Task Packages_are_listed_edited_affirmed_and_deleted_by_their_state_rules()
        {
            Guid d1 = N(), d2 = N();
            var record = await RecordAsync("包", d1, d2);
            // Two undispatched (未下发) devices, listed over HTTP by the record code "PM-包".
            var package = await PackageAsync(record, (PkgState.未下发, Today), (PkgState.未下发, Today));
            const string service = "DeviceMainteabcePackage";
            var page = await _host.CallAsync<JsonElement>(service, "GetList", new { input = new { Filter = "PM-包", MaxResultCount = 10 } });
            var dto = page.GetProperty("items").EnumerateArray().Single();
            // The package's maintenance DTO is expected to carry both SOP items seeded by
            // RecordAsync.
            Assert.Equal(2, dto.GetProperty("mainteabce").GetProperty("sops").GetProperty("items").GetArrayLength());
            Assert.Equal("泵1", dto.GetProperty("devices").EnumerateArray().Single(x => x.GetProperty("deviceId").GetGuid() == d2).GetProperty("deviceInfos").GetProperty("DeviceName").GetString());

            // Update input that deletes d2 and reschedules d1 into group "H", ending at the given
            // time.
            object Update(DateTime end) => new { input = new { PackageId = package.Id, Devices = new object[] { new { DeviceId = d2, IsDeleted = true }, new { DeviceId = d1, Begin = Today, End = end, Group = "H" } } } };
            // End equal to begin (both Today) is refused, so begin must be strictly earlier.
            Assert.Equal("开始时间必须早于结束时间", await RefusalAsync(await _host.PostAsync(service, "Update", Update(Today))));
            // With a three-hour span the update passes. One device remains and the package moves
            // to 未执行.
            dto = await _host.CallAsync<JsonElement>(service, "Update", Update(Today.AddHours(3)));
            Assert.Equal((PkgState.未执行, 1), ((PkgState)dto.GetProperty("state").GetInt32(), dto.GetProperty("devices").GetArrayLength()));
            // A second identical update is refused. The already-updated package is then also
            // refused for affirm (517) and delete (518).
            Assert.Equal("不可以重复修改哦", await RefusalAsync(await _host.PostAsync(service, "Update", Update(Today.AddHours(3)))));
            Assert.Equal("已经确认过了", await RefusalAsync(await _host.PostAsync(service, "Affirm", new { packageId = package.Id })));
            Assert.Equal("当前状态不允许删除", await RefusalAsync(await _host.PostAsync(service, "Delete", new { id = package.Id })));

            // A package holding one undispatched and one voided (已作废) device may be deleted.
            var draft = await PackageAsync(record, (PkgState.未下发, Today), (PkgState.已作废, Today));
            await _host.CallAsync<JsonElement>(service, "Delete", new { id = draft.Id });
            // An identical fresh package is affirmed instead.
            draft = await PackageAsync(record, (PkgState.未下发, Today), (PkgState.已作废, Today));
            dto = await _host.CallAsync<JsonElement>(service, "Affirm", new { packageId = draft.Id });
            // Compares raw enum integers after sorting, so which device holds which value is not
            // checked.
            Assert.Equal(new[] { 1, 5 }, dto.GetProperty("devices").EnumerateArray().Select(x => x.GetProperty("state").GetInt32()).OrderBy(x => x));
        }

        /// <summary>
        /// One work order on the package's record, with a single device and the given state. An
        /// executor named 张三 is attached only when an id is passed. It is inserted after the state
        /// and executor are set.
        /// </summary>
        private async Task<DeviceMainteabceWorkOrder> OrderAsync(DeviceMainteabcePackage package, Guid device, WorkOrderState state, Guid? executor = null)
        {
            var order = new DeviceMainteabceWorkOrder(N(), package.DeviceMainteabceId, "WO", "工单", Today, Today.AddDays(1), null, null, null, null, null, package.Id, null, Tenant);
            order.Devices.Add(new DeviceMainteabceWorkOrderDevice(order.Id, device, "P", "泵"));
            order.SetState(state);
            if (executor.HasValue)
            {
                order.SetExecutor(executor.Value, "张三", false);
            }
            await InsertAsync(order);
            return order;
        }

        /// <summary>
        /// Reads the package back in a new scope so each assertion sees stored state.
        /// </summary>
        private Task<DeviceMainteabcePackage> ReloadAsync(Guid id) => InProcessAsync<IDeviceMainteabcePackageRepository, DeviceMainteabcePackage>(r => r.GetAsync(id));

        [Fact]
        public async Task Work_order_changes_and_the_synchronizer_tick_carry_the_order_state_onto_the_package()
        {
            Guid d1 = N(), d2 = N();
            var record = await RecordAsync("同步", d1, d2);
            var package = await PackageAsync(record, (PkgState.未执行, Today), (PkgState.未执行, Today));
            var order = await OrderAsync(package, d1, WorkOrderState.Unreleased);
            // The state is changed on the loaded order without an explicit update call. The test
            // expects this change to be saved and to raise the entity event that the package later
            // follows.
            await _host.InProcessAsync(async sp => (await sp.GetRequiredService<IDeviceMainteabceWorkOrderRepository>().GetAsync(order.Id)).SetState(WorkOrderState.InProgress));
            // Four seconds of jobs are expected not to be enough; after the next six the package
            // and the d1 device are both Working.
            await _host.RunJobsAsync(TimeSpan.FromSeconds(4));
            Assert.Equal(PkgState.未执行, (await ReloadAsync(package.Id)).State);
            await _host.RunJobsAsync(TimeSpan.FromSeconds(6));
            package = await ReloadAsync(package.Id);
            Assert.Equal((PkgState.Working, PkgState.Working), (package.State, package.Devices.Single(x => x.DeviceId == d1).State));

            // An order changed where no entity event is raised is caught up by the synchronizer's tick (first job at 11 s).
            var d3 = N();
            // A package with one 未生成 device and an unreleased order; after six seconds of jobs it
            // is expected still to be waiting.
            var waiting = await PackageAsync(await RecordAsync("待打包", d3), (PkgState.未生成, Today));
            var other = await OrderAsync(waiting, d3, WorkOrderState.Unreleased);
            await _host.RunJobsAsync(TimeSpan.FromSeconds(6));
            Assert.Equal(PackageState.WaitPackage, (await ReloadAsync(waiting.Id)).State);
            // The bulk update writes straight to the database without loading the entity.
            await _host.InProcessAsync(async sp => await (await sp.GetRequiredService<IDeviceMainteabceWorkOrderRepository>().GetQueryableAsync())
                .Where(x => x.Id == other.Id).ExecuteUpdateAsync(x => x.SetProperty(o => o.State, WorkOrderState.Confirmed)));
            // Triggering the synchronizer and running ten seconds of jobs is still expected to
            // leave the package waiting; only the following twelve seconds finish it.
            await _host.Services.GetRequiredService<PackageStateSynchronizer>().TriggerAsync();
            await _host.RunJobsAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(PackageState.WaitPackage, (await ReloadAsync(waiting.Id)).State);
            await _host.RunJobsAsync(TimeSpan.FromSeconds(12));
            Assert.Equal(PkgState.Finish, (await ReloadAsync(waiting.Id)).State);
        }

        [Fact]
        public async Task The_auto_affirm_tick_affirms_draft_devices_due_by_tomorrow_only_where_the_tenant_turned_it_on()
        {
            // Seeds the tenant row; the auto-affirm setting is later turned on for this tenant.
            await InsertAsync(new HdTenant(Tenant, "一厂"));
            var record = await RecordAsync("日常", N(), N());
            // One draft device begins in two hours, so it is due by tomorrow; the other begins in
            // three days.
            var package = await PackageAsync(record, (PkgState.Draft, DateTime.Now.AddHours(2)), (PkgState.Draft, DateTime.Now.AddDays(3)));
            var worker = _host.Services.GetRequiredService<PackageAutoAffirmBackgroundWorker>();
            // While the setting is off, a tick is expected to leave both devices in Draft.
            await worker.TriggerAsync();
            Assert.All((await ReloadAsync(package.Id)).Devices, d => Assert.Equal(PkgState.Draft, d.State));

            // Turns the setting on for the host's current tenant, after which the same worker is
            // triggered again.
            await _host.InProcessAsync(sp => sp.GetRequiredService<ISettingManager>().SetForCurrentTenantAsync("DeviceMainteabcePackage.AutoAffirm", "true"));
            await worker.TriggerAsync();
            // Ordered by begin time, only the device due within two hours is expected to become
            // Affirmed.
            Assert.Equal(new[] { PkgState.Affirmed, PkgState.Draft }, (await ReloadAsync(package.Id)).Devices.OrderBy(d => d.Begin).Select(d => d.State));
        }

        [Fact]
        public async Task A_package_is_exported_to_a_workbook_with_its_steps_audits_orders_and_parts()
        {
            Guid d1 = N(), d2 = N(), executor = N();
            // The executor user whose name is expected as 张三 in the sheet (615, 617).
            await InsertAsync(new HdUser(executor, "zs", "三", "张"));
            var record = await RecordAsync("导出", d1, d2);
            // d1 is in progress with an executed order, while d2 stays undispatched; the sheet
            // shows both blocks.
            var package = await PackageAsync(record, (PkgState.Working, Today), (PkgState.未下发, Today));
            var order = await OrderAsync(package, d1, WorkOrderState.InProgress, executor);
            // Real begin and end three and four days out, read back in 618.
            await _host.InProcessAsync(async sp =>
            {
                var executed = await sp.GetRequiredService<IDeviceMainteabceWorkOrderRepository>().GetAsync(order.Id);
                executed.SetRealBeginTime(Today.AddDays(3));
                executed.SetRealEndTime(Today.AddDays(4));
            });
            // A step list bound to the work order through its type name and id, with one item 紧固,
            // which the sheet's step row shows.
            var list = new ListData(N(), "保养", null, true, "SOP", DeviceMainteabceWorkOrder.FullTypeName, order.Id.ToString(), tenantId: Tenant);
            var item = new ListDataItem(N(), list.Id, "紧固", "A", null, DeviceMainteabceWorkOrder.FullTypeName, order.Id.ToString(), 1, Tenant);
            // A Normal result with remark 已紧固 and four M8 bolts, counted in 个, as a spare part.
            var result = new DeviceMainteabceWorkOrderResult(N(), order.Id, item.Id, DateTime.Now, WorkOrderResultState.Normal, "已紧固", Tenant);
            result.AddSparePart("螺栓", 4, "M8", "个");
            await InsertAsync(list);
            await InsertAsync(item);
            await InsertAsync(result);
            // One accessed audit record by the executor on the order.
            await InsertAsync(new DeviceMainteabceWorkOrderAuditRecord(N(), order.Id, executor, AuditState.Accessed));
            // Links an attachment to the result through its type name and id. The sheet is
            // expected to show the placeholder "(系统内查看)" for it (619).
            await _host.InProcessAsync(sp => sp.GetRequiredService<IAttachmentManager>().LinkAsync(new Attachment(N(), "F1", "a.jpg", "image/jpeg", 1, 0, Tenant), typeof(DeviceMainteabceWorkOrderResult).FullName, result.Id.ToString()));

            // The expected file name starts with the record's name 导出.
            var file = await _host.CallAsync<FileDto>("DeviceMainteabceExport", "ExportToExcel", new { packageId = package.Id });
            Assert.Equal("导出PM包.xlsx", file.FileName);
            // Opens the written workbook from the path the exporter base derives from the file
            // token.
            using var workbook = new ExcelPackage(new FileInfo(EpPlusExcelExporterBase.GetFilePath(file.FileToken)));
            var sheet = workbook.Workbook.Worksheets["Sheet1"];
            // Header cells hold the record name and code, and row 6 holds the record's first SOP
            // item and its description.
            Assert.Equal(("导出", "PM-导出", "紧固", "检查螺栓"), (sheet.Cells[2, 1].Text, sheet.Cells[3, 6].Text, sheet.Cells[6, 2].Text, sheet.Cells[6, 5].Text));
            // Only the prefix is checked: device, executor, then a slash.
            Assert.StartsWith("泵0-张三/", sheet.Cells[8, 2].Text);
            // Rows 12-: 泵0's block (status, times, one step, parts), then 泵1's status row.
            Assert.Equal(("泵0", "执行中", "张三"), (sheet.Cells[12, 1].Text, sheet.Cells[12, 3].Text, sheet.Cells[12, 6].Text));
            // Real begin and end joined as yyyy/MM/dd, for example Today+3 and Today+4.
            Assert.Equal($"{Today.AddDays(3):yyyy/MM/dd}-{Today.AddDays(4):yyyy/MM/dd}", sheet.Cells[13, 6].Text);
            // Step row: item name, result state by enum name, remark and the attachment
            // placeholder.
            Assert.Equal(("紧固", "Normal", "已紧固", "(系统内查看)"), (sheet.Cells[15, 3].Text, sheet.Cells[15, 4].Text, sheet.Cells[15, 5].Text, sheet.Cells[15, 7].Text));
            // The quantity is parsed as a decimal, so any number format of 4 matches.
            Assert.Equal(("螺栓", "M8", 4m, "个"), (sheet.Cells[17, 3].Text, sheet.Cells[17, 4].Text, decimal.Parse(sheet.Cells[17, 6].Text), sheet.Cells[17, 7].Text));
            // The second device's status row follows right after the first device's parts row.
            Assert.Equal(("泵1", "未下发"), (sheet.Cells[18, 1].Text, sheet.Cells[18, 3].Text));

            // An order block that fails half-way fails the export instead of returning a half-written file.
            var broken = new PmExportModel { PmSops = new(), PmOrders = new() { new PmOrder { Name = "泵9", Status = "执行中", OrderSops = new() } } };
            // Calls the exporter straight from the host's root provider, bypassing the HTTP export
            // and file naming.
            Assert.Throws<NullReferenceException>(() => _host.Services.GetRequiredService<IEpPlusPmPkgExcelExporter>().ExportToFile(broken));
        }
    }
}
