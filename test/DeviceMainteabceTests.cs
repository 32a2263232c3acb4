/*
 * Integration tests for the device maintenance record service, run against one hosted application
 * shared by every test in the class. AuditProcessHostFactory starts a separate approval-process
 * server on a local port while the host is configured, and points the host's
 * AuditProcess:RemoteAddress setting at that server's start endpoint. Tests drive the service over
 * HTTP: CallAsync gives a deserialized result, and PostAsync gives the raw response so refusals
 * and status codes can be checked. InProcessAsync runs code against the host's own services. Tests
 * use it to seed entities, to change stored values through the DbContext change tracker, or to
 * call domain services directly.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using AuditProcessServer;
using DataPipeline;
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.DeviceManagement.AuditProcessJobs;
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.CodeGenerator;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Jalrinix.DeviceManagement.ProcessInstances;
using Jalrinix.WorkList.ListDefine;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Xunit;

namespace Jalrinix.DeviceManagement
{
    /// <summary>The host, with the approval-process server stand-in started beside it and AuditProcess:RemoteAddress pointing at it.</summary>
    public class AuditProcessHostFactory : DeviceManagementHostFactory
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port. The real address is read from Urls
        /// only after StartAsync has run.
        /// </summary>
        private readonly WebApplication _server = AuditProcessServerProgram.Create(new[] { "--urls", "http://127.0.0.1:0" });

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // The server has to be started before its Urls are read on the next line. The start is
            // blocking because ConfigureWebHost is synchronous.
            _server.StartAsync().GetAwaiter().GetResult();
            // The start path is appended to the server's base address, so process-start requests
            // from the host reach this server.
            builder.UseSetting("AuditProcess:RemoteAddress", _server.Urls.First() + "/api/processes/start");
        }

        /// <summary>
        /// The host is disposed before the server it calls, and only then is the server shut down.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// IClassFixture shares one factory, and so one database, across all tests here. Data seeded by
    /// one test stays visible to the others, so each test makes its own Guids and distinct names.
    /// </summary>
    public class DeviceMainteabceTests : IClassFixture<AuditProcessHostFactory>
    {
        private const string Service = "DeviceMainteabce";
        /// <summary>
        /// Seeded entities carry this tenant id so the host's tenant-scoped queries return them.
        /// </summary>
        private static readonly Guid Tenant = DeviceManagementHostFactory.TenantId;
        /// <summary>
        /// Static, so every test and every Input uses the same organization unit id. The
        /// authorization test registers a unit under this id.
        /// </summary>
        private static readonly Guid Workshop = Guid.NewGuid();
        private readonly AuditProcessHostFactory _host;

        public DeviceMainteabceTests(AuditProcessHostFactory host)
        {
            _host = host;
        }

        /// <summary>A SOP list of two items.</summary>
        private async Task<(Guid List, Guid[] Items)> SeedSopAsync()
        {
            var list = Guid.NewGuid();
            var items = new[] { Guid.NewGuid(), Guid.NewGuid() };
            await _host.InProcessAsync(async sp =>
            {
                await sp.GetRequiredService<IListDataRepository>().InsertAsync(new ListData(list, "泵检查", null, true, "SOP", "Device", "{}", tenantId: Tenant));
                // Each item's name gets its index as a suffix. The update test relies on item 1
                // carrying the suffix 1.
                await sp.GetRequiredService<IListDataItemRepository>().InsertManyAsync(items.Select((id, i) =>
                    new ListDataItem(id, list, "检查" + i, "A", null, null, null, i, Tenant)));
            });
            return (list, items);
        }

        /// <summary>
        /// Every device spans the same one-day window, and its display name is built from its code.
        /// </summary>
        private static object Device(Guid id, string code) => new
        {
            DeviceId = id, DeviceName = "泵" + code, DeviceCode = code, Begin = new DateTime(2025, 1, 1), End = new DateTime(2025, 1, 2), Group = "G"
        };

        /// <summary>
        /// Produces one Sops entry per seeded item, each pointing at the same list. A fresh
        /// TimeStrategyId is made per call, and the organization unit is always Workshop.
        /// </summary>
        private static object Input(string name, (Guid List, Guid[] Items) sop, params object[] devices) => new
        {
            Name = name, OrganizationUnitId = Workshop, TimeStrategyId = Guid.NewGuid(), Devices = devices,
            Sops = sop.Items.Select(i => new { SopListId = sop.List, SopListItemId = i })
        };

        /// <summary>
        /// Returns the new record's id, read from the "id" property of the Create result.
        /// </summary>
        private async Task<Guid> CreateAsync(string name, (Guid, Guid[]) sop, params object[] devices)
            => (await _host.CallAsync<JsonElement>(Service, "Create", new { input = Input(name, sop, devices) })).GetProperty("id").GetGuid();

        private Task<JsonElement> GetAsync(Guid id) => _host.CallAsync<JsonElement>(Service, "Get", new { id });

        /// <summary>
        /// Business refusals from the service arrive as 403 with an error.message body. This
        /// asserts the status and returns the message, so callers can match on its text.
        /// </summary>
        private static async Task<string> RefusalAsync(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetProperty("message").GetString();
        }

        /// <summary>
        /// autoSave flushes the insert before change runs. change receives the current unit of work
        /// so a test can set properties on the tracked entity, and the daily-plan test relies on
        /// such a change being stored.
        /// </summary>
        private Task InsertAsync(DeviceMainteabce record, Action<IUnitOfWork> change = null) => _host.InProcessAsync(async sp =>
        {
            await sp.GetRequiredService<IDeviceMainteabceRepository>().InsertAsync(record, autoSave: true);
            change?.Invoke(sp.GetRequiredService<IUnitOfWorkManager>().Current);
        });

        /// <summary>
        /// Builds a record directly, outside the service, so tests can store states such as a
        /// record with no devices or a Daily record without a time strategy. The optional detail
        /// runs from today to tomorrow.
        /// </summary>
        private static DeviceMainteabce Record(DeviceMainteabceType type, bool withDevice = true, Guid? ou = null)
        {
            var record = new DeviceMainteabce(Guid.NewGuid(), "C", "记录" + type, 0, ou, type, null, null, null, null, null, null, null, Tenant);
            if (withDevice)
            {
                record.AddDetail(new DeviceMainteabceDetail(Guid.NewGuid(), Guid.NewGuid(), record.Id, "泵", "P", null, null,
                    DateTime.Today, DateTime.Today.AddDays(1), null, 0, Tenant));
            }
            return record;
        }

        [Fact]
        public async Task Records_are_created_edited_read_linked_and_deleted()
        {
            var sop = await SeedSopAsync();
            Guid d1 = Guid.NewGuid(), d2 = Guid.NewGuid(), d3 = Guid.NewGuid();
            var id = await CreateAsync("一号泵房巡检", sop, Device(d1, "P1"), Device(d2, "P2"));
            // A second Create with the same name is refused even though the devices differ, so
            // duplicate detection goes by name.
            Assert.Contains("已存在", await RefusalAsync(await _host.PostAsync(Service, "Create", new { input = Input("一号泵房巡检", sop, Device(d1, "P1")) })));

            // The filter P2 narrows the detail rows to the second device, whose row id is then
            // edited on its own.
            var rows = await _host.CallAsync<JsonElement>(Service, "GetListDetails", new { input = new { DeviceMainteabceId = id, Filter = "P2", MaxResultCount = 10 } });
            var row = rows.GetProperty("items")[0].GetProperty("id").GetGuid();
            await _host.CallAsync<JsonElement>(Service, "UpdateDeviceMainteabceDetail", new { id = row, input = new { Sort = 5 } });
            // The edit keeps only the second SOP item and swaps device P1 for P3, so the update
            // has to remove one detail, keep one and add one.
            var edited = Input("一号泵房巡检", (sop.List, new[] { sop.Items[1] }), Device(d2, "P2"), Device(d3, "P3"));
            await _host.CallAsync<JsonElement>(Service, "Update", new { id, input = edited });

            var record = await GetAsync(id);
            // Records made through Create come back with type 1.
            Assert.Equal(1, record.GetProperty("type").GetInt32());
            // The expected order is P2 then P3, after P2's sort was set to 5 before the update.
            Assert.Equal(new[] { "P2", "P3" }, record.GetProperty("details").EnumerateArray().Select(d => d.GetProperty("deviceCode").GetString()));
            Assert.Equal("检查1", record.GetProperty("sops").GetProperty("items").EnumerateArray().Single().GetProperty("name").GetString());
            // The filter is a substring of the record's name. Single also requires that no other
            // test's record matches it.
            var page = await _host.CallAsync<JsonElement>(Service, "GetList", new { input = new { Filter = "泵房", MaxResultCount = 10 } });
            Assert.Equal(id, page.GetProperty("items").EnumerateArray().Single().GetProperty("id").GetGuid());

            var article = Guid.NewGuid();
            // Two articles are bound and one is unbound, so exactly the second title should
            // remain.
            await _host.CallAsync<JsonElement>(Service, "BindArticle", new { id, input = new { Articles = new[] { new { ArticleId = article, ArticleTitle = "规程" }, new { ArticleId = Guid.NewGuid(), ArticleTitle = "手册" } } } });
            await _host.CallAsync<JsonElement>(Service, "UnBindArticle", new { id, articleId = article });
            var unit = Guid.NewGuid();
            await _host.CallAsync<JsonElement>(Service, "BindOrganizationUnit", new { id, organizationUnitId = unit });
            // TriggerId is written through the change tracker, which gives FindByTriggerId a known
            // value to look up.
            await _host.InProcessAsync(async sp => sp.GetRequiredService<IUnitOfWorkManager>().Current.GetDbContext()
                .Entry(await sp.GetRequiredService<IDeviceMainteabceRepository>().GetAsync(id)).Property(x => x.TriggerId).CurrentValue = "T-1");
            record = await _host.CallAsync<JsonElement>(Service, "FindByTriggerId", new { triggerId = "T-1" });
            Assert.Equal("手册", record.GetProperty("articles").EnumerateArray().Single().GetProperty("articleTitle").GetString());
            Assert.Equal(unit, record.GetProperty("organizationUnitId").GetGuid());
            // An unknown trigger id gives 204 No Content rather than a refusal.
            Assert.Equal(HttpStatusCode.NoContent, (await _host.PostAsync(Service, "FindByTriggerId", new { triggerId = "T-0" })).StatusCode);

            await _host.CallAsync<JsonElement>(Service, "Delete", new { id });
            Assert.Equal("任务不存在", await RefusalAsync(await _host.PostAsync(Service, "Get", new { id })));
            // Uses a new name so the refusal comes from the caller's missing permission, not from
            // the duplicate-name rule.
            var refused = await _host.PostAsync(Service, "Create", new { input = Input("二号泵房", sop, Device(d1, "P1")) }, DeviceManagementHostFactory.UnprivilegedUserId);
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        }

        [Fact]
        public async Task A_caller_of_no_organization_unit_creates_and_renames_a_record_without_one()
        {
            var sop = await SeedSopAsync();
            var user = Guid.NewGuid();
            // Shadows the class-level Input and leaves out OrganizationUnitId, since this caller
            // belongs to no unit.
            object Input(string name) => new { Name = name, TimeStrategyId = Guid.NewGuid(), Devices = new[] { Device(Guid.NewGuid(), "N1") },
                Sops = sop.Items.Select(i => new { SopListId = sop.List, SopListItemId = i }) };
            var id = (await _host.CallAsync<JsonElement>(Service, "Create", new { input = Input("无车间巡检") }, user)).GetProperty("id").GetGuid();
            await _host.CallAsync<JsonElement>(Service, "Update", new { id, input = Input("无车间巡检2") }, user);

            var record = await GetAsync(id);
            // After both create and update, the record's organization unit is still null while the
            // rename is applied.
            Assert.Equal(("无车间巡检2", JsonValueKind.Null), (record.GetProperty("name").GetString(), record.GetProperty("organizationUnitId").ValueKind));
        }

        [Fact]
        public async Task Waiting_plans_are_listed_only_when_the_workflow_has_them_pending_for_the_user()
        {
            // Both plans are stored in the same audit state. Only pending gets a process instance
            // tied to the calling user, so the workflow link alone decides which plan is listed.
            var pending = Record(DeviceMainteabceType.Plan);
            var other = Record(DeviceMainteabceType.Plan);
            foreach (var plan in new[] { pending, other })
            {
                plan.SetAuditState(AuditState.Wait);
                await InsertAsync(plan);
            }
            await _host.InProcessAsync(sp => sp.GetRequiredService<IRepository<FlowableProcessInstance, Guid>>().InsertAsync(new FlowableProcessInstance(
                Guid.NewGuid(), "PlanMaintenanceManagement.PlanMaintenance.Result", pending.Id, "p:1", DeviceManagementHostFactory.UserId)));

            // Filters by type and audit state. Both records match these, but only the one with a
            // pending process instance for the user should be returned.
            var page = await _host.CallAsync<JsonElement>(Service, "GetList", new { input = new { Type = 2, AuditState = 1, MaxResultCount = 10 } });

            Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
            Assert.Equal(pending.Id, page.GetProperty("items")[0].GetProperty("id").GetGuid());
        }

        [Fact]
        public async Task Approved_records_are_triggered_and_dispatched_into_work_orders()
        {
            var sop = await SeedSopAsync();
            var id = await CreateAsync("二号机组保养", sop, Device(Guid.NewGuid(), "M1"), Device(Guid.NewGuid(), "M2"));
            // Trigger is refused while the record is not yet approved.
            Assert.Contains("未审核", await RefusalAsync(await _host.PostAsync(Service, "Trigger", new { id })));

            await _host.CallAsync<JsonElement>("AuditDeviceMainteabce", "Audit", new { input = new { Id = id, Result = (int)AuditState.Accessed, Remark = "同意" } });
            // Once approved, Trigger returns 1.
            Assert.Equal(1, await _host.CallAsync<int>(Service, "Trigger", new { id }));
            var dispatch = new { id, input = new { BeginTime = new DateTime(2025, 3, 1), EndTime = new DateTime(2025, 3, 5) } };
            await _host.CallAsync<JsonElement>(Service, "Dispatch", dispatch);

            var record = await GetAsync(id);
            Assert.Equal(DeviceManagementHostFactory.UserId, record.GetProperty("auditorId").GetGuid());
            Assert.Equal("2025-03-05T00:00:00", record.GetProperty("endTime").GetString());
            // Orders are sorted by State so the assertions below can index them. List items are
            // then fetched for the first order only, matching its id as a string against EntityId.
            var (orders, items) = await _host.InProcessAsync(async sp =>
            {
                var list = (await sp.GetRequiredService<IDeviceMainteabceWorkOrderRepository>().GetListAsync(x => x.DeviceMainteabceId == id))
                    .OrderBy(x => x.State).ToList();
                var orderId = list[0].Id.ToString();
                return (list, await sp.GetRequiredService<IListDataItemRepository>().GetListAsync(x => x.EntityId == orderId));
            });
            // Dispatch produces one order in Doing and one in WaitSend.
            Assert.Equal(new[] { WorkOrderState.Doing, WorkOrderState.WaitSend }, orders.Select(x => x.State));
            Assert.All(orders, x => Assert.StartsWith("PM01" + DateTime.Now.ToString("yyyyMMdd"), x.Code));
            // The Doing order starts at the dispatch BeginTime. The WaitSend order spans exactly
            // one day.
            Assert.Equal(new DateTime(2025, 3, 1), orders[0].BeginTime);
            Assert.Equal(TimeSpan.FromDays(1), orders[1].EndTime - orders[1].BeginTime);
            Assert.Equal(2, orders[0].Devices.Count);
            // Two SOP items times two devices gives 4 items. Of those, the 2 whose stored
            // DeviceInfo names M2 are one per SOP item.
            Assert.Equal(4, items.Count);
            Assert.Equal(2, items.Count(x => x.ExtraProperties["DeviceInfo"].ToString()!.Contains("\"DeviceCode\":\"M2\"")));

            // A dispatched record can't be dispatched again or deleted. After CancelPublish,
            // dispatch is refused with the not-approved message, so cancelling removes the
            // approval.
            Assert.Contains("已调度", await RefusalAsync(await _host.PostAsync(Service, "Dispatch", dispatch)));
            Assert.Contains("已生成工单", await RefusalAsync(await _host.PostAsync(Service, "Delete", new { id })));
            await _host.CallAsync<JsonElement>(Service, "CancelPublish", new { id });
            Assert.Contains("未审核", await RefusalAsync(await _host.PostAsync(Service, "Dispatch", dispatch)));
        }

        [Fact]
        public async Task Approval_needs_devices_and_for_daily_plans_a_time_strategy_and_SOPs_while_a_rejection_is_recorded_as_is()
        {
            // Each record breaks exactly one approval rule, so each refusal names the first rule
            // that fails. The checks run in order: devices, then time strategy, then SOP items,
            // and strategic has a strategy but no SOPs.
            var empty = Record(DeviceMainteabceType.NonPlan, withDevice: false);
            var daily = Record(DeviceMainteabceType.Daily);
            var strategic = Record(DeviceMainteabceType.Daily);
            await InsertAsync(empty);
            await InsertAsync(daily);
            await InsertAsync(strategic, uow => uow.GetDbContext().Entry(strategic).Property(x => x.TimeStrategyId).CurrentValue = Guid.NewGuid());

            Task<HttpResponseMessage> Audit(DeviceMainteabce record, AuditState result)
                => _host.PostAsync("AuditDeviceMainteabce", "Audit", new { input = new { record.Id, Result = (int)result, Remark = "意见" } });
            Assert.Equal("设备列表不能为空", await RefusalAsync(await Audit(empty, AuditState.Accessed)));
            Assert.Equal("日常任务需要时间策略", await RefusalAsync(await Audit(daily, AuditState.Accessed)));
            Assert.Equal("日常任务需要任务项", await RefusalAsync(await Audit(strategic, AuditState.Accessed)));

            // Sending the record back for editing succeeds even with no devices. The device rule
            // applies only to acceptance, and the result and remark are stored as given.
            Assert.True((await Audit(empty, AuditState.WaitEdit)).IsSuccessStatusCode);
            var record = await GetAsync(empty.Id);
            Assert.Equal((int)AuditState.WaitEdit, record.GetProperty("auditState").GetInt32());
            Assert.Equal("意见", record.GetProperty("auditRemark").GetString());
        }

        [Fact]
        public async Task Sending_and_confirming_are_allowed_only_to_members_of_the_records_organization_unit()
        {
            Guid outsider = Guid.NewGuid(), store = Guid.NewGuid();
            // The record belongs to Workshop. The calling user is made a member of Workshop and
            // the outsider a member of another unit.
            var record = Record(DeviceMainteabceType.NonPlan, ou: Workshop);
            var results = await _host.InProcessAsync(async sp =>
            {
                await sp.GetRequiredService<IRepository<HdOrganizationUnit, Guid>>().InsertManyAsync(new[]
                    { new HdOrganizationUnit(Workshop, "车间", "01"), new HdOrganizationUnit(store, "仓库", "02") }, autoSave: true);
                await sp.GetRequiredService<IRepository<HdUserOrganizationUnit, Guid>>().InsertManyAsync(new[]
                {
                    new HdUserOrganizationUnit(Guid.NewGuid(), DeviceManagementHostFactory.UserId, Workshop),
                    new HdUserOrganizationUnit(Guid.NewGuid(), outsider, store)
                }, autoSave: true);
                var authorization = sp.GetRequiredService<IAuthorizationService>();
                // Principals are built with only a NameIdentifier claim and passed to
                // IAuthorizationService directly, with no HTTP.
                ClaimsPrincipal User(Guid id) => new(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, id.ToString()) }, "Test"));
                return new[]
                {
                    await authorization.AuthorizeAsync(User(DeviceManagementHostFactory.UserId), record, DeviceMainteabceOperations.SendOrder),
                    await authorization.AuthorizeAsync(User(DeviceManagementHostFactory.UserId), record, DeviceMainteabceOperations.ExecuteConfirm),
                    await authorization.AuthorizeAsync(User(outsider), record, DeviceMainteabceOperations.SendOrder),
                    await authorization.AuthorizeAsync(new ClaimsPrincipal(new ClaimsIdentity()), record, DeviceMainteabceOperations.ExecuteConfirm)
                };
            });

            // The member passes both operations. The outsider is refused, and so is a principal
            // with no identity claims.
            Assert.Equal(new[] { true, true, false, false }, results.Select(x => x.Succeeded));
        }

        [Fact]
        public async Task The_approval_start_job_records_the_process_the_server_started_and_the_link_is_found_by_instance()
        {
            var businessKey = Guid.NewGuid();
            // The job is enqueued inside the host and run by RunJobsAsync. It starts a process on
            // the approval server configured above and stores a relation keyed by the business
            // key.
            await _host.InProcessAsync(sp => sp.GetRequiredService<IBackgroundJobManager>().EnqueueAsync(new AuditStartProcessCreateScheduleJobArgs
            {
                BusinessKey = businessKey.ToString(), ProcessName = "维保审批", CallBakcApiAddress = "/api/app/AuditDeviceMainteabce/Audit", TenantId = Tenant
            }));
            await _host.RunJobsAsync();

            var relation = await _host.InProcessAsync(sp => sp.GetRequiredService<IProcessInstanceRelationRepository>().FindAsync(x => x.BusinessId == businessKey));
            var link = await _host.CallAsync<JsonElement>("ProcessInstanceRelation", "GetByInstanceId", new { instanceId = relation.InstaceId });
            Assert.Equal(businessKey, link.GetProperty("businessId").GetGuid());
            // For an unknown instance id the result is a default JsonElement, whose ValueKind is
            // Undefined.
            var none = await _host.CallAsync<JsonElement>("ProcessInstanceRelation", "GetByInstanceId", new { instanceId = Guid.NewGuid() });
            Assert.Equal(JsonValueKind.Undefined, none.ValueKind);
        }

        [Fact]
        public async Task Codes_follow_one_sequence_per_business_name_and_prefix()
        {
            // The plan work-order code is drawn once from each of two generators. Fault evaluation
            // codes are drawn once for each of two prefixes.
            var codes = await _host.InProcessAsync(async sp =>
            {
                var generator = sp.GetRequiredService<IDeviceManagementCodeGenerator>();
                return new[]
                {
                    await generator.CreatePlanWorkOrderCodeAsync(),
                    await sp.GetRequiredService<IDeviceMainteabceCodeGenerator>().CreatePlanWorkOrderCodeAsync(),
                    await generator.CreateFaultEvaluationMeasureCodeAsync("FE"),
                    await generator.CreateFaultEvaluationMeasureCodeAsync("FM")
                };
            });

            var day = DateTime.Now.ToString("yyyyMMdd");
            Assert.StartsWith("PM01" + day, codes[0]);
            // Earlier tests may already have used this sequence, so only the step is checked. If
            // the first code ends 0007, the second must end 0008, which shows both generators
            // share one counter.
            Assert.Equal(int.Parse(codes[0][^4..]) + 1, int.Parse(codes[1][^4..]));
            // Each prefix starts its own counter at 0001 for the day.
            Assert.Equal(new[] { "FE" + day + "0001", "FM" + day + "0001" }, codes[2..]);
        }
    }
}
