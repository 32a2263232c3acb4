/*
 * Every 59 seconds, and once at start-up, checks open device maintenance work orders for missing
 * checklist results and completes those whose results are all in. For each order it switches to
 * the order's tenant, fetches results not yet stored locally from the work-list service and
 * republishes them on the local event bus; once nothing is missing it marks the order Completed,
 * stamps the real end time and starts the follow-up review.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Workers;

using System;
using System.Collections.Generic;
using Volo.Abp.Data;
using Volo.Abp.Threading;
using Volo.Abp.Uow;
using Jalrinix.WorkList.Works;
using Jalrinix.WorkList.ListDefine;
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Microsoft.Extensions.DependencyInjection;
using Jalrinix.DeviceManagement.AbpFlowable;
using Jalrinix.DeviceManagement.DeviceMainteabces.EventHandlers;
using Jalrinix.DeviceManagement.Audits;
using Volo.Abp.MultiTenancy;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;

/// <summary>
/// 工单执行任务同步
/// </summary>
public class WorkOrderResultSynchronizer : AsyncPeriodicBackgroundWorkerBase
{

    /// <summary>
    /// Used to turn off tenant filtering so a scheduled pass reads every tenant's orders.
    /// </summary>
    protected IDataFilter<IMultiTenant> MultiTenantDataFilter { get; set; }
    
    protected ICurrentTenant CurrentTenant { get; }
    /// <inheritdoc />
    public WorkOrderResultSynchronizer(IDataFilter<IMultiTenant> dataFilter, ICurrentTenant currentTenant,  AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory) : base(timer, serviceScopeFactory)
    {
        MultiTenantDataFilter = dataFilter;
        CurrentTenant = currentTenant;
        // 59000 ms, just under a minute between runs.
        timer.Period = 59000;
        timer.RunOnStart = true;
    }
    [UnitOfWork]
    protected override Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext) => SyncWorkOrdersAsync(workerContext.ServiceProvider);

    /// <summary>
    /// One tick's work: pulls the missing results of the open orders and completes the settled ones.
    /// With an id (the manual trigger), only that order of the current tenant.
    /// </summary>
    public async Task SyncWorkOrdersAsync(IServiceProvider scopedServiceProvider, Guid? workOrderId = null)
    {
        // Everything sits in one try, so a failure for one order ends the pass for all remaining
        // orders until the next tick.
        try
        {
            Logger.LogInformation("检测工单执行结果数据");
            var deviceMainteabceWorkOrderRepository = scopedServiceProvider.GetRequiredService<IDeviceMainteabceWorkOrderRepository>();
            var deviceMainteabceWorkOrderResultRepository =
                scopedServiceProvider.GetRequiredService<IDeviceMainteabceWorkOrderResultRepository>();

            var deviceMainteabceWorkOrderManager = scopedServiceProvider.GetRequiredService<IDeviceMainteabceWorkOrderManager>();
            var localEventBus = scopedServiceProvider.GetRequiredService<ILocalEventBus>();
            var distributedEventBus = scopedServiceProvider.GetRequiredService<IDistributedEventBus>();
            var workListManagementAppService = scopedServiceProvider.GetRequiredService<IWorkListManagementAppService>();
            scopedServiceProvider.GetRequiredService<EntityTypeHelper>();
            var abpFlowableHelper = scopedServiceProvider.GetRequiredService<IAbpFlowableHelper>();

            List<DeviceMainteabceWorkOrder> list = new List<DeviceMainteabceWorkOrder>();
            // Outside this block the query would only see the ambient tenant's orders. Inside it,
            // every tenant's orders are read in one pass. An order asked for by id is read in the
            // ambient tenant only.
            using (workOrderId.HasValue ? null : MultiTenantDataFilter.Disable())
            {
                // 排除已完成和审核通过的工单
                list = await (await deviceMainteabceWorkOrderRepository.GetQueryableAsync()).Where(x => x.State != WorkOrderState.AuditRejected)
                    .WhereIf(workOrderId.HasValue, x => x.Id == workOrderId)
                    .Where(x => x.State != WorkOrderState.Completed)
                    .Where(x => x.State != WorkOrderState.AuditAccessed)
                    .Where(x => x.State != WorkOrderState.Waiting)
                    .Where(x => x.State != WorkOrderState.Confirmed)
                    .ToDynamicListAsync<DeviceMainteabceWorkOrder>();
            }

            // Only orders not in AuditRejected, Completed, AuditAccessed, Waiting or Confirmed
            // reach this loop, so a completed order is not processed again on later ticks.
            foreach (var workOrder in list)
            {
                Logger.LogInformation($"工单Id：{workOrder.Id}");
                Logger.LogInformation($"工单名：{workOrder.WorkOrderName}：{workOrder.TenantId}");
                // Each order's tenant is made current so its lookups and saves use that tenant
                // even when the filter above was off.
                using (CurrentTenant.Change(workOrder.TenantId))
                {
                    // 获取工单执行结果
                    var listWorkListId = workOrder.GetWorkListId();
                    // An order without a work-list id cannot be checked and is skipped for this
                    // tick; it stays open.
                    if (listWorkListId.IsNullOrWhiteSpace())
                    {
                        Logger.LogWarning("工单的WorkListId不存在！");
                        continue;
                    }

                    Logger.LogInformation($"工作清单WorkListId:[{listWorkListId}]");
                    ListDataWithDetails listDataWithDetails =
                        await deviceMainteabceWorkOrderManager.GetListDataAsync(workOrder);
                    // Starts true and is cleared by any item still lacking a stored result, so an
                    // order whose list has no items counts as done at once.
                    bool done = true; //标志全部清单项结果确认结束，没有结果要等待

                    foreach (var item in listDataWithDetails.Items)
                    {
                        Logger.LogInformation($"工单的清单项ListDataItemId:[{item.Id}]");
                        // A stored result whose AuditState is AuditAccessed is not counted here,
                        // so that item is treated as missing and fetched again.
                        var workOrderResult = await deviceMainteabceWorkOrderResultRepository.FindAsync(x => x.WorkOrderId == workOrder.Id
                                                                                                             && x.ListDataItemId == item.Id
                                                                                                             && x.AuditState != AuditState.AuditAccessed);
                        if (workOrderResult is null)
                        {
                            done = false; //等待
                            Logger.LogInformation($"开始获取清单执行结果:[workListId：{listWorkListId}，listDataItemId：{item.Id}]");
                            var result =
                                await workListManagementAppService.GetWorkListResultAsync(listWorkListId, item.Id.ToString());
                            if (result is not null)
                            {
                                Logger.LogInformation("本地发布结果！");
                                // The result is handed to local event handlers rather than stored
                                // here; this tick still counts the item as missing, so the order
                                // can complete no earlier than a later tick.
                                await localEventBus.PublishAsync(result);
                            }
                        }
                    }

                    // Example: three items that all have stored results leave done true and the
                    // order completes; if one is missing, the order stays open and that result is
                    // fetched.
                    if (done && workOrder.State != WorkOrderState.Completed)
                    {
                        // 设置工单完成
                        workOrder.SetState(WorkOrderState.Completed);
                        //. 设置工单实际完成时间
                        var workList = await workListManagementAppService.GetAsync(Guid.Parse(listWorkListId));
                        // The real end time is taken from the work list, not the current clock.
                        workOrder.SetRealEndTime(workList.RealEndTime.Value);
                        // Daily orders start their review through WorkOrderDoneEto events,
                        // published both locally and over the distributed bus; Plan orders start a
                        // flow instance instead; any other type only gets the completion state and
                        // end time.
                        if (workOrder.Mainteabce.Type == DeviceMainteabceType.Daily)
                        {
                            Logger.LogInformation("发起日常维保工单审核流程：" + workOrder.Id.ToString());
                            await localEventBus.PublishAsync(new WorkOrderDoneEto
                            {
                                WorkOrderId = workOrder.Id,
                                TenantId= workOrder.TenantId
                            });
                            await distributedEventBus.PublishAsync(new WorkOrderDoneEto
                            {
                                WorkOrderId = workOrder.Id,
                                TenantId= workOrder.TenantId
                            });
                        }
                        else if (workOrder.Mainteabce.Type == DeviceMainteabceType.Plan)
                        {
                            Logger.LogInformation("发起计划性维保工单审核流程：" + workOrder.Id.ToString());
                            //发起流程
                            var processInstanceDto = await abpFlowableHelper.StartDeviceMaintenanceWorkOrderFlowInstanceAsync(workOrder);
                            // The flow's definition id and instance id are kept on the order,
                            // which is saved below with the new state.
                            workOrder.SetWorkflowTemplate(processInstanceDto.ProcessDefinitionId, processInstanceDto.Id);
                        }

                        // Only completed orders are saved; open ones are not written back.
                        await deviceMainteabceWorkOrderRepository.UpdateAsync(workOrder, true);
                    }
                }

            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex.Message);
            Logger.LogException(ex);
        }
    }
}
