namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>Asks for a work order's results to be checked.</summary>
    public class CheckWorkOrderDoneBackgroundJobArgs
    {
        public Guid? TenantId { get; set; }
        public Guid WorkOrderId { get; set; }
    }
}

namespace Jalrinix.DeviceManagement.Jobs
{
    /// <summary>A work order (preferred) or a package to write into the task calendar.</summary>
    public class DeviceMainteabceTaskInstanceCreateJobArgs
    {
        public Guid? TenantId { get; set; }
        public Guid? WorkOrderId { get; set; }
        public Guid? PackageId { get; set; }
    }
}
