/*
 * Work-order inputs and detail output. Creation names a maintenance record and a device with start
 * and end times; updates change the planned window and remark, or set a WorkOrderState with a
 * remark. The list query pages and sorts with filters on state, type, organization units, user,
 * time, system type, device model and device. The detail output gathers the order, its list data
 * and items, results and accessories.
 */
using Jalrinix.DeviceManagement.DeviceAccessories;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Dtos
{
    public class CreateDeviceMainteabceWorkOrderDto
    {
        public Guid DeviceMainteabceId { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Named StartTime here, while the order itself exposes BeginTime.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class UpdateDeviceMainteabceWorkOrderDto
    {
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Remark { get; set; }
    }

    public class UpdateDeviceMainteabceStateDto
    {
        public WorkOrderState WorkOrderState { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>QuickState 0–8 picks a preset of states; else States is a CSV of state numbers.</summary>
    public class GetDeviceMainteabceWorkOrderInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public int? QuickState { get; set; }
        public string States { get; set; }
        public DeviceMainteabceType? WorkOrderType { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        /// <summary>
        /// OrganizationUnitIds starts empty, so an omitted list arrives as an empty collection; the
        /// single OrganizationUnitId and IncludeChildOrgs sit beside it.
        /// </summary>
        public List<Guid> OrganizationUnitIds { get; set; } = new();
        public bool? IncludeChildOrgs { get; set; }
        public bool? OnlyMyself { get; set; }
        public DateTime? Begin { get; set; }
        public DateTime? End { get; set; }
        public Guid? SystemTypeId { get; set; }
        public Guid? DeviceInstanceModelId { get; set; }
        public Guid? DeviceId { get; set; }
    }

    public class WorkOrderWithDetailsDto
    {
        public DeviceMainteabceWorkOrderDto WorkOrder { get; set; }
        public ListDataDto ListDatas { get; set; }
        public List<ListDataItemDto> ListDataItems { get; set; }
        public List<DeviceMainteabceWorkOrderResultDto> Results { get; set; }
        public List<DeviceAccessoryDto> Accessories { get; set; }
    }

    public class SendWorkOrderDto
    {
        public Guid Executor { get; set; }
        public string ExecutorName { get; set; }
        public List<DeviceMainteabceWorkOrderTeamworkerDto> DeviceMainteabceWorkOrderTeamworkers { get; set; } = new();
    }
}
