using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public interface IDeviceMainteabceDispatcher
    {
        /// <summary>Creates the work order of an approved plan for the moment it is triggered; the order waits to be sent.</summary>
        Task<DeviceMainteabceWorkOrder> DispatchAsync(DeviceMainteabce mainteabce, DateTime now);
    }

    public class DeviceMainteabceDispatcher : IDeviceMainteabceDispatcher, ITransientDependency
    {
        private readonly IDeviceMainteabceWorkOrderManager _workOrderManager;

        public DeviceMainteabceDispatcher(IDeviceMainteabceWorkOrderManager workOrderManager)
        {
            _workOrderManager = workOrderManager;
        }

        public Task<DeviceMainteabceWorkOrder> DispatchAsync(DeviceMainteabce mainteabce, DateTime now)
            => _workOrderManager.CreateWorkOrderByDeviceReviewAsync(mainteabce, WorkOrderState.WaitSend, now);
    }
}
