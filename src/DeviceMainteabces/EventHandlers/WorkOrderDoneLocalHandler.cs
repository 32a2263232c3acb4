/*
 * Starts the audit workflow for a maintenance work order once it is done. It runs on the local
 * event bus for WorkOrderDoneEto. The handler loads the order and reads the workflow setting for
 * business code "DeviceMainteabceWorkOrder.Audit". If that setting is enabled, it restarts the
 * order's existing workflow instance or creates a new one from the default definition. Any
 * exception is logged and rethrown to the publisher.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.Workflow.WorkflowInstances;
using Jalrinix.Workflow.Workflows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.EventHandlers
{
    /// <summary>
    /// 工单完成本地统一处理
    /// </summary>
    public class WorkOrderDoneLocalHandler
        : ILocalEventHandler<WorkOrderDoneEto>,
          ITransientDependency

    {
        /// <summary>
        /// Source of the work order whose audit workflow is started.
        /// </summary>
        private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrders;
        private readonly IWorkflowSettingAppService _workflowSettingAppService;
        private readonly IWorkflowInstanceAppService _workflowInstanceAppService;

        /// <summary>
        /// Defaults to a no-op logger until a real one is assigned.
        /// </summary>
        public ILogger<WorkOrderDoneLocalHandler> Logger { get; set; }
        public WorkOrderDoneLocalHandler(IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrders,
            IWorkflowSettingAppService workflowSettingAppService,
            IWorkflowInstanceAppService workflowInstanceAppService)
        {
            _deviceMainteabceWorkOrders = deviceMainteabceWorkOrders;
            _workflowSettingAppService = workflowSettingAppService;
            _workflowInstanceAppService = workflowInstanceAppService;
            Logger = NullLogger<WorkOrderDoneLocalHandler>.Instance;
        }

        /// <summary>
        /// Does nothing when the setting is missing or disabled. A null setting makes the IsEnabled
        /// check false.
        /// </summary>
        public async virtual Task HandleEventAsync(WorkOrderDoneEto eventData)
        {
            try
            {
                //创建工作流程
                var workOrder = await _deviceMainteabceWorkOrders.FindAsync(eventData.WorkOrderId);
                Logger.LogInformation("准备远程获取工作流配置：");
                // The same business code is sent with the restart and create requests below, so
                // the setting and the instances refer to one business.
                var workflowSetting = await _workflowSettingAppService.GetSettingByBusinessCodeAsync("DeviceMainteabceWorkOrder.Audit");
                if (workflowSetting?.IsEnabled == true)
                {
                    Logger.LogInformation($"为日常维保创建工作流实例[DeviceMainteabceWorkOrderId:{workOrder.Id}]：");
                    // Checked before both branches, so a missing default definition stops even a
                    // restart.
                    if (workflowSetting.DefaultDefinitionId == null)
                    {
                        throw new UserFriendlyException("日常维保审批[DeviceMainteabceWorkOrder.Audit]未配置默认流程！", null, null, null, LogLevel.Warning);
                    }
                    // An order that already has an instance reuses it through a restart instead of
                    // getting a second instance.
                    if (workOrder.WorkflowInstanceId.HasValue)
                    {
                        var workflowInstance = await _workflowInstanceAppService.RestartAsync(new RestartWorkflowInstanceDto
                        {
                            WorkflowInstanceId = workOrder.WorkflowInstanceId.Value,
                            BusinessCode = "DeviceMainteabceWorkOrder.Audit",
                            BusinessDataId = workOrder.Id,
                            Title = workOrder.WorkOrderName,
                            SponsorId = workOrder.CreatorId,
                            OrganizationUnitId = workOrder.OrganizationUnitId,

                        });
                        Logger.LogInformation($"工作流程实例重启成功[WorkflowInstanceId:{workflowInstance.Id}]：");
                    }
                    else
                    {
                        // The new instance is tied to the order through BusinessDataId and started
                        // on behalf of the order's creator.
                        var workflowInstance = await _workflowInstanceAppService.CreateAsync(new CreateWorkflowInstanceDto
                        {
                            BusinessCode = "DeviceMainteabceWorkOrder.Audit",
                            BusinessDataId = workOrder.Id,
                            Title = workOrder.WorkOrderName,
                            WorkflowDefinitionId = workflowSetting.DefaultDefinitionId.Value,
                            SponsorId = workOrder.CreatorId,
                            OrganizationUnitId = workOrder.OrganizationUnitId,
                            ExtraProperties = new()
                            {
                                { "标题", workOrder.WorkOrderName}
                            }
                        });
                        // Stores the new instance id on the order, so the next completion of this
                        // order takes the restart branch.
                        workOrder.WorkflowInstanceId = workflowInstance.Id;
                        Logger.LogInformation($"工作流程实例创建成功[WorkflowInstanceId:{workflowInstance.Id}]：");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("工作流程实例创建失败：" + ex.Message + "。");
                // Rethrows after logging so the failure reaches the code that published the event.
                throw;
            }

        }

    }
}
