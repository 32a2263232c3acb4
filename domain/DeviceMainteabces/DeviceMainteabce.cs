/*
 * Holds a device maintenance record as a multi-tenant, fully audited aggregate root that owns
 * three child lists: SOP checklist items, device rows and linked articles. Children are created
 * through the root's methods, which stamp each SOP item and article with the root's Id and skip
 * one whose linked id is already present, while device rows are added as given with no duplicate
 * check. Name, audit fields, times, group and organization unit change only through setters,
 * whereas Code, Description and DeviceReviewId can be assigned directly. The workflow instance id
 * lives in the extra-property bag rather than a declared property.
 */
using Jalrinix.DeviceManagement.Audits;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>设备维护单</summary>
    public class DeviceMainteabce : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        /// <summary>
        /// Publicly settable, unlike most fields, and may be null: the manager creates records from
        /// device reviews with no code.
        /// </summary>
        public virtual string Code { get; set; }
        public virtual string Name { get; protected set; }
        public virtual string Description { get; set; }
        /// <summary>
        /// Passed straight through from the constructor with no range check; records built from
        /// device reviews use 0.
        /// </summary>
        public virtual int Cycle { get; protected set; }
        public virtual DeviceMainteabceType Type { get; protected set; }
        public virtual AuditState AuditState { get; protected set; }
        public virtual Guid? AuditorId { get; protected set; }
        public virtual string AuditorName { get; protected set; }
        public virtual string AuditRemark { get; protected set; }
        public virtual Guid? TimeStrategyId { get; protected set; }
        public virtual string TriggerId { get; protected set; }

        /// <summary>The department that owns the record; null when it has none.</summary>
        public virtual Guid? OrganizationUnitId { get; protected set; }

        public virtual DateTime? BeginTime { get; protected set; }
        public virtual DateTime? EndTime { get; protected set; }
        public virtual Guid? SystemTypeId { get; protected set; }
        public virtual string SystemTypeName { get; protected set; }
        public virtual Guid? DeviceInstanceModelId { get; protected set; }
        public virtual string DeviceInstanceModelName { get; protected set; }
        /// <summary>
        /// Set directly by DeviceMainteabceManager when it creates a record from a device review,
        /// pairing with the review's own DeviceMainteabceId.
        /// </summary>
        public virtual Guid? DeviceReviewId { get; set; }
        public virtual Guid? DeviceMainteabceGroupId { get; protected set; }
        public virtual string DeviceMainteabceGroupName { get; protected set; }
        /// <summary>
        /// Initialised to empty lists so the Add methods and their Any checks work on a new record;
        /// GetListDataAsync takes the first SOP entry's list id as the record's list.
        /// </summary>
        public virtual List<DeviceMainteabceSop> Sops { get; protected set; } = new();
        public virtual List<DeviceMainteabceDetail> Details { get; protected set; } = new();
        public virtual List<DeviceMainteabceArticle> Articles { get; protected set; } = new();

        protected DeviceMainteabce()
        {
        }

        /// <summary>
        /// AuditState, the auditor fields, group, time strategy and trigger are left at their
        /// defaults, and the child lists start empty.
        /// </summary>
        public DeviceMainteabce(Guid id, string code, string name, int cycle, Guid? organizationUnitId,
            DeviceMainteabceType type, DateTime? beginTime, DateTime? endTime, string description,
            Guid? systemTypeId, string systemTypeName, Guid? deviceInstanceModelId, string deviceInstanceModelName,
            Guid? tenantId) : base(id)
        {
            Code = code;
            Name = name;
            Cycle = cycle;
            OrganizationUnitId = organizationUnitId;
            Type = type;
            BeginTime = beginTime;
            EndTime = endTime;
            Description = description;
            SystemTypeId = systemTypeId;
            SystemTypeName = systemTypeName;
            DeviceInstanceModelId = deviceInstanceModelId;
            DeviceInstanceModelName = deviceInstanceModelName;
            TenantId = tenantId;
        }

        /// <summary>The approval workflow instance, kept in the extra property "WorkflowInstanceId".</summary>
        public virtual Guid? GetWorkFlowInstanceId() => this.GetProperty<Guid?>("WorkflowInstanceId");

        /// <summary>
        /// Deduplicates on SopListItemId alone, so an item already present under one list is not
        /// added again under another; e.g. adding (L1, I1) then (L2, I1) leaves one entry with list
        /// L1.
        /// </summary>
        public virtual void AddSop(Guid sopListId, Guid sopListItemId)
        {
            if (!Sops.Any(x => x.SopListItemId == sopListItemId))
            {
                // Uses the root's Id, so the record must already be constructed with its id before
                // SOP items are added.
                Sops.Add(new DeviceMainteabceSop(Id, sopListId, sopListItemId));
            }
        }

        /// <summary>
        /// Appends without checking for a repeated device or a matching DeviceMainteabceId; the
        /// caller builds the detail with the record's id.
        /// </summary>
        public virtual void AddDetail(DeviceMainteabceDetail detail) => Details.Add(detail);

        public virtual void SetName(string name) => Name = name;

        public virtual void SetOrganizationUnitId(Guid? organizationUnitId)
        {
            OrganizationUnitId = organizationUnitId;
        }

        /// <summary>
        /// Changes only the state; the auditor fields and remark keep whatever the last
        /// four-argument call stored.
        /// </summary>
        public virtual void SetAuditState(AuditState auditState) => AuditState = auditState;

        /// <summary>
        /// Records who audited and the outcome together; every field is overwritten, so a null
        /// remark clears an earlier one.
        /// </summary>
        public virtual void SetAuditState(Guid auditorId, string auditorName, AuditState auditState, string remark)
        {
            AuditorId = auditorId;
            AuditorName = auditorName;
            AuditState = auditState;
            AuditRemark = remark;
        }

        /// <summary>
        /// Replaces both bounds together; either may be null, as on records built from device
        /// reviews.
        /// </summary>
        public virtual void SetTimes(DateTime? beginTime, DateTime? endTime)
        {
            BeginTime = beginTime;
            EndTime = endTime;
        }

        public virtual void SetDeviceMainteabceGroup(Guid? groupId, string groupName)
        {
            DeviceMainteabceGroupId = groupId;
            DeviceMainteabceGroupName = groupName;
        }

        public virtual void AddArticle(Guid articleId, string articleTitle)
        {
            // Like AddSop, skips an article already linked, so repeated calls with the same id
            // keep the first title.
            if (!Articles.Any(x => x.ArticleId == articleId))
            {
                Articles.Add(new DeviceMainteabceArticle(Id, articleId, articleTitle));
            }
        }

        /// <summary>
        /// Removes every entry with that article id and does nothing when none matches.
        /// </summary>
        public virtual void RemoveArticle(Guid articleId) => Articles.RemoveAll(x => x.ArticleId == articleId);
    }

    /// <summary>A checklist (SOP) item the plan executes.</summary>
    public class DeviceMainteabceSop : Entity
    {
        public virtual Guid DeviceMainteabceId { get; protected set; }
        public virtual Guid SopListId { get; protected set; }
        public virtual Guid SopListItemId { get; protected set; }

        protected DeviceMainteabceSop()
        {
        }

        public DeviceMainteabceSop(Guid deviceMainteabceId, Guid sopListId, Guid sopListItemId)
        {
            DeviceMainteabceId = deviceMainteabceId;
            SopListId = sopListId;
            SopListItemId = sopListItemId;
        }

        /// <summary>
        /// The composite key is the record id plus the SOP item id, the same item id AddSop checks
        /// for duplicates.
        /// </summary>
        public override object[] GetKeys() => new object[] { DeviceMainteabceId, SopListItemId };
    }

    public class DeviceMainteabceArticle : Entity
    {
        public virtual Guid DeviceMainteabceId { get; protected set; }
        public virtual Guid ArticleId { get; protected set; }
        public virtual string ArticleTitle { get; protected set; }

        protected DeviceMainteabceArticle()
        {
        }

        public DeviceMainteabceArticle(Guid deviceMainteabceId, Guid articleId, string articleTitle)
        {
            DeviceMainteabceId = deviceMainteabceId;
            ArticleId = articleId;
            ArticleTitle = articleTitle;
        }

        /// <summary>
        /// Keyed by record id and article id, the same pair AddArticle checks before adding.
        /// </summary>
        public override object[] GetKeys() => new object[] { DeviceMainteabceId, ArticleId };
    }

    /// <summary>A device row of a plan.</summary>
    public class DeviceMainteabceDetail : Entity<Guid>, IMultiTenant
    {
        /// <summary>
        /// The type's full name, computed once and shared by every instance.
        /// </summary>
        public static readonly string FullTypeName = typeof(DeviceMainteabceDetail).FullName;

        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid DeviceMainteabceId { get; protected set; }
        public virtual Guid DeviceId { get; protected set; }
        public virtual string DeviceName { get; protected set; }
        public virtual string DeviceCode { get; protected set; }
        public virtual string DevicePosition { get; protected set; }
        public virtual string DeviceOrganizationUnit { get; protected set; }
        /// <summary>
        /// Unlike the record's nullable BeginTime and EndTime, a device row always carries both
        /// times.
        /// </summary>
        public virtual DateTime Begin { get; protected set; }
        public virtual DateTime End { get; protected set; }
        public virtual string Group { get; protected set; }
        /// <summary>
        /// Ordering position among the record's device rows; SetSort changes it without touching
        /// the other fields.
        /// </summary>
        public virtual int Sort { get; protected set; }

        protected DeviceMainteabceDetail()
        {
        }

        public DeviceMainteabceDetail(Guid id, Guid deviceId, Guid deviceMainteabceId, string deviceName, string deviceCode,
            string devicePosition, string deviceOrganizationUnit, DateTime begin, DateTime end, string group, int sort,
            Guid? tenantId) : base(id)
        {
            // The record id and tenant are fixed here, since Update leaves them out; everything
            // else goes through Update.
            DeviceMainteabceId = deviceMainteabceId;
            TenantId = tenantId;
            Update(deviceId, deviceName, deviceCode, devicePosition, deviceOrganizationUnit, begin, end, group, sort);
        }

        /// <summary>
        /// Overwrites all device fields and the times, group and sort in one call.
        /// </summary>
        public virtual void Update(Guid deviceId, string deviceName, string deviceCode, string devicePosition,
            string deviceOrganizationUnit, DateTime begin, DateTime end, string group, int sort)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
            DeviceCode = deviceCode;
            DevicePosition = devicePosition;
            DeviceOrganizationUnit = deviceOrganizationUnit;
            Begin = begin;
            End = end;
            Group = group;
            Sort = sort;
        }

        public virtual void SetSort(int sort) => Sort = sort;

        /// <summary>The device fields under the keys the work lists read ("DeviceCode", "DeviceName", …).</summary>
        public virtual Dictionary<string, object> GetDeviceInfo() => new()
        {
            { nameof(DeviceId), DeviceId },
            { nameof(DeviceCode), DeviceCode },
            { nameof(DeviceName), DeviceName },
            { nameof(DevicePosition), DevicePosition },
            { nameof(DeviceOrganizationUnit), DeviceOrganizationUnit }
        };
    }
}
