/*
 * Plain settable data carrying a work order's id, tenant, maintenance id, code, name and state,
 * with no behaviour.
 */
namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public class DeviceMainteabceWorkOrderEto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public Guid DeviceMainteabceId { get; set; }
        public string Code { get; set; }
        public string WorkOrderName { get; set; }
        public WorkOrderState State { get; set; }
    }
}
