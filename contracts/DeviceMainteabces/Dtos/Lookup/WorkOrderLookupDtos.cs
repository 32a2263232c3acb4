namespace Jalrinix.DeviceManagement.DeviceMainteabces.Dtos.Lookup
{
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
