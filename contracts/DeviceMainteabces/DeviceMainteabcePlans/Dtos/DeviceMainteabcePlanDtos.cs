/*
 * Maintenance plans and their device lines. A plan holds a time window, a whole-or-partial
 * maintenance choice, a state and a publish flag; each line ties one plan, through
 * DeviceMainteabcePlanId, to a device, its organization unit, storage place and work center. Two
 * read shapes extend the line: one nests the plan and the device-with-asset record, the other
 * repeats plan fields flat beside display names. Create, update and line-update inputs each carry
 * a different subset of fields, and three query inputs page plans, one plan's lines, and lines
 * across plans.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceReviews.Dtos;
using Jalrinix.EquipmentManagement.Devices.Dtos;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans.Dtos
{
    public class DeviceMainteabcePlanDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsIntegralMaintenance { get; set; }
        public string PartlyMaintenanceRemark { get; set; }
        public DeviceMainteabcePlanState State { get; set; }
        public bool IsPublish { get; set; }
        public DateTime CreationTime { get; set; }
    }

    public class DeviceMainteabcePlanDeviceDto : EntityDto<Guid>
    {
        public Guid DeviceMainteabcePlanId { get; set; }
        /// <summary>
        /// DeviceId is nullable, so a line can exist without a linked device record; DeviceName and
        /// DeviceCode are kept as text on the line itself.
        /// </summary>
        public Guid? DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceCode { get; set; }
        public Guid? ManageOrganizationUnitId { get; set; }
        /// <summary>
        /// PlaceOfStorage and WorkCenter hold values whose display names travel separately, in
        /// PlaceOfStorageName and WorkCenterName of the flat read shape.
        /// </summary>
        public string PlaceOfStorage { get; set; }
        public string WorkCenter { get; set; }
        public bool IsMainteabce { get; set; }
        public Guid? TopDeviceId { get; set; }
        public string Remark { get; set; }
        public Guid? DeviceReviewId { get; set; }
        public DeviceMainteabcePlanDeviceState State { get; set; }
        public DeviceReviewDto DeviceReview { get; set; }
    }

    /// <summary>
    /// Nests the whole plan and the DeviceWithAssetDto, so a caller gets a line with its plan and
    /// asset data in one object.
    /// </summary>
    public class DeviceMainteabcePlanDeviceWithDetailDto : DeviceMainteabcePlanDeviceDto
    {
        public DeviceMainteabcePlanDto DeviceMainteabcePlan { get; set; }
        public DeviceWithAssetDto DeviceWithAsset { get; set; }
    }

    /// <summary>A plan line with its plan's fields and display names, flat.</summary>
    public class FrontendFriendlyDeviceMainteabcePlanDeviceDto : DeviceMainteabcePlanDeviceDto
    {
        public Guid? AssetId { get; set; }
        public string ManageOrganizationUnitName { get; set; }
        public string PlaceOfStorageName { get; set; }
        public string WorkCenterName { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsIntegralMaintenance { get; set; }
        public string DeviceMainteabcePlanName { get; set; }
    }

    /// <summary>
    /// IsCheckDeviceExists and IsCheckDeviceTreeExists appear only on this input;
    /// DeviceMainteabcePlanDto has neither, so they shape the create call without being returned.
    /// </summary>
    public class DeviceMainteabcePlanCreateDto
    {
        public string Name { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsIntegralMaintenance { get; set; }
        public string PartlyMaintenanceRemark { get; set; }

        /// <summary>Refuse assets without a device.</summary>
        public bool IsCheckDeviceExists { get; set; }

        /// <summary>With integral maintenance: refuse devices without a structure tree.</summary>
        public bool IsCheckDeviceTreeExists { get; set; }

        /// <summary>Auditing submits the plan for approval.</summary>
        public DeviceMainteabcePlanState State { get; set; }
    }

    /// <summary>
    /// Update carries name, time window and state only; IsIntegralMaintenance and
    /// PartlyMaintenanceRemark have no place in it.
    /// </summary>
    public class DeviceMainteabcePlanUpdateDto
    {
        public string Name { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public DeviceMainteabcePlanState State { get; set; }
    }

    /// <summary>
    /// Has no Id, and UpdatePlanDeviceAsync takes no separate id, so the plan and device ids held
    /// here are the only keys that call receives.
    /// </summary>
    public class DeviceMainteabcePlanDeviceUpdateDto
    {
        public Guid DeviceMainteabcePlanId { get; set; }
        public Guid? DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceCode { get; set; }
        public Guid? ManageOrganizationUnitId { get; set; }
        public string PlaceOfStorage { get; set; }
        public string WorkCenter { get; set; }
        public bool IsMainteabce { get; set; }
        public string Remark { get; set; }
    }

    public class GetListInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public DateTime? BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public bool? IsPublish { get; set; }
        public DeviceMainteabcePlanState? State { get; set; }
    }

    /// <summary>
    /// Based on PagedResultRequestDto, so it pages but carries no Sorting; DeviceMainteabcePlanId
    /// is a non-nullable Guid and stays Guid.Empty if omitted.
    /// </summary>
    public class GetPlanDeviceListInput : PagedResultRequestDto
    {
        public Guid DeviceMainteabcePlanId { get; set; }
        public string Filter { get; set; }
        public Guid? ManageOrganizationUnitId { get; set; }
        public string PlaceOfStorage { get; set; }
        public string WorkCenter { get; set; }
        public bool? IsMainteabce { get; set; }
    }

    /// <summary>
    /// Carries plan-level fields (PlanFilter, time window) and line-level fields (PlanDeviceFilter,
    /// unit, storage, work center, line state); the service takes it for both the nested and the
    /// flat cross-plan line lists.
    /// </summary>
    public class GetPlanDeviceWithDetailListInput : PagedAndSortedResultRequestDto
    {
        public string PlanFilter { get; set; }
        public DateTime? BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string PlanDeviceFilter { get; set; }
        public Guid? ManageOrganizationUnitId { get; set; }
        public string PlaceOfStorage { get; set; }
        public string WorkCenter { get; set; }
        public DeviceMainteabcePlanDeviceState? State { get; set; }
    }

    /// <summary>
    /// A plain wrapper, not an EntityDto: it bundles a plan line, a maintenance record and a work
    /// order as three separate DTOs, each with its own Id.
    /// </summary>
    public class DeviceMainteabcePlanDeviceWithWorkOrderDetailDto
    {
        public DeviceMainteabcePlanDeviceDto DeviceMainteabcePlanDevice { get; set; }
        public DeviceMainteabceDto DeviceMainteabce { get; set; }
        public DeviceMainteabceWorkOrderDto DeviceMainteabceWorkOrder { get; set; }
    }
}
