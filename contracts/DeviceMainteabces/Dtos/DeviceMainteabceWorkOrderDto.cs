/*
 * Read shapes for a maintenance work order and its results. An order belongs to one maintenance
 * record by id, can nest that record, may belong to a package, and holds planned and actual times,
 * state, audit and action states, executor, grab flag and workflow instance, plus lists of
 * devices, articles, teamworkers and audit records. A result ties one work order to one list item
 * and carries completion time, result state, its own audit fields, spare parts and attachments.
 */
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabceWorkOrders;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Dtos
{
    public class DeviceMainteabceWorkOrderDto : ExtensibleEntityDto<Guid>
    {
        public Guid DeviceMainteabceId { get; set; }
        public DeviceMainteabceDto Mainteabce { get; set; }
        /// <summary>
        /// PackageId is nullable; GetWorkOrdersByPackageAsync and the Excel export both take a
        /// package id.
        /// </summary>
        public Guid? PackageId { get; set; }
        public string Code { get; set; }
        public string WorkOrderName { get; set; }
        /// <summary>
        /// BeginTime and EndTime are required planned times, while RealBeginTime and RealEndTime
        /// are nullable and stay null until set.
        /// </summary>
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime? RealBeginTime { get; set; }
        public DateTime? RealEndTime { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public Guid? SystemTypeId { get; set; }
        public string SystemTypeName { get; set; }
        public Guid? DeviceInstanceModelId { get; set; }
        public string DeviceInstanceModelName { get; set; }
        public WorkOrderState State { get; set; }
        public AuditState? AuditState { get; set; }
        public WorkOrderActionState ActionState { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Executor is a nullable user id with ExecutorName beside it; each teamworker instead
        /// carries a non-nullable executor id and a name.
        /// </summary>
        public Guid? Executor { get; set; }
        public string ExecutorName { get; set; }
        public bool IsGrab { get; set; }
        public Guid? WorkflowInstanceId { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
        public List<DeviceMainteabceWorkOrderDeviceDto> Devices { get; set; }
        public List<DeviceMainteabceWorkOrderArticleDto> Articles { get; set; }
        public List<DeviceMainteabceWorkOrderTeamworkerDto> DeviceMainteabceWorkOrderTeamworkers { get; set; }
        public List<DeviceMainteabceWorkOrderAuditRecordDto> AuditRecords { get; set; }
    }

    public class DeviceMainteabceWorkOrderDeviceDto
    {
        public Guid DeviceId { get; set; }
        public string DeviceCode { get; set; }
        public string DeviceName { get; set; }
    }

    public class DeviceMainteabceWorkOrderArticleDto
    {
        public Guid ArticleId { get; set; }
        public string ArticleTitle { get; set; }
    }

    public class DeviceMainteabceWorkOrderTeamworkerDto
    {
        public Guid Executor { get; set; }
        public string ExecutorName { get; set; }
    }

    /// <summary>
    /// Each record keeps only who audited, by CreatorId, and the AuditState result, with no remark
    /// field.
    /// </summary>
    public class DeviceMainteabceWorkOrderAuditRecordDto : EntityDto<Guid>
    {
        public Guid CreatorId { get; set; }
        public AuditState Result { get; set; }
    }

    public class DeviceMainteabceWorkOrderResultDto : EntityDto<Guid>
    {
        public Guid WorkOrderId { get; set; }
        /// <summary>
        /// ListDataItemId ties the result to one list item, and ListDataItem can carry that item in
        /// full.
        /// </summary>
        public Guid ListDataItemId { get; set; }
        public ListDataItemDto ListDataItem { get; set; }
        public DateTime? CompletedTime { get; set; }
        public WorkOrderResultState ResultState { get; set; }
        public string Remark { get; set; }
        public AuditState AuditState { get; set; }
        public Guid? AuditorId { get; set; }
        public string AuditRemark { get; set; }
        public DateTime CreationTime { get; set; }
        public List<DeviceMainteabceWorkOrderResultSparePartDto> SpareParts { get; set; }
        public List<AttachmentDto> Attachments { get; set; }
    }

    public class DeviceMainteabceWorkOrderResultSparePartDto
    {
        public string Name { get; set; }
        /// <summary>
        /// Count is decimal, as in DeviceAccessoryDto, so fractional amounts fit.
        /// </summary>
        public decimal Count { get; set; }
        public string Specification { get; set; }
        public string Unit { get; set; }
    }
}
