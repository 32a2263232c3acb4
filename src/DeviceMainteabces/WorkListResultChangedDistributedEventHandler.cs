/*
 * Turns a submitted work list item result into a maintenance work order result, for both local and
 * distributed events. Inside a lock and under the work list's tenant, it reads the order id from
 * the list's entity id, loads the order and parses the item id. It skips the event if a result
 * still in AuditState.None already exists for that item. Otherwise it builds a result with
 * attachments and spare parts, where failures are logged but not fatal, inserts it, and records
 * any co-executors on the order. When every list item then has a result, the order moves to
 * ToBeCompleted and WorkOrderDoneEto is published, which starts the audit workflow in
 * WorkOrderDoneLocalHandler.
 */
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.DeviceFailures;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.EventHandlers;
using Jalrinix.Workflow.WorkflowInstances;
using Jalrinix.Workflow.Workflows;
using Jalrinix.WorkList.Works;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Guids;
using Volo.Abp.Json;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>
    /// Subscribes to both the local and the distributed bus, so the same result handling runs for
    /// either source.
    /// </summary>
    public class WorkListResultChangedDistributedEventHandler : ILocalEventHandler<SubmitWorkListItemResultEventData>, IDistributedEventHandler<SubmitWorkListItemResultEventData>, ITransientDependency
    {
        private readonly IDeviceMainteabceWorkOrderResultRepository _deviceMainteabceWorkOrderResults;
        private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrders;
        private readonly IWorkListManagementAppService _workListManagementAppService;
        private readonly IBackgroundJobManager _backgroundJobManager;
        private readonly IDeviceMainteabceWorkOrderResultManager _deviceMainteabceWorkOrderResultManager;
        private readonly IDeviceMainteabceWorkOrderManager _deviceMainteabceWorkOrderManager;
        private readonly IWorkflowSettingAppService _workflowSettingAppService;
        private readonly IWorkflowInstanceAppService _workflowInstanceAppService;
        private readonly ILocalEventBus _localEventBus;
        /// <summary>
        /// The entity type helper reads the order id out of the work list's entity id.
        /// </summary>
        protected EntityTypeHelper EntityTypeHelper { get; }
        protected IJsonSerializer JsonSerializer { get; }
        /// <summary>
        /// Clock, GuidGenerator and CurrentTenant are not set by the constructor, so they rely on
        /// the container filling public settable properties.
        /// </summary>
        public IClock Clock { get; set; }
        public IGuidGenerator GuidGenerator { get; set; }
        public ICurrentTenant CurrentTenant { get; set; }

        public ILogger<WorkListResultChangedDistributedEventHandler> Logger { get; set; }

        public WorkListResultChangedDistributedEventHandler(EntityTypeHelper entityTypeHelper, IJsonSerializer jsonSerializer,
            IWorkListManagementAppService workListManagementAppService,
            IDeviceMainteabceWorkOrderResultRepository deviceMainteabceWorkOrderResults,
            IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrders,
            IDeviceMainteabceWorkOrderManager deviceMainteabceWorkOrderManager,
            IDeviceMainteabceWorkOrderResultManager deviceMainteabceWorkOrderResultManager,
            IBackgroundJobManager backgroundJobManager,
            IWorkflowSettingAppService workflowSettingAppService,
            IWorkflowInstanceAppService workflowInstanceAppService,
            ILocalEventBus localEventBus)
        {
            Logger = NullLogger<WorkListResultChangedDistributedEventHandler>.Instance;
            EntityTypeHelper = entityTypeHelper;
            JsonSerializer = jsonSerializer;
            _deviceMainteabceWorkOrderResultManager = deviceMainteabceWorkOrderResultManager;
            _deviceMainteabceWorkOrderResults = deviceMainteabceWorkOrderResults;
            _workListManagementAppService = workListManagementAppService;
            _deviceMainteabceWorkOrders = deviceMainteabceWorkOrders;
            _backgroundJobManager = backgroundJobManager;
            _deviceMainteabceWorkOrderManager = deviceMainteabceWorkOrderManager;
            _workflowSettingAppService = workflowSettingAppService;
            _workflowInstanceAppService = workflowInstanceAppService;
            _localEventBus = localEventBus;
        }

        /// <summary>
        /// The unit of work wraps the whole handling. The method is virtual so the unit-of-work
        /// interceptor can wrap it.
        /// </summary>
        [Volo.Abp.Uow.UnitOfWork]
        public virtual async Task HandleEventAsync(SubmitWorkListItemResultEventData eventData)
        {

            // Awaited before the lock, because C# forbids await inside a lock body. For the same
            // reason, every later async call blocks with Result or GetResult.
            var resultQueryable = await _deviceMainteabceWorkOrderResults.GetQueryableAsync();
            // The lock lets one event at a time through this section in the process, so two items
            // of the same order cannot both miss each other's result in the completion count.
            lock (nameof(WorkListResultChangedDistributedEventHandler) + ".HandleEventAsync")
            {
                Logger.LogInformation("有结果提交:" + Newtonsoft.Json.JsonConvert.SerializeObject(eventData));
                if (eventData.WorkList == null)
                {
                    Logger.LogInformation("提交结果中没有清单数据");
                    return;
                }
                // Switches to the list's tenant, so repository queries and new entities use it
                // even when the event arrives without an ambient tenant.
                using (CurrentTenant.Change(eventData.WorkList.TenantId))
                {
                    //获取工单id
                    Guid workOrderGuidId = Guid.Empty;
                    try
                    {
                        // The list's entity id is read as a dictionary, and its "WorkOrderId"
                        // entry must parse as a Guid. A missing key, a bad value or a read
                        // exception each log a warning and drop the event.
                        if (!Guid.TryParse(EntityTypeHelper.GetEntityId<Dictionary<string, object>>(eventData.WorkList.EntityId).GetOrDefault("WorkOrderId")?.ToString(), out workOrderGuidId))
                        {
                            Logger.LogWarning("找不到工单id");
                            return;
                        }
                    }
                    catch (Exception)
                    {

                        Logger.LogWarning("找不到工单id");
                        return;
                    };
                    // A parsed id with no matching order also drops the event.
                    var workOrder = _deviceMainteabceWorkOrders.FindAsync(workOrderGuidId).Result;
                    if (workOrder == null)
                    {
                        Logger.LogWarning($"找不到工单:{workOrderGuidId}");
                        return;
                    }
                    //将结果写入表
                    Guid listDataItemId;
                    // The item's entity id is the list data item id that the result is stored
                    // against.
                    if (!Guid.TryParse(eventData.WorkListItem.EntityId, out listDataItemId))
                    {
                        Logger.LogWarning("找不到清单项id");
                        return;
                    }
                    //查询记录是否已经存在
                    var thisResult = _deviceMainteabceWorkOrderResults.FindAsync(x => x.ListDataItemId == listDataItemId && x.AuditState == AuditState.None).Result;
                    if (thisResult != null)
                    {
                        Logger.LogWarning("工单已经存在结果");
                        return;
                    }
                    // The event's result state is cast directly to WorkOrderResultState.
                    thisResult = new DeviceMainteabceWorkOrderResult(GuidGenerator.Create(),
                       workOrderGuidId,
                       listDataItemId,
                       eventData.Result.CompletedTime,
                       (WorkOrderResultState)eventData.Result.ResultState,
                       eventData.Result.Remark,
                       eventData.WorkList.TenantId
                       );
                    // Attachments are added by result id before the result row is inserted. A
                    // failure is only logged, and the result is still saved.
                    try
                    {
                        if (!eventData.Result.Attachments.IsNullOrEmpty())
                        {
                            foreach (var item in eventData.Result.Attachments)
                            {
                                _deviceMainteabceWorkOrderResultManager.AddAttachmentAsync(thisResult.Id, item.FileToken, item.FileName, item.FileType, item.FileSize).GetAwaiter().GetResult();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }
                    try
                    {
                        //记录备件信息
                        Logger.LogInformation("备件信息：" + eventData.Result.ExtraResult);
                        // Spare parts are read only for items of data type "DeviceMainteabce",
                        // from ExtraResult as a JSON list.
                        if (eventData.WorkListItem.DataType == "DeviceMainteabce" && !eventData.Result.ExtraResult.IsNullOrEmpty())
                        {
                            foreach (var item in JsonSerializer.Deserialize<List<DeviceMainteabceWorkOrderResultSparePartDto>>(eventData.Result.ExtraResult, true))
                            {
                                thisResult.AddSparePart(item.Name, item.Count, item.Specification, item.Unit);
                            }
                        }
                    }
                    catch (Exception exception)
                    {

                        // A parse error is wrapped, logged as a warning and swallowed, so the
                        // result is still saved without spare parts.
                        var newEx = new Exception("解析清单执行结果时，获取备件信息出错！", exception);
                        Logger.LogException(newEx, LogLevel.Warning);
                    }

                    //添加到数据库
                    // Saved while the lock is held, so a result for another item of the order
                    // handled next counts this one.
                    _deviceMainteabceWorkOrderResults.InsertAsync(thisResult, autoSave: true).GetAwaiter().GetResult();
                    //查询工单下所有的结果记录
                    var listData = _deviceMainteabceWorkOrderManager.GetListDataAsync(workOrderGuidId).Result;
                    // Gets results for the order's other items; the current item is left out and
                    // counted as the +1 below, whatever state its earlier rows have.
                    var thisWorkOrderResults = resultQueryable.Where(x => x.WorkOrderId == workOrderGuidId && x.ListDataItemId != listDataItemId).ToDynamicListAsync().Result;
                    // Co-executors replace the order's teamworkers, and the order is saved at
                    // once, whether or not it completes.
                    if (!eventData.Result.CoExecutors.IsNullOrEmpty())
                    {
                        List<DeviceMainteabceWorkOrderTeamworker> teamworkers = new List<DeviceMainteabceWorkOrderTeamworker>();
                        foreach (var item in eventData.Result.CoExecutors)
                        {
                            teamworkers.Add(new DeviceMainteabceWorkOrderTeamworker(workOrderGuidId, item.UserId.Value, item.UserName));
                        }
                        workOrder.SetWorkOrderTeamworker(teamworkers);
                        _deviceMainteabceWorkOrders.UpdateAsync(workOrder).GetAwaiter().GetResult();
                    }
                    //更改工单状态
                    if ((thisWorkOrderResults.Count + 1) == listData.Items.Count())
                    {
                        // Reached when other results + 1 equals the list item count. For example,
                        // with 4 items and 3 earlier results, 3 + 1 = 4 and the order completes;
                        // with 2 earlier results it stays open.
                        workOrder.SetState(WorkOrderState.ToBeCompleted);
                        workOrder.SetRealEndTime(Clock.Now);
                        // Published before the update below; WorkOrderDoneLocalHandler handles
                        // this event and creates or restarts the audit workflow.
                        _localEventBus.PublishAsync(new WorkOrderDoneEto { WorkOrderId = workOrder.Id, TenantId = workOrder.TenantId }).GetAwaiter().GetResult();

                        _deviceMainteabceWorkOrders.UpdateAsync(workOrder).GetAwaiter().GetResult();
                    }
                }



            }
        }
    }
}
