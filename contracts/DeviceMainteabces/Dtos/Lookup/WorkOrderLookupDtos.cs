/*
 * Lookup shapes for work orders: a minimal id, name and description option for selection lists, a
 * preview request with optional filters, a statistics request with a required time range, a
 * wrapper around one work order, and the five counters that statistics return.
 */
namespace Jalrinix.DeviceManagement.DeviceMainteabces.Dtos.Lookup
{
    public class DeviceMainteabceSelectOptionDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class PreviewRequestDto
    {
        public Guid? DeviceMainteabceId { get; set; }
        public string Filter { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public Guid? SystemTypeId { get; set; }
    }

    public class GetWorkOrderStatisticsRequestDto
    {
        public Guid? OrganizationUnitId { get; set; }
        public string Filter { get; set; }
        public DeviceMainteabceType? WorkOrderType { get; set; }
        public bool OnlyMyself { get; set; }
        public Guid? SystemTypeId { get; set; }
        public Guid? DeviceInstanceModelId { get; set; }
        /// <summary>
        /// Begin and End are non-nullable, so they stay DateTime.MinValue when omitted; OnlyMyself
        /// is a plain bool and defaults to false.
        /// </summary>
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
    }

    public class DeviceMainteabceWorkOrderWithListDataDto
    {
        public DeviceMainteabceWorkOrderDto WorkOrder { get; set; }
    }

    public class WorkOrderStatisticsDataDto
    {
        public int Total { get; set; }
        public int Completed { get; set; }
        public int Uncompleted { get; set; }
        public int Deferred { get; set; }
        public int Mine { get; set; }
    }
}
