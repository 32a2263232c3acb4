/*
 * Integration tests of the device review workflow, driven mostly through the HTTP endpoints under
 * /api/app/DeviceReview, with data seeded or inspected in-process through the shared host fixture.
 * SeedDeviceAsync inserts an equipment device and, optionally, a product tree node holding the
 * device's asset code; creating a review for a device without such a node is refused. Reviews move
 * from creation through draft submits to publishing, cancellation or an effective state. A
 * published review with SOP items yields a maintenance record only after the test runs the due
 * background jobs. All tests share one database, so lists are filtered by device ids created in
 * the test itself.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using DataPipeline;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans;
using Jalrinix.DeviceManagement.DeviceReviews;
using Jalrinix.DeviceManagement.DeviceReviews.Dtos;
using Jalrinix.DeviceManagement.Products;
using Jalrinix.Todo.Items;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;
using Xunit;
using EquipmentDevice = Jalrinix.EquipmentManagement.Devices.Device;

namespace Jalrinix.DeviceManagement
{
    /// <summary>
    /// IClassFixture makes xUnit create one host for all tests in this class; a new class instance
    /// per test receives that same host.
    /// </summary>
    public class DeviceReviewTests : IClassFixture<DeviceManagementHostFactory>
    {
        private readonly DeviceManagementHostFactory _host;

        public DeviceReviewTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        /// <summary>An equipment device; with a tree node bound to its asset when withTree.</summary>
        internal static async Task<Guid> SeedDeviceAsync(DeviceManagementHostFactory host, bool withTree = true, Guid? modelId = null)
        {
            var id = Guid.NewGuid();
            // "A" plus the first six hex digits of a new Guid, so each seeded device gets a
            // distinct code; the same value is used as the AssetCode and bound to the tree node,
            // which is what links the two.
            var code = "A" + id.ToString("N")[..6];
            await host.InProcessAsync(async sp =>
            {
                await sp.GetRequiredService<IRepository<EquipmentDevice, Guid>>().InsertAsync(new EquipmentDevice(id)
                    { Name = "泵" + code, Code = code, AssetCode = code, PlaceOfStorage = "一车间", ModelId = modelId });
                if (withTree)
                {
                    // The node is created explicitly for the test tenant and gets the device's
                    // asset code through AddAsset; without it, review creation fails, as the first
                    // test shows.
                    var node = new ProductTree(Guid.NewGuid(), "泵站", code, null, null, null, DeviceManagementHostFactory.TenantId);
                    node.AddAsset(code);
                    await sp.GetRequiredService<IProductTreeRepository>().InsertAsync(node);
                }
            });
            return id;
        }

        /// <summary>
        /// The body nests the DTO under "input" because PostAsync sends one body property per
        /// parameter; the new review's id is read from the camelCase "id" property.
        /// </summary>
        private async Task<Guid> CreateReviewAsync(Guid deviceId)
            => (await _host.CallAsync<JsonElement>("DeviceReview", "Create", new { input = new { DeviceId = deviceId, DeviceCode = "P1", DeviceName = "泵" } }))
                .GetProperty("id").GetGuid();

        /// <summary>
        /// Builds one result group in the shape Submit binds, with the given SOP objects as its
        /// ListItems.
        /// </summary>
        private static object Result(string grading, params object[] sops) => new { Group = "泵体", Grading = grading, ListItems = sops };

        [Fact]
        public async Task Reviews_are_created_listed_cancelled_and_deleted_and_need_a_device_tree()
        {
            var deviceId = await SeedDeviceAsync(_host);
            var id = await CreateReviewAsync(deviceId);

            // Filtering by the seeded device keeps reviews from other tests out of the count; a
            // new review starts in Draft.
            var page = await _host.CallAsync<JsonElement>("DeviceReview", "GetList", new { input = new { DeviceId = deviceId } });
            Assert.Equal(1, page.GetProperty("totalCount").GetInt64());
            Assert.Equal((int)DeviceReviewState.Draft, page.GetProperty("items")[0].GetProperty("state").GetInt32());

            // The end time comes back as the last tick of its day, 23:59:59.9999999, although
            // 10:00 was sent, so the service stretches the end to the end of that day.
            await _host.CallAsync<JsonElement>("DeviceReview", "UpdateReviewTimes", new { id, beginTime = "2026-01-02T10:00:00", endTime = "2026-02-03T10:00:00" });
            var review = (await _host.CallAsync<JsonElement>("DeviceReview", "Get", new { id })).GetProperty("deviceReview");
            Assert.Equal("2026-02-03T23:59:59.9999999", review.GetProperty("endTime").GetString());

            // PostAsync is used instead of CallAsync so the refusal body can be read rather than
            // thrown. Deleting a draft is refused; after Cancellation the delete succeeds, and a
            // second delete answers 404 because the review is gone.
            var refused = await _host.PostAsync("DeviceReview", "Delete", new { id });
            Assert.Contains("只能删除已作废", await refused.Content.ReadAsStringAsync());
            await _host.CallAsync<JsonElement>("DeviceReview", "Cancellation", new { id });
            await _host.CallAsync<JsonElement>("DeviceReview", "Delete", new { id });
            Assert.Equal(HttpStatusCode.NotFound, (await _host.PostAsync("DeviceReview", "Delete", new { id })).StatusCode);

            // A device seeded without a tree node: Create answers 403, and the message includes
            // the device code that was sent.
            var noTree = await _host.PostAsync("DeviceReview", "Create", new { input = new { DeviceId = await SeedDeviceAsync(_host, false), DeviceCode = "P9" } });
            Assert.Equal(HttpStatusCode.Forbidden, noTree.StatusCode);
            Assert.Contains("P9", await noTree.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task A_draft_submit_saves_sop_and_todo_items_with_attachments_and_tools()
        {
            var id = await CreateReviewAsync(await SeedDeviceAsync(_host));
            var todoId = Guid.NewGuid();
            // Inserted in-process so the submit can reference it; its state is checked after the
            // submit.
            await _host.InProcessAsync(sp => sp.GetRequiredService<ITodoItemRepository>().InsertAsync(new TodoItem(todoId, "换油", null, DeviceManagementHostFactory.TenantId)));
            var result = new
            {
                Group = "泵体", Grading = "中风险",
                ListItems = new[] { new { Name = "检查密封", Sort = 1, Attachments = new[] { new { FileToken = "f1", FileName = "a.png" } },
                    DeviceAccessories = new[] { new { Name = "扳手", Count = 2m } } } },
                TodoItems = new[] { new { TodoItemId = todoId, Title = "换油" } }
            };
            // The same draft submit is sent twice; GetResult still reports a single result
            // afterwards, so a resubmit replaces the stored results rather than appending to them.
            await _host.CallAsync<JsonElement>("DeviceReview", "Submit", new { input = new { Id = id, SaveAsDraft = true, Results = new[] { result }, BeginTime = "2026-01-01", EndTime = "2026-01-31" } });
            await _host.CallAsync<JsonElement>("DeviceReview", "Submit", new { input = new { Id = id, SaveAsDraft = true, Results = new[] { result }, BeginTime = "2026-01-01", EndTime = "2026-01-31" } });

            var results = (await _host.CallAsync<JsonElement>("DeviceReview", "GetResult", new { id })).GetProperty("items");
            Assert.Equal(1, results.GetArrayLength());
            var items = (await _host.CallAsync<JsonElement>("DeviceReview", "GetListItems", new { resultId = results[0].GetProperty("id").GetGuid() })).GetProperty("items");
            Assert.Equal(2, items.GetArrayLength());
            var sop = items.EnumerateArray().Single(x => x.GetProperty("listDataItem").GetProperty("name").GetString() == "检查密封");
            Assert.Equal("f1", sop.GetProperty("listDataItem").GetProperty("attachments")[0].GetProperty("fileToken").GetString());
            Assert.Equal("扳手", sop.GetProperty("accessories").EnumerateArray().Single().GetProperty("name").GetString());
            var state = await _host.InProcessAsync(async sp => (await sp.GetRequiredService<ITodoItemRepository>().GetAsync(todoId)).State);
            Assert.Equal(TodoItemState.完成, state);
            var review = (await _host.CallAsync<JsonElement>("DeviceReview", "Get", new { id })).GetProperty("deviceReview");
            Assert.True(review.GetProperty("isDraft").GetBoolean());

            await _host.CallAsync<JsonElement>("DeviceReview", "Submit", new { input = new { Id = id, SaveAsDraft = true, Results = new[] { new { Group = "泵体", Grading = "中风险", ListItems = (object)null, TodoItems = (object)null } }, BeginTime = "2026-01-01", EndTime = "2026-01-31" } });
            Assert.Equal(0, (await _host.CallAsync<JsonElement>("DeviceReview", "GetListItems", new { resultId = results[0].GetProperty("id").GetGuid() })).GetProperty("items").GetArrayLength());
        }

        [Fact]
        public async Task Publishing_a_review_with_sop_items_makes_a_maintenance_record_for_the_creators_unit()
        {
            // Puts the default test user in an organization unit; the maintenance record made on
            // publish takes its OrganizationUnitId from the creator's unit.
            var unitId = Guid.NewGuid();
            await _host.InProcessAsync(async sp =>
            {
                await sp.GetRequiredService<IRepository<HdOrganizationUnit, Guid>>().InsertAsync(new HdOrganizationUnit(unitId, "设备部", "01"));
                await sp.GetRequiredService<IRepository<HdUserOrganizationUnit, Guid>>().InsertAsync(new HdUserOrganizationUnit(Guid.NewGuid(), DeviceManagementHostFactory.UserId, unitId));
            });
            var id = await CreateReviewAsync(await SeedDeviceAsync(_host));
            // Without SaveAsDraft, this submit publishes the review.
            var submit = new { input = new { Id = id, Results = new[] { Result("高风险", new { Name = "更换轴承" }) }, BeginTime = "2026-01-01", EndTime = "2026-01-31" } };
            await _host.CallAsync<JsonElement>("DeviceReview", "Submit", submit);

            // The maintenance record is made by a background job. At least one job is expected
            // rather than exactly one because other tests on the same database may have left jobs
            // due.
            Assert.True(await _host.RunJobsAsync() >= 1);

            var details = await _host.CallAsync<JsonElement>("DeviceReview", "Get", new { id });
            var record = details.GetProperty("deviceMainteabce");
            Assert.Equal(id, record.GetProperty("deviceReviewId").GetGuid());
            Assert.Equal(record.GetProperty("id").GetGuid(), details.GetProperty("deviceReview").GetProperty("deviceMainteabceId").GetGuid());
            // Loaded in-process to check the unit and that the one SOP item became exactly one
            // Sop.
            var sops = await _host.InProcessAsync(async sp => (await sp.GetRequiredService<IDeviceMainteabceRepository>().GetAsync(record.GetProperty("id").GetGuid())));
            Assert.Equal(unitId, sops.OrganizationUnitId);
            Assert.Single(sops.Sops);
            // SubmitState is refused once the review is no longer a draft.
            Assert.Contains("维保方案必须是草稿状态", await (await _host.PostAsync("DeviceReview", "SubmitState", new { id })).Content.ReadAsStringAsync());

            // Submitting the published review again, unchanged, raises its publish event once more: a new record is made.
            await _host.CallAsync<JsonElement>("DeviceReview", "Submit", submit);
            // Exactly one job is due now, because the earlier run cleared everything queued before
            // it.
            Assert.Equal(1, await _host.RunJobsAsync());
            var again = (await _host.CallAsync<JsonElement>("DeviceReview", "Get", new { id })).GetProperty("deviceReview").GetProperty("deviceMainteabceId").GetGuid();
            Assert.NotEqual(record.GetProperty("id").GetGuid(), again);
        }

        [Fact]
        public async Task A_plan_device_review_without_sop_items_becomes_effective_and_finishes_the_plan_device()
        {
            var deviceId = await SeedDeviceAsync(_host);
            var planDeviceId = Guid.NewGuid();
            var planId = Guid.NewGuid();
            await _host.InProcessAsync(async sp =>
            {
                await sp.GetRequiredService<IDeviceMainteabcePlanRepository>().InsertAsync(new DeviceMainteabcePlan(planId, "年检", DateTime.Now, DateTime.Now, true, null, DeviceManagementHostFactory.TenantId));
                await sp.GetRequiredService<IDeviceMainteabcePlanDeviceRepository>().InsertAsync(
                    new DeviceMainteabcePlanDevice(planDeviceId, planId, deviceId, "泵", "P1", null, "一车间", null, true, null, null, DeviceManagementHostFactory.TenantId));
            });
            // A principal holding only the DeviceReview permission. CreateDeviceReviewByPlanDevice
            // under it throws AbpAuthorizationException, so that method needs more than this one
            // permission. The using block restores the previous principal.
            var reviewer = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(HeaderSignInMiddleware.PermissionClaimType, "DeviceMainteabces.DeviceReview") }, "Test"));
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => _host.InProcessAsync(async sp =>
            {
                using (CurrentUser.Change(reviewer))
                {
                    await sp.GetRequiredService<IDeviceReviewAppService>().CreateDeviceReviewByPlanDeviceAsync(planDeviceId);
                }
            }));
            // The same call over HTTP as the default user succeeds.
            var id = (await _host.CallAsync<JsonElement>("DeviceReview", "CreateDeviceReviewByPlanDevice", new { planDeviceId })).GetProperty("id").GetGuid();
            // A draft result with no ListItems, meaning no SOP items.
            await _host.CallAsync<JsonElement>("DeviceReview", "Submit", new { input = new { Id = id, SaveAsDraft = true, Results = new[] { new { Group = "泵体", Grading = "高风险", DeviceId = deviceId } }, BeginTime = "2026-01-01", EndTime = "2026-01-31" } });

            // SubmitState on this review makes it Effective. No job is queued, unlike the publish
            // path, and the plan device is set to Finish.
            await _host.CallAsync<JsonElement>("DeviceReview", "SubmitState", new { id });

            var review = (await _host.CallAsync<JsonElement>("DeviceReview", "Get", new { id })).GetProperty("deviceReview");
            Assert.Equal((int)DeviceReviewState.Effective, review.GetProperty("state").GetInt32());
            Assert.Equal(0, await _host.RunJobsAsync());
            var planDevice = await _host.InProcessAsync(async sp => await sp.GetRequiredService<IDeviceMainteabcePlanDeviceRepository>().GetAsync(planDeviceId));
            Assert.Equal(DeviceMainteabcePlanDeviceState.Finish, planDevice.State);

            // History for the seeded device over the last day; its first entry's data values, in
            // order, are "0" then "1".
            var histories = await _host.InProcessAsync(sp => sp.GetRequiredService<IDeviceReviewLookupAppService>().HistoriesAsync(
                new GetDeviceReviewHistoryRequestDto { DeviceId = deviceId, Begin = DateTime.Now.AddDays(-1), End = DateTime.Now }));
            Assert.Equal(new[] { "0", "1" }, histories.Items[0].Data.Select(x => x.Value));
            // A non-draft submit on the effective review; CallAsync would throw on any non-success
            // status, so completing is the check.
            await _host.CallAsync<JsonElement>("DeviceReview", "Submit", new { input = new { Id = id, Results = new[] { new { Group = "泵体", Grading = "高风险", ListItems = (object)null } }, BeginTime = "2026-01-01", EndTime = "2026-01-31" } });
        }
    }
}
