/*
 * Integration tests drive the device-maintenance work-order services through an in-process test
 * host. They seed plans, orders and SOP lists straight into repositories, call service methods by
 * name with anonymous argument objects, and then check the returned JSON, stored rows, queued
 * background jobs, messages and workflow instances. WorkOrderTestBase holds the shared seeding and
 * read-back helpers. Each test class gets one host instance through an xUnit class fixture, and
 * all of its tests use that host. A typical path is seed, send (dispatch), finish or submit the
 * work-list items, run jobs or trigger the flow, and assert the order's state and results.
 */
using System.Net;
using System.Text.Json;
using DataPipeline;
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.DeviceManagement.DeviceAccessories;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Jalrinix.DeviceManagement.DeviceMainteabces.Jobs;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Jalrinix.DeviceManagement.DeviceMainteabces.Workers;
using Jalrinix.DeviceManagement.Jobs;
using Messaging;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.TaskSchedule.TaskInstances;
using Jalrinix.Workflow.WorkflowInstances;
using Jalrinix.Workflow.Workflows;
using Jalrinix.WorkList.ListDefine;
using Jalrinix.WorkList.Works;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Xunit;

namespace Jalrinix.DeviceManagement
{
    /// <summary>Seeds work orders (with their SOP list and items) and reads the work lists made of them.</summary>
    public abstract class WorkOrderTestBase
    {
        /// <summary>
        /// Application service name passed to CallAsync and PostAsync for every work-order call;
        /// other services such as the lookup, the work list and the settings are named inline where
        /// they are used.
        /// </summary>
        protected const string Service = "DeviceMainteabceWorkOrder";
        /// <summary>
        /// Every seeded plan, order, list, package and job argument carries this tenant id from the
        /// host factory, so seeded rows and job arguments share the tenant of the host's default
        /// user.
        /// </summary>
        protected static readonly Guid Tenant = DeviceManagementHostFactory.TenantId;
        /// <summary>
        /// Static on the base type, so it is created once and shared by every test of both derived
        /// classes. It is the workshop of seeded plans and orders, the recipient of unit
        /// notifications, and the organization unit id that the grab test adds the user to.
        /// </summary>
        protected static readonly Guid Workshop = Guid.NewGuid();
        protected readonly DeviceManagementHostFactory Host;

        /// <summary>
        /// The host comes from the class fixture, so all tests of one derived class share it.
        /// </summary>
        protected WorkOrderTestBase(DeviceManagementHostFactory host)
        {
            Host = host;
        }

        /// <summary>
        /// Builds a plan of the given type, one order for it in the given state with one device,
        /// and an SOP list bound to the order with two items (Sort 0 and 1), then inserts all of
        /// them in one host scope. The order code is fixed, so every seeded order has the same code
        /// and tests tell orders apart by name or id. The items are returned so tests can match
        /// work-list items and results against them.
        /// </summary>
        protected async Task<(DeviceMainteabceWorkOrder Order, ListDataItem[] Items)> SeedOrderAsync(DeviceMainteabceType type = DeviceMainteabceType.Plan,
            WorkOrderState state = WorkOrderState.WaitSend, Guid? packageId = null, string name = "泵房保养")
        {
            // The plan name is a prefix joined to the enum name of the type, so the Plan and Daily
            // types give distinct plan names.
            var plan = new DeviceMainteabce(Guid.NewGuid(), "C", "计划" + type, 0, Workshop, type, null, null, null, null, "电气", null, null, Tenant);
            var order = new DeviceMainteabceWorkOrder(Guid.NewGuid(), plan.Id, "PM01-1", name, DateTime.Today, DateTime.Today.AddDays(1), Workshop,
                null, "电气", null, null, packageId, null, Tenant);
            // The state is forced after construction, so a test can start an order in any state
            // without going through the service transitions.
            order.SetState(state);
            order.Devices.Add(new DeviceMainteabceWorkOrderDevice(order.Id, Guid.NewGuid(), "P1", "泵1"));
            // The list is bound to the order through the order's FullTypeName and the order id as
            // a string. Sending the order later builds its work list from these items, and test
            // 166 checks that mapping.
            var list = new ListData(Guid.NewGuid(), "SOP", null, true, "SOP", DeviceMainteabceWorkOrder.FullTypeName, order.Id.ToString(), tenantId: Tenant);
            // Two items with Sort 0 and 1. They carry the order's type and id as well as their
            // list id.
            var items = Enumerable.Range(0, 2).Select(i => new ListDataItem(Guid.NewGuid(), list.Id, "项" + i, "A", null,
                DeviceMainteabceWorkOrder.FullTypeName, order.Id.ToString(), i, Tenant)).ToArray();
            await Host.InProcessAsync(async sp =>
            {
                await sp.GetRequiredService<IDeviceMainteabceRepository>().InsertAsync(plan);
                await sp.GetRequiredService<IDeviceMainteabceWorkOrderRepository>().InsertAsync(order);
                await sp.GetRequiredService<IListDataRepository>().InsertAsync(list);
                await sp.GetRequiredService<IListDataItemRepository>().InsertManyAsync(items);
            });
            return (order, items);
        }

        /// <summary>
        /// Runs a function against a scoped service provider of the host and returns its value.
        /// Callers that need no value return a dummy (0 or the inserted entity) to fit this generic
        /// form.
        /// </summary>
        protected Task<T> InAsync<T>(Func<IServiceProvider, Task<T>> action) => Host.InProcessAsync(action);

        /// <summary>
        /// Reads the order fresh from the repository, so assertions see what service calls stored
        /// rather than the locally seeded instance.
        /// </summary>
        protected Task<DeviceMainteabceWorkOrder> OrderAsync(Guid id) => InAsync(sp => sp.GetRequiredService<IDeviceMainteabceWorkOrderRepository>().GetAsync(id));

        /// <summary>
        /// Returns the work-list items whose WorkId is the given work list, in store order. Callers
        /// sort by Sort when order matters.
        /// </summary>
        protected Task<List<WorkListItem>> WorkItemsAsync(Guid workListId)
            => InAsync(sp => sp.GetRequiredService<IRepository<WorkListItem, Guid>>().GetListAsync(x => x.WorkId == workListId));

        /// <summary>
        /// Calls SendWorkOrders with an executor that defaults to the host's user, a fixed executor
        /// name and one teamworker with a fresh id. The anonymous members id and sendWorkOrderDto
        /// are bound to the service method's parameters by name.
        /// </summary>
        protected Task SendAsync(Guid id, Guid? executor = null) => Host.CallAsync<JsonElement>(Service, "SendWorkOrders",
            new { id, sendWorkOrderDto = new { Executor = executor ?? DeviceManagementHostFactory.UserId, ExecutorName = "张三", DeviceMainteabceWorkOrderTeamworkers = new[] { new { Executor = Guid.NewGuid(), ExecutorName = "李四" } } } });

        /// <summary>The executor finishes every item of the order's work list; the results are not pulled yet.</summary>
        protected async Task FinishWorkItemsAsync(Guid id)
        {
            // The order is read back to get its work-list id as a string, so the order must
            // already have been sent.
            var workListId = Guid.Parse((await OrderAsync(id)).GetWorkListId());
            await InAsync(async sp =>
            {
                foreach (var item in await sp.GetRequiredService<IRepository<WorkListItem, Guid>>().GetListAsync(x => x.WorkId == workListId))
                {
                    // Completion time is a fixed day plus Sort hours: the item with Sort 0 gets
                    // 00:00 and the item with Sort 1 gets 01:00. This is why later tests expect
                    // RealEndTime at 01:00, the latest item.
                    item.CompletedTime = new DateTime(2025, 5, 1).AddHours(item.Sort);
                    // The tracked entities are changed without an explicit update call. The tests
                    // that follow rely on these changes being stored when the scope ends.
                    item.ResultState = WorkListItemResultState.Normal;
                }
                // The 0 exists only to fit the generic InAsync signature.
                return 0;
            });
        }

        /// <summary>
        /// Loads the stored results of one order by the order id.
        /// </summary>
        protected Task<List<DeviceMainteabceWorkOrderResult>> ResultsAsync(Guid id)
            => InAsync(sp => sp.GetRequiredService<IDeviceMainteabceWorkOrderResultRepository>().GetListAsync(id));

        /// <summary>
        /// Asserts a 403 and returns error.message from the JSON body. Tests then check a fragment
        /// of that message.
        /// </summary>
        protected static async Task<string> RefusalAsync(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetProperty("message").GetString();
        }

        /// <summary>
        /// Inserts an enabled setting under the audit key. Tests that call this expect a workflow
        /// instance to be started or a process instance to be linked when an order completes.
        /// </summary>
        protected Task EnableWorkflowAsync() => InAsync<WorkflowSetting>(sp => sp.GetRequiredService<IRepository<WorkflowSetting, Guid>>()
            .InsertAsync(new WorkflowSetting(Guid.NewGuid(), "DeviceMainteabceWorkOrder.Audit", true, Guid.NewGuid())));
    }

    /// <summary>
    /// Every test here reuses the class fixture's host, so rows seeded by one test stay visible to
    /// the others in the same class.
    /// </summary>
    public class WorkOrderTests : WorkOrderTestBase, IClassFixture<DeviceManagementHostFactory>
    {
        public WorkOrderTests(DeviceManagementHostFactory host) : base(host)
        {
        }

        [Fact]
        public async Task Plan_work_orders_are_created_read_listed_edited_and_deleted()
        {
            var plan = new DeviceMainteabce(Guid.NewGuid(), "C", "三号泵房", 0, Workshop, DeviceMainteabceType.Plan, null, null, "季度", null, null, null, null, Tenant);
            // One detail on the plan; its SOP list is bound to the detail, not to an order.
            var detail = new DeviceMainteabceDetail(Guid.NewGuid(), Guid.NewGuid(), plan.Id, "泵", "P", null, null, DateTime.Today, DateTime.Today, null, 0, Tenant);
            plan.AddDetail(detail);
            var sop = new ListData(Guid.NewGuid(), "泵SOP", null, true, "SOP", DeviceMainteabceDetail.FullTypeName, detail.Id.ToString(), tenantId: Tenant);
            await Host.InProcessAsync(async sp =>
            {
                await sp.GetRequiredService<IDeviceMainteabceRepository>().InsertAsync(plan);
                await sp.GetRequiredService<IListDataRepository>().InsertAsync(sop);
                // The items carry no entity type or id and belong to the SOP only through the list
                // id.
                await sp.GetRequiredService<IListDataItemRepository>().InsertManyAsync(new[] { "查油位", "查振动" }.Select((n, i) =>
                    new ListDataItem(Guid.NewGuid(), sop.Id, n, "A", null, null, null, i, Tenant)));
            });
            var start = DateTime.Today.AddHours(10);
            // Creates an order from the plan for one device with a window from 10:00 to 14:00
            // today.
            var created = await Host.CallAsync<JsonElement>(Service, "Create", new { input = new { DeviceMainteabceId = plan.Id, DeviceName = "一号泵", StartTime = start, EndTime = start.AddHours(4) } });
            var id = created.GetProperty("id").GetGuid();
            // The code starts with PM01, and the name is the device name followed by a plan-type
            // suffix and a dash.
            Assert.StartsWith("PM01", created.GetProperty("code").GetString());
            Assert.StartsWith("一号泵的计划性维保-", created.GetProperty("workOrderName").GetString());
            // Creation queues a notification job for this order in the in-memory job store.
            Assert.Contains(await InAsync(sp => Task.FromResult(sp.GetRequiredService<InMemoryBackgroundJobStore>().Jobs.Values.ToList())),
                j => j.Args is WorkOrderNotificationJobArgs a && a.WorkOrderId == id);

            var details = await Host.CallAsync<JsonElement>(Service, "GetWithDetails", new { id });
            Assert.Equal("泵SOP", details.GetProperty("listDatas").GetProperty("name").GetString());
            // Names are sorted before comparison, so the order of items in the response is not
            // pinned.
            Assert.Equal(new[] { "查振动", "查油位" }, details.GetProperty("listDataItems").EnumerateArray().Select(x => x.GetProperty("name").GetString()).Order());

            var state = await Host.CallAsync<JsonElement>(Service, "UpdateState", new { id, input = new { WorkOrderState = (int)WorkOrderState.WaitSend } });
            Assert.Equal(2, state.GetProperty("auditState").GetInt32());
            var page = await Host.CallAsync<JsonElement>(Service, "GetList", new { input = new { QuickState = 0, Filter = "一号泵", Begin = DateTime.Today, End = DateTime.Today, MaxResultCount = 10 } });
            Assert.Equal(id, page.GetProperty("items").EnumerateArray().Single().GetProperty("id").GetGuid());
            page = await Host.CallAsync<JsonElement>(Service, "GetList", new { input = new { States = "7,11", Filter = "一号泵", MaxResultCount = 10 } });
            Assert.Equal(0, page.GetProperty("totalCount").GetInt32());

            var updated = await Host.CallAsync<JsonElement>(Service, "Update", new { id, input = new { BeginTime = start, EndTime = start.AddHours(6), Remark = "延长" } });
            Assert.Equal(5, updated.GetProperty("auditState").GetInt32());
            var finished = await Host.CallAsync<JsonElement>(Service, "UpdateState", new { id, input = new { WorkOrderState = (int)WorkOrderState.Finished, Remark = "管理员完成" } });
            Assert.Equal(1, finished.GetProperty("actionState").GetInt32());

            // A separately seeded order with a package id is found by that package.
            var (packaged, _) = await SeedOrderAsync(packageId: Guid.NewGuid());
            var byPackage = await Host.CallAsync<JsonElement>(Service, "GetWorkOrdersByPackage", new { packageId = packaged.PackageId });
            Assert.Equal(packaged.Id, byPackage.GetProperty("items")[0].GetProperty("id").GetGuid());
            // The lookup service filters plans by name, and "三号" matches the plan seeded above.
            var options = await Host.CallAsync<JsonElement>("DeviceMainteabceWorkOrderLookup", "GetDevicesMainteabceForSelect", new { input = new { Filter = "三号" } });
            Assert.Equal("季度", options.GetProperty("items")[0].GetProperty("description").GetString());
            // Statistics count one order for this name filter and day.
            var statistics = await Host.CallAsync<JsonElement>("DeviceMainteabceWorkOrderLookup", "GetStatistics", new { input = new { Filter = "一号泵", Begin = DateTime.Today, End = DateTime.Today } });
            Assert.Equal(1, statistics.GetProperty("total").GetInt32());

            // An unprivileged user is refused with 403. The privileged delete then succeeds, and
            // Get returns 404 afterwards.
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.PostAsync(Service, "Delete", new { id }, DeviceManagementHostFactory.UnprivilegedUserId)).StatusCode);
            await Host.CallAsync<JsonElement>(Service, "Delete", new { id });
            Assert.Equal(HttpStatusCode.NotFound, (await Host.PostAsync(Service, "Get", new { id })).StatusCode);
        }

        [Fact]
        public async Task Orders_are_sent_grabbed_executed_redone_and_their_check_is_enqueued()
        {
            // The order is seeded in the default WaitSend state, and sending it moves it to
            // WaitStart with the teamworker stored.
            var (sent, items) = await SeedOrderAsync();
            await SendAsync(sent.Id);
            var order = await OrderAsync(sent.Id);
            Assert.Equal(WorkOrderState.WaitStart, order.State);
            Assert.Equal("李四", order.DeviceMainteabceWorkOrderTeamworkers.Single().ExecutorName);
            // The Work row is found by the order's work-list id, and its EntityId contains the
            // order id.
            var work = await InAsync(sp => sp.GetRequiredService<IRepository<Work, Guid>>().GetAsync(Guid.Parse(order.GetWorkListId())));
            Assert.Contains(sent.Id.ToString(), work.EntityId);
            // Work items sorted by Sort match the seeded SOP items one to one and in the same
            // order through their EntityId.
            Assert.Equal(items.Select(x => x.Id.ToString()), (await WorkItemsAsync(work.Id)).OrderBy(x => x.Sort).Select(x => x.EntityId));
            // Sending the same order a second time is refused.
            Assert.Contains("不能重复派工", await RefusalAsync(await Host.PostAsync(Service, "SendWorkOrders", new { id = sent.Id, sendWorkOrderDto = new { Executor = Guid.NewGuid() } })));

            // A WaitReceive order cannot be grabbed until the user belongs to the order's workshop
            // unit.
            var (open, _) = await SeedOrderAsync(state: WorkOrderState.WaitReceive);
            Assert.Contains("班组", await RefusalAsync(await Host.PostAsync(Service, "Grab", new { workOrderId = open.Id })));
            await Host.InProcessAsync(async sp =>
            {
                // The unit's id is Workshop itself, which links the order's workshop to the user's
                // membership.
                await sp.GetRequiredService<IRepository<HdOrganizationUnit, Guid>>().InsertAsync(new HdOrganizationUnit(Workshop, "维修班", "01"));
                await sp.GetRequiredService<IRepository<HdUserOrganizationUnit, Guid>>().InsertAsync(new HdUserOrganizationUnit(Guid.NewGuid(), DeviceManagementHostFactory.UserId, Workshop));
            });
            await Host.CallAsync<JsonElement>(Service, "Grab", new { workOrderId = open.Id });
            // A second grab of the same order is refused.
            Assert.Contains("已开始", await RefusalAsync(await Host.PostAsync(Service, "Grab", new { workOrderId = open.Id })));
            // Execute sets RealBeginTime, and the order keeps IsGrab.
            await Host.CallAsync<JsonElement>(Service, "Execute", new { workOrderId = open.Id });
            order = await OrderAsync(open.Id);
            Assert.True(order.IsGrab);
            Assert.NotNull(order.RealBeginTime);

            var workItem = (await WorkItemsAsync(Guid.Parse(order.GetWorkListId()))).First();
            // Submitting one item creates a result. ReDo then sets that result back to WaitExecute
            // and clears CompletedTime on every item of the work list.
            await Host.CallAsync<JsonElement>("WorkListManagement", "SubmitResult", new { workListItemId = workItem.Id, result = new { ResultState = 1 } });
            await Host.CallAsync<JsonElement>(Service, "ReDo", new { workOrderId = open.Id });
            Assert.Equal(Audits.AuditState.WaitExecute, (await ResultsAsync(open.Id)).Single().AuditState);
            Assert.All(await WorkItemsAsync(workItem.WorkId), x => Assert.Null(x.CompletedTime));

            // ManualTriggerFlow queues a check job carrying the order and tenant ids. Running the
            // jobs consumes it.
            await Host.CallAsync<JsonElement>(Service, "ManualTriggerFlow", new { workOrderId = open.Id });
            // The job store is read from the host's root provider rather than from a scope.
            var store = Host.Services.GetRequiredService<InMemoryBackgroundJobStore>();
            Assert.Contains(store.Jobs.Values, j => j.Args is CheckWorkOrderDoneBackgroundJobArgs a && a.WorkOrderId == open.Id && a.TenantId == Tenant);
            await Host.RunJobsAsync();
            Assert.DoesNotContain(store.Jobs.Values, j => j.Args is CheckWorkOrderDoneBackgroundJobArgs);
        }

        [Fact]
        public async Task The_preview_of_a_record_is_the_order_that_dispatching_it_would_make_unsaved()
        {
            // Two details span day 1 to day 2 and day 3 to day 4.
            var plan = new DeviceMainteabce(Guid.NewGuid(), "C", "二号泵房", 0, Workshop, DeviceMainteabceType.Plan, null, null, null, null, null, null, null, Tenant);
            foreach (var (name, day) in new[] { ("泵A", 1), ("泵B", 3) })
            {
                plan.AddDetail(new DeviceMainteabceDetail(Guid.NewGuid(), Guid.NewGuid(), plan.Id, name, name, null, null, DateTime.Today.AddDays(day), DateTime.Today.AddDays(day + 1), null, 0, Tenant));
            }
            await InAsync(sp => sp.GetRequiredService<IDeviceMainteabceRepository>().InsertAsync(plan));
            const string lookup = "DeviceMainteabceWorkOrderLookup";
            // The preview holds one order named after the plan. It spans from the earliest detail
            // begin (day 1) to the latest end (day 3 + 1 = day 4), has state Skipped and lists
            // both devices.
            var preview = await Host.CallAsync<JsonElement>(lookup, "GetPreview", new { input = new { DeviceMainteabceId = plan.Id } });
            var order = preview.GetProperty("items").EnumerateArray().Single().GetProperty("workOrder");
            Assert.Equal(("二号泵房", plan.Id, DateTime.Today.AddDays(1), DateTime.Today.AddDays(4), (int)WorkOrderState.Skipped),
                (order.GetProperty("workOrderName").GetString(), order.GetProperty("deviceMainteabceId").GetGuid(), order.GetProperty("beginTime").GetDateTime(),
                    order.GetProperty("endTime").GetDateTime(), order.GetProperty("state").GetInt32()));
            Assert.Equal(new[] { "泵A", "泵B" }, order.GetProperty("devices").EnumerateArray().Select(x => x.GetProperty("deviceName").GetString()).Order());
            // The preview stores nothing: no order exists for the plan afterwards.
            Assert.Empty(await InAsync(sp => sp.GetRequiredService<IDeviceMainteabceWorkOrderRepository>().GetListAsync(x => x.DeviceMainteabceId == plan.Id)));
            // An unknown plan id gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await Host.PostAsync(lookup, "GetPreview", new { input = new { DeviceMainteabceId = Guid.NewGuid() } })).StatusCode);
        }

        [Fact]
        public async Task The_manual_trigger_pulls_the_orders_results_from_its_work_list_then_completes_it()
        {
            var (seeded, _) = await SeedOrderAsync();
            await SendAsync(seeded.Id);
            await FinishWorkItemsAsync(seeded.Id);
            // Two rounds of trigger plus job run. After both rounds the order has two results (one
            // per item), is Completed, and its RealEndTime is the later item's completion at
            // 01:00.
            for (var i = 0; i < 2; i++)
            {
                await Host.CallAsync<JsonElement>(Service, "ManualTriggerFlow", new { workOrderId = seeded.Id });
                await Host.RunJobsAsync();
            }
            var order = await OrderAsync(seeded.Id);
            Assert.Equal((2, WorkOrderState.Completed, new DateTime(2025, 5, 1, 1, 0, 0)), ((await ResultsAsync(seeded.Id)).Count, order.State, order.RealEndTime));
            // Completion also records a process instance id on the order.
            Assert.NotNull(order.ProcessInstanceId);
        }

        [Fact]
        public async Task A_new_order_is_announced_to_its_executor_or_else_to_its_unit()
        {
            // This order is never sent, so it has no executor, and its creation message goes to
            // the Workshop unit.
            await SeedOrderAsync(name: "通知班组");
            var (sent, _) = await SeedOrderAsync(name: "通知执行人");
            // The sent order has an executor, so its message goes to the host's user.
            await SendAsync(sent.Id);
            await Host.RunJobsAsync();
            var messages = (await InAsync(sp => sp.GetRequiredService<IRepository<Message, Guid>>().GetListAsync())).Select(x => (x.Recipient, x.Title, x.Text)).ToList();
            // Both seeded orders share the code PM01-1, so only the name in the text tells the two
            // messages apart.
            Assert.Contains((Workshop, "工单创建", "工单编号：PM01-1，工单名称：通知班组"), messages);
            Assert.Contains((DeviceManagementHostFactory.UserId, "工单创建", "工单编号：PM01-1，工单名称：通知执行人"), messages);
        }

        [Fact]
        public async Task Submitted_results_are_recorded_and_complete_the_order_which_starts_then_restarts_its_workflow()
        {
            await EnableWorkflowAsync();
            var (seeded, items) = await SeedOrderAsync();
            await SendAsync(seeded.Id);
            var workItems = (await WorkItemsAsync(Guid.Parse((await OrderAsync(seeded.Id)).GetWorkListId()))).OrderBy(x => x.Sort).ToList();
            var co = Guid.NewGuid();
            // The result state is 2, and ExtraResult is a JSON array with one spare part of count
            // 2. The result also has one attachment and one co-executor.
            var first = new
            {
                workListItemId = workItems[0].Id,
                result = new
                {
                    ResultState = 2, Remark = "漏油", ExtraResult = "[{\"name\":\"密封圈\",\"count\":2,\"unit\":\"个\"}]",
                    Attachments = new[] { new { FileToken = "t1", FileName = "漏油.jpg", FileType = "jpg", FileSize = 10 } },
                    CoExecutors = new[] { new { UserId = co, UserName = "王五" } }
                }
            };
            await Host.CallAsync<JsonElement>("WorkListManagement", "SubmitResult", first);
            // The same item is submitted twice, and a single result still exists afterwards.
            await Host.CallAsync<JsonElement>("WorkListManagement", "SubmitResult", first);
            var result = (await ResultsAsync(seeded.Id)).Single();
            // The result is linked to the first SOP item; state 2 is recorded as Abnormal, and the
            // spare part's name and count come from ExtraResult.
            Assert.Equal((items[0].Id, WorkOrderResultState.Abnormal, "密封圈", 2m), (result.ListDataItemId, result.ResultState, result.SpareParts.Single().Name, result.SpareParts[0].Count));
            var order = await OrderAsync(seeded.Id);
            // With one of two items done, the order stays WaitStart.
            Assert.Equal((WorkOrderState.WaitStart, co), (order.State, order.DeviceMainteabceWorkOrderTeamworkers.Single().Executor));

            // Submitting the second item moves the order to ToBeCompleted, sets RealEndTime and
            // starts one workflow instance with StartCount 1.
            await Host.CallAsync<JsonElement>("WorkListManagement", "SubmitResult", new { workListItemId = workItems[1].Id, result = new { ResultState = 1 } });
            order = await OrderAsync(seeded.Id);
            Assert.Equal(WorkOrderState.ToBeCompleted, order.State);
            Assert.NotNull(order.RealEndTime);
            // This is a delegate so that each call queries the workflow instances for the order
            // again.
            Func<Task<List<WorkflowInstance>>> instances = () => InAsync(sp => sp.GetRequiredService<IRepository<WorkflowInstance, Guid>>().GetListAsync(x => x.BusinessDataId == seeded.Id));
            Assert.Equal((order.WorkflowInstanceId, 1), (await instances()).Select(x => ((Guid?)x.Id, x.StartCount)).Single());
            var listed = await Host.CallAsync<JsonElement>("DeviceMainteabceWorkOrderResult", "GetListByWorkOrder", new { workOrderId = seeded.Id });
            Assert.Equal("项0", listed.GetProperty("items")[0].GetProperty("listDataItem").GetProperty("name").GetString());
            var withDetails = await Host.CallAsync<JsonElement>(Service, "GetWithDetails", new { id = seeded.Id });
            // GetWithDetails returns the results together with their attachments.
            Assert.Equal("漏油.jpg", withDetails.GetProperty("results")[0].GetProperty("attachments")[0].GetProperty("fileName").GetString());

            // ReDo followed by a new submission starts the same instance again, so there is still
            // one instance, now with StartCount 2.
            await Host.CallAsync<JsonElement>(Service, "ReDo", new { workOrderId = seeded.Id });
            await Host.CallAsync<JsonElement>("WorkListManagement", "SubmitResult", new { workListItemId = workItems[0].Id, result = new { ResultState = 1 } });
            Assert.Equal((order.WorkflowInstanceId, 2), (await instances()).Select(x => ((Guid?)x.Id, x.StartCount)).Single());
        }

        [Fact]
        public async Task Jobs_confirm_waiting_orders_and_write_orders_and_packages_into_the_calendar()
        {
            var (waiting, _) = await SeedOrderAsync(state: WorkOrderState.Waiting);
            var (running, _) = await SeedOrderAsync(state: WorkOrderState.InProgress);
            await SendAsync(running.Id);
            // The package belongs to the running order's plan and has two devices. Only the first
            // device is moved to the entering state.
            var package = new DeviceMainteabcePackage(Guid.NewGuid(), running.DeviceMainteabceId, DateTime.Today, DateTime.Today.AddDays(2), Tenant);
            package.Devices.Add(new DeviceMainteabcePackageDevice(package.Id, Guid.NewGuid(), DateTime.Today, DateTime.Today.AddDays(1), "一组"));
            package.Devices.Add(new DeviceMainteabcePackageDevice(package.Id, Guid.NewGuid(), DateTime.Today, DateTime.Today.AddDays(1), "二组"));
            package.UpdateDeviceState(package.Devices[0].DeviceId, DeviceMainteabcePackageState.进入设备);
            await InAsync(sp => sp.GetRequiredService<IRepository<DeviceMainteabcePackage, Guid>>().InsertAsync(package));
            // This order is never sent and has no executor.
            var (unassigned, _) = await SeedOrderAsync();
            var noUnit = new DeviceMainteabce(Guid.NewGuid(), "C", "无车间", 0, null, DeviceMainteabceType.Plan, null, null, null, null, null, null, null, Tenant);
            var unitless = new DeviceMainteabcePackage(Guid.NewGuid(), noUnit.Id, DateTime.Today, DateTime.Today.AddDays(2), Tenant);
            await InAsync(async sp =>
            {
                await sp.GetRequiredService<IDeviceMainteabceRepository>().InsertAsync(noUnit);
                await sp.GetRequiredService<IRepository<DeviceMainteabcePackage, Guid>>().InsertAsync(unitless);
                return await sp.GetRequiredService<IRepository<TaskInstance, Guid>>().InsertAsync(new TaskInstance(unitless.Id) { Title = "旧" });
            });
            // Six jobs are queued in one scope and then run together by RunJobsAsync.
            await InAsync(async sp =>
            {
                var jobs = sp.GetRequiredService<IBackgroundJobManager>();
                await jobs.EnqueueAsync(new DeviceMainteabceTaskInstanceCreateJobArgs { WorkOrderId = unassigned.Id, TenantId = Tenant });
                await jobs.EnqueueAsync(new DeviceMainteabceTaskInstanceCreateJobArgs { PackageId = unitless.Id, TenantId = Tenant });
                await jobs.EnqueueAsync(new WorkOrderAutoConfirmJobArgs { WorkOrderId = waiting.Id, TenantId = Tenant });
                await jobs.EnqueueAsync(new WorkOrderAutoConfirmJobArgs { WorkOrderId = running.Id, TenantId = Tenant });
                await jobs.EnqueueAsync(new DeviceMainteabceTaskInstanceCreateJobArgs { WorkOrderId = running.Id, TenantId = Tenant });
                return await jobs.EnqueueAsync(new DeviceMainteabceTaskInstanceCreateJobArgs { PackageId = package.Id, TenantId = Tenant });
            });
            await Host.RunJobsAsync();

            Assert.Equal(WorkOrderState.AuditAccessed, (await OrderAsync(waiting.Id)).State);
            Assert.Equal(WorkOrderState.WaitStart, (await OrderAsync(running.Id)).State);
            var entries = await InAsync(sp => sp.GetRequiredService<IRepository<TaskInstance, Guid>>().GetListAsync());
            // Task entries take the id of their source order or package.
            var orderEntry = entries.Single(x => x.Id == running.Id);
            // The order entry takes the order name, is Pending, and stores the executor name that
            // SendAsync gave under Executor.
            Assert.Equal(("泵房保养", TaskInstanceStatusEnum.Pending, "张三"), (orderEntry.Title, orderEntry.Status, orderEntry.ExtraProperties["Executor"]));
            // The package entry is Processing. Its device entries, linked through
            // SourceParentTaskInstanceId, are one Pending and one Processing, matching the single
            // device that entered.
            Assert.Equal(TaskInstanceStatusEnum.Processing, entries.Single(x => x.Id == package.Id).Status);
            // The unsent order still gets a Pending entry.
            Assert.Equal((TaskInstanceStatusEnum.Pending, "旧"), (entries.Single(x => x.Id == unassigned.Id).Status, entries.Single(x => x.Id == unitless.Id).Title));
            Assert.Equal(new[] { TaskInstanceStatusEnum.Pending, TaskInstanceStatusEnum.Processing },
                entries.Where(x => x.SourceParentTaskInstanceId == package.Id).Select(x => x.Status).OrderBy(x => x));
        }

        [Fact]
        public async Task Tenant_settings_are_kept_and_the_test_call_publishes_its_work_list_result()
        {
            const string settings = "DeviceManagementSettings";
            // AutoBorrow reads false before this test sets it.
            Assert.False(await Host.CallAsync<bool>(settings, "GetDeviceMainteabceWorkOrderAutoBorrow"));
            await Host.CallAsync<JsonElement>(settings, "SetDeviceMainteabceWorkOrderAutoBorrow", new { isAutoBorrow = true });
            await Host.CallAsync<JsonElement>(settings, "SetDeviceMainteabcePackageAutoAffirm", new { isAutoAffirm = true });
            // An unprivileged user is refused all three calls, including Test, and the values set
            // before stay true.
            foreach (var method in new[] { "SetDeviceMainteabceWorkOrderAutoBorrow", "SetDeviceMainteabcePackageAutoAffirm", "Test" })
            {
                // One payload carries both flags, so it binds to either setter.
                var refused = await Host.PostAsync(settings, method, new { isAutoBorrow = false, isAutoAffirm = false }, DeviceManagementHostFactory.UnprivilegedUserId);
                Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            }
            Assert.True(await Host.CallAsync<bool>(settings, "GetDeviceMainteabceWorkOrderAutoBorrow"));
            Assert.True(await Host.CallAsync<bool>(settings, "GetDeviceMainteabcePackageAutoAffirm"));

            var (order, items) = await SeedOrderAsync();
            await InAsync(async sp =>
            {
                // A work list is built directly for the order's entity id. Its one item is bound
                // to the first SOP item and already completed as Normal.
                var work = new Work(Guid.Parse("52F31157-5AC0-3FF6-9FF3-3A0A90164BC1"), new CreateWorkListDto { EntityId = order.GetEntityId() }, Tenant);
                var item = new WorkListItem(Guid.NewGuid(), work.Id, new CreateWorkListItemDto
                {
                    EntityId = items[0].Id.ToString(), ExtraProperties = new() { ["ListDataItemId"] = "061A60A9-3B22-DC05-281B-3A0A90143208" }
                }, Tenant) { CompletedTime = DateTime.Now, ResultState = WorkListItemResultState.Normal };
                await sp.GetRequiredService<IRepository<Work, Guid>>().InsertAsync(work);
                return await sp.GetRequiredService<IRepository<WorkListItem, Guid>>().InsertAsync(item);
            });
            // Test is expected to turn the completed item into one stored result.
            await Host.CallAsync<JsonElement>(settings, "Test");
            Assert.Equal(items[0].Id, (await ResultsAsync(order.Id)).Single().ListDataItemId);
        }

        [Fact]
        public async Task Purchase_requests_are_drafted_from_the_catalogued_accessories_of_the_orders_items()
        {
            var (order, items) = await SeedOrderAsync();
            await InAsync(async sp =>
            {
                // The catalogued product B-1 has spec 6204 and unit price 10. X-9 is not
                // catalogued.
                await sp.GetRequiredService<IRepository<SparePartProduct, Guid>>().InsertAsync(new SparePartProduct(Guid.NewGuid(), "B-1", "轴承", "6204", 10));
                var accessories = sp.GetRequiredService<IDeviceAccessoryRepository>();
                // The first item needs 2 of B-1; the second needs 3 of B-1 and 1 of X-9.
                foreach (var (item, code, count) in new[] { (items[0], "B-1", 2m), (items[1], "B-1", 3m), (items[1], "X-9", 1m) })
                {
                    await accessories.InsertAsync(new DeviceAccessory(Guid.NewGuid(), "件" + code, code, "旧规格", count, "个", ListDataItem.FullTypeName, item.Id.ToString(), Tenant));
                }
                return 0;
            });
            // The unknown second id is ignored, so only the seeded order contributes.
            var draft = await Host.CallAsync<JsonElement>("PurchaseApplay", "GetPurchaseApplay", new { ids = new[] { order.Id, Guid.NewGuid() } });
            Assert.Equal(order.Code, draft.GetProperty("orders").EnumerateArray().Single().GetProperty("businessNo").GetString());
            var line = draft.GetProperty("items").EnumerateArray().Single();
            // The two B-1 amounts are merged: 2 + 3 = 5, and 5 × 10 = 50. The device number is
            // that of the order's single device, and X-9 gives no purchase line.
            Assert.Equal(("轴承", 5m, 50m, "P1"), (line.GetProperty("productName").GetString(), line.GetProperty("applayNumber").GetDecimal(),
                line.GetProperty("totalAmount").GetDecimal(), line.GetProperty("deviceNo").GetString()));

            var lines = await Host.CallAsync<JsonElement>("PurchaseApplay", "GetWorkOrderItems", new { id = order.Id });
            // Item lines keep all three accessories. Catalogued ones show the product spec 6204,
            // and the uncatalogued one keeps its own spec.
            Assert.Equal(new[] { "6204", "6204", "旧规格" }, lines.EnumerateArray().Select(x => x.GetProperty("productSpec").GetString()).Order());
            // When no id matches an order, the request is refused with 403.
            Assert.Contains("无数据", await RefusalAsync(await Host.PostAsync("PurchaseApplay", "GetPurchaseApplay", new { ids = new[] { Guid.NewGuid() } })));
        }
    }

    /// <summary>The result synchronizer on a database of its own (a tick sees every order of every tenant).</summary>
    public class WorkOrderResultSynchronizerTests : WorkOrderTestBase, IClassFixture<DeviceManagementHostFactory>
    {
        /// <summary>
        /// This class has its own fixture host.
        /// </summary>
        public WorkOrderResultSynchronizerTests(DeviceManagementHostFactory host) : base(host)
        {
        }

        [Fact]
        public async Task Ticks_pull_unsettled_results_across_tenants_and_complete_orders_into_their_approval()
        {
            await EnableWorkflowAsync();
            // Resolved from the root provider; each TriggerAsync runs one tick of the
            // synchronizer.
            var worker = Host.Services.GetRequiredService<WorkOrderResultSynchronizer>();
            var orders = new List<Guid>();
            // One Plan order and one Daily order, each sent and with both items finished.
            foreach (var type in new[] { DeviceMainteabceType.Plan, DeviceMainteabceType.Daily })
            {
                var (seeded, _) = await SeedOrderAsync(type);
                await SendAsync(seeded.Id);
                await FinishWorkItemsAsync(seeded.Id);
                orders.Add(seeded.Id);
            }

            // The first tick stores two results per order.
            await worker.TriggerAsync();
            Assert.All(orders, id => Assert.Equal(2, ResultsAsync(id).Result.Count));
            // Both results are handled in one tick; the second one counts the first, so the order is ready for completion.
            Assert.Equal(WorkOrderState.ToBeCompleted, (await OrderAsync(orders[0])).State);

            // The second tick completes both orders. The Plan order gets RealEndTime 01:00 from
            // its later item and a linked process instance, while the Daily order gets a workflow
            // instance id instead.
            await worker.TriggerAsync();
            var plan = await OrderAsync(orders[0]);
            var daily = await OrderAsync(orders[1]);
            Assert.Equal((WorkOrderState.Completed, new DateTime(2025, 5, 1, 1, 0, 0)), (plan.State, plan.RealEndTime));
            // The order stores the process instance id as a string, so it is parsed before the
            // lookup.
            var process = await InAsync(sp => sp.GetRequiredService<IRepository<FlowableProcessInstance, Guid>>().GetAsync(Guid.Parse(plan.ProcessInstanceId)));
            Assert.Equal((plan.Id, "PlanMaintenanceManagement.PlanMaintenanceWorkOrder.Result"), (process.BusinessId, process.BusinessType));
            Assert.Equal(WorkOrderState.Completed, daily.State);
            Assert.NotNull(daily.WorkflowInstanceId);
        }
    }
}
