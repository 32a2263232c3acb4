/*
 * Read shapes for a maintenance record, its device details and bound articles. The record extends
 * ExtensibleEntityDto, so it also carries ABP extra properties, and holds its audit outcome with
 * auditor, trigger and time-strategy links, an optional group and workflow instance, a SOP list
 * with details, and the detail and article lists.
 */
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Dtos
{
    public class DeviceMainteabceDto : ExtensibleEntityDto<Guid>
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Cycle { get; set; }
        public DeviceMainteabceType Type { get; set; }
        /// <summary>
        /// AuditState is non-nullable here, while the work-order DTO carries a nullable AuditState.
        /// </summary>
        public AuditState AuditState { get; set; }
        public Guid? AuditorId { get; set; }
        public string AuditorName { get; set; }
        public string AuditRemark { get; set; }
        public Guid? TimeStrategyId { get; set; }
        public string TriggerId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DateTime? BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public Guid? SystemTypeId { get; set; }
        public string SystemTypeName { get; set; }
        public Guid? DeviceInstanceModelId { get; set; }
        public string DeviceInstanceModelName { get; set; }
        public Guid? DeviceReviewId { get; set; }
        public Guid? DeviceMainteabceGroupId { get; set; }
        public string DeviceMainteabceGroupName { get; set; }
        public Guid? WorkflowInstanceId { get; set; }
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// Sops is a ListDataWithDetailsDto, whereas the create input takes SopListId and
        /// SopListItemId pairs, so the two shapes cannot be swapped for each other.
        /// </summary>
        public ListDataWithDetailsDto Sops { get; set; }
        public List<DeviceMainteabceDetailDto> Details { get; set; }
        public List<DeviceMainteabceArticleDto> Articles { get; set; }
    }

    /// <summary>
    /// Same fields as the create detail, plus the owning record id and Sort, the only field
    /// UpdateDeviceMainteabceDetailDto carries.
    /// </summary>
    public class DeviceMainteabceDetailDto : EntityDto<Guid>
    {
        public Guid DeviceMainteabceId { get; set; }
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceCode { get; set; }
        public string DevicePosition { get; set; }
        public string DeviceOrganizationUnit { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
        public string Group { get; set; }
        public int Sort { get; set; }
    }

    /// <summary>
    /// Serves both as a read item and as the element of CreateDeviceMainteabceArticleDto, so bind
    /// input also carries ArticleTitle.
    /// </summary>
    public class DeviceMainteabceArticleDto
    {
        public Guid ArticleId { get; set; }
        public string ArticleTitle { get; set; }
    }
}
