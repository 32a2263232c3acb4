using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans;
using Jalrinix.DeviceManagement.DeviceMainteabces.Groups;
using Jalrinix.Workflow.Workflows;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.PlanFlowable
{
    /// <summary>
    /// Submits plans and groups for approval. When the workflow of the business key is enabled, a process is started
    /// (the plan waits in Auditing, the group in WaitUpload); otherwise the item passes at once (AuditPass / Audited).
    /// The caller saves the state set here.
    /// </summary>
    public interface IPlanFlowableHelper
    {
        Task TryAuditPlanAsync(DeviceMainteabcePlan plan);

        Task TryAuditGroupAsync(DeviceMainteabceGroup group);
    }

    public class PlanFlowableHelper : IPlanFlowableHelper, ITransientDependency
    {
        public const string PlanProcessKey = "PlanMaintenanceManagement.MaintenancePlan.Result";
        public const string GroupProcessKey = "PlanMaintenanceManagement.PlanMaintenanceGroup.Result";

        private readonly IProcessInstanceAppService _processInstanceAppService;
        private readonly IWorkflowSettingAppService _workflowSettingAppService;

        public PlanFlowableHelper(IProcessInstanceAppService processInstanceAppService, IWorkflowSettingAppService workflowSettingAppService)
        {
            _processInstanceAppService = processInstanceAppService;
            _workflowSettingAppService = workflowSettingAppService;
        }

        public async Task TryAuditPlanAsync(DeviceMainteabcePlan plan)
            => plan.SetState(await TryStartAsync(PlanProcessKey, plan.Id) ? DeviceMainteabcePlanState.Auditing : DeviceMainteabcePlanState.AuditPass);

        public async Task TryAuditGroupAsync(DeviceMainteabceGroup group)
            => group.SetAuditState(await TryStartAsync(GroupProcessKey, group.Id) ? DeviceMainteabceGroupState.WaitUpload : DeviceMainteabceGroupState.Audited);

        private async Task<bool> TryStartAsync(string key, Guid businessId)
        {
            if ((await _workflowSettingAppService.GetSettingByBusinessCodeAsync(key))?.IsEnabled != true)
            {
                return false;
            }
            await _processInstanceAppService.StartAsync(new StartProcessInstanceDto { BusinessType = key, BusinessId = businessId });
            return true;
        }
    }
}
