/*
 * Starts a workflow process for a maintenance work order through the process instance service,
 * which ABP resolves as a transient dependency. The helper sends a fixed business type with the
 * work order's id and reduces the returned process to a FlowInstance. That record holds the
 * instance id as a string and the process definition id.
 */
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.AbpFlowable
{
    /// <summary>
    /// A small value record, so two instances with the same ids compare equal.
    /// </summary>
    public record FlowInstance(string Id, string ProcessDefinitionId);

    public interface IAbpFlowableHelper
    {
        /// <summary>Starts the approval process of a finished plan work order, the one its auditors see as pending.</summary>
        Task<FlowInstance> StartDeviceMaintenanceWorkOrderFlowInstanceAsync(DeviceMainteabceWorkOrder workOrder);
    }

    public class AbpFlowableHelper : IAbpFlowableHelper, ITransientDependency
    {
        private readonly IProcessInstanceAppService _processInstanceAppService;

        public AbpFlowableHelper(IProcessInstanceAppService processInstanceAppService)
        {
            _processInstanceAppService = processInstanceAppService;
        }

        public async Task<FlowInstance> StartDeviceMaintenanceWorkOrderFlowInstanceAsync(DeviceMainteabceWorkOrder workOrder)
        {
            // The business type string is fixed, so every call starts the same kind of process,
            // keyed by workOrder.Id; a null work order throws before any call is made.
            var process = await _processInstanceAppService.StartAsync(new StartProcessInstanceDto
            {
                BusinessType = "PlanMaintenanceManagement.PlanMaintenanceWorkOrder.Result",
                BusinessId = workOrder.Id
            });
            // The instance id is turned into a string, so callers store and compare it as text.
            return new FlowInstance(process.Id.ToString(), process.ProcessDefinitionId);
        }
    }
}
