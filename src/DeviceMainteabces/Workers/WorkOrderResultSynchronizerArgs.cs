/*
 * Carries the one work order handed to the result synchronizer.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Workers
{
    public class WorkOrderResultSynchronizerArgs
    {
        public DeviceMainteabceWorkOrder WorkOrder { get; set; }
    }
}
