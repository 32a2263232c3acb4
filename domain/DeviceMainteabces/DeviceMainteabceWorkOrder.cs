/*
 * Models a maintenance work order raised for a maintenance record, as a multi-tenant, fully
 * audited aggregate that owns its devices, articles, teamworkers and audit records. The
 * constructor takes the scheduling, organization and system-type data. The order then moves
 * through WorkOrderState, AuditState and ActionState, each set independently by its own setter.
 * Executor, teamworkers, real start and end times and the workflow template ids are filled in as
 * the order is worked. The work-list id is kept as a string in the extra-property bag, and
 * GetEntityId gives the key the work list uses for the order.
 */
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabceWorkOrders;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>设备维保工单</summary>
    public class DeviceMainteabceWorkOrder : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        /// <summary>
        /// The type's full name, computed once and shared by all instances.
        /// </summary>
        public static readonly string FullTypeName = typeof(DeviceMainteabceWorkOrder).FullName;

        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid DeviceMainteabceId { get; protected set; }
        /// <summary>
        /// Navigation to the record whose id DeviceMainteabceId holds; the constructor sets only
        /// the id.
        /// </summary>
        public virtual DeviceMainteabce Mainteabce { get; protected set; }
        public virtual Guid? PackageId { get; protected set; }
        public virtual string Code { get; protected set; }
        public virtual string WorkOrderName { get; protected set; }
        public virtual DateTime BeginTime { get; protected set; }
        public virtual DateTime EndTime { get; protected set; }
        public virtual DateTime? RealBeginTime { get; protected set; }
        public virtual DateTime? RealEndTime { get; protected set; }
        public virtual Guid? OrganizationUnitId { get; protected set; }
        public virtual Guid? SystemTypeId { get; protected set; }
        public virtual string SystemTypeName { get; protected set; }
        public virtual Guid? DeviceInstanceModelId { get; protected set; }
        public virtual string DeviceInstanceModelName { get; protected set; }
        /// <summary>
        /// Starts as Doing, the enum's zero value, since the constructor leaves it unset.
        /// </summary>
        public virtual WorkOrderState State { get; protected set; }
        /// <summary>
        /// Nullable, unlike the record's AuditState, so an order can have no audit state at all;
        /// SetAuditState accepts null.
        /// </summary>
        public virtual AuditState? AuditState { get; protected set; }
        public virtual WorkOrderActionState ActionState { get; protected set; }
        public virtual string Remark { get; protected set; }
        public virtual Guid? Executor { get; protected set; }
        public virtual string ExecutorName { get; protected set; }
        public virtual bool IsGrab { get; protected set; }
        /// <summary>
        /// Publicly settable, unlike the process ids, which change only together through
        /// SetWorkflowTemplate.
        /// </summary>
        public virtual Guid? WorkflowInstanceId { get; set; }
        public virtual string ProcessDefinitionId { get; protected set; }
        public virtual string ProcessInstanceId { get; protected set; }
        public virtual List<DeviceMainteabceWorkOrderDevice> Devices { get; protected set; } = new();
        public virtual List<DeviceMainteabceWorkOrderArticle> Articles { get; protected set; } = new();
        /// <summary>
        /// Each executor appears at most once when changed through SetWorkOrderTeamworker, matching
        /// the composite key of order id and executor.
        /// </summary>
        public virtual List<DeviceMainteabceWorkOrderTeamworker> DeviceMainteabceWorkOrderTeamworkers { get; protected set; } = new();
        public virtual List<DeviceMainteabceWorkOrderAuditRecord> AuditRecords { get; protected set; } = new();

        protected DeviceMainteabceWorkOrder()
        {
        }

        /// <summary>
        /// Leaves State, AuditState, ActionState, the executor, real times and workflow fields at
        /// their defaults, and every child list empty.
        /// </summary>
        public DeviceMainteabceWorkOrder(Guid id, Guid deviceMainteabceId, string code, string workOrderName,
            DateTime beginTime, DateTime endTime, Guid? organizationUnitId, Guid? systemTypeId, string systemTypeName,
            Guid? deviceInstanceModelId, string deviceInstanceModelName, Guid? packageId, string remark,
            Guid? tenantId) : base(id)
        {
            DeviceMainteabceId = deviceMainteabceId;
            Code = code;
            WorkOrderName = workOrderName;
            BeginTime = beginTime;
            EndTime = endTime;
            OrganizationUnitId = organizationUnitId;
            SystemTypeId = systemTypeId;
            SystemTypeName = systemTypeName;
            DeviceInstanceModelId = deviceInstanceModelId;
            DeviceInstanceModelName = deviceInstanceModelName;
            PackageId = packageId;
            Remark = remark;
            TenantId = tenantId;
        }

        public virtual void SetAuditState(AuditState? auditState) => AuditState = auditState;

        public virtual void SetActionState(WorkOrderActionState actionState) => ActionState = actionState;

        public virtual void SetTaskDuration(DateTime beginTime, DateTime endTime)
        {
            BeginTime = beginTime;
            EndTime = endTime;
        }

        public virtual void SetRemark(string remark) => Remark = remark;

        public virtual void SetState(WorkOrderState state) => State = state;

        /// <summary>
        /// Sets the main executor only; teamworkers are managed separately, and IsGrab is stored as
        /// given.
        /// </summary>
        public virtual void SetExecutor(Guid executor, string executorName, bool isGrab)
        {
            Executor = executor;
            ExecutorName = executorName;
            IsGrab = isGrab;
        }

        /// <summary>Replaces the teamworkers; rows of executors that stay are kept.</summary>
        public virtual void SetWorkOrderTeamworker(List<DeviceMainteabceWorkOrderTeamworker> teamworkers)
        {
            // First drops rows whose executor is not in the new list; a row that stays keeps its
            // old ExecutorName even if the new entry differs.
            DeviceMainteabceWorkOrderTeamworkers.RemoveAll(x => teamworkers.All(t => t.Executor != x.Executor));
            // Then adds each new executor once, skipping ones already present; ToList evaluates
            // the filter before AddRange runs. Example: rows [A, B] and new [B, C, C] give [B, C],
            // and an empty new list removes all rows.
            DeviceMainteabceWorkOrderTeamworkers.AddRange(teamworkers.DistinctBy(t => t.Executor)
                .Where(t => DeviceMainteabceWorkOrderTeamworkers.All(x => x.Executor != t.Executor)).ToList());
        }

        /// <summary>
        /// Stored as the Guid's string form in the extra-property bag under "WorkListId", replacing
        /// any earlier value.
        /// </summary>
        public virtual void SetWorkListId(Guid workListId) => this.SetProperty("WorkListId", workListId.ToString());

        /// <summary>
        /// Returns null when the property was never set; otherwise the string as stored, which
        /// callers must parse back if they need a Guid.
        /// </summary>
        public virtual string GetWorkListId() => this.GetProperty("WorkListId")?.ToString();

        public virtual void SetRealBeginTime(DateTime time) => RealBeginTime = time;

        public virtual void SetRealEndTime(DateTime time) => RealEndTime = time;

        /// <summary>
        /// Sets both process ids together; passing nulls clears them.
        /// </summary>
        public virtual void SetWorkflowTemplate(string processDefinitionId, string processInstanceId)
        {
            ProcessDefinitionId = processDefinitionId;
            ProcessInstanceId = processInstanceId;
        }

        /// <summary>The order's key as the work list keeps it: {"WorkOrderId": id} (JSON).</summary>
        public virtual string GetEntityId() => EntityTypeHelper.EntityIdToString(new() { { "WorkOrderId", Id } });
    }

    public class DeviceMainteabceWorkOrderDevice : Entity
    {
        public virtual Guid DeviceMainteabceWorkOrderId { get; protected set; }
        public virtual Guid DeviceId { get; protected set; }
        public virtual string DeviceCode { get; protected set; }
        public virtual string DeviceName { get; protected set; }

        protected DeviceMainteabceWorkOrderDevice()
        {
        }

        public DeviceMainteabceWorkOrderDevice(Guid workOrderId, Guid deviceId, string deviceCode, string deviceName)
        {
            DeviceMainteabceWorkOrderId = workOrderId;
            DeviceId = deviceId;
            DeviceCode = deviceCode;
            DeviceName = deviceName;
        }

        /// <summary>
        /// Keyed by order id and device id.
        /// </summary>
        public override object[] GetKeys() => new object[] { DeviceMainteabceWorkOrderId, DeviceId };
    }

    public class DeviceMainteabceWorkOrderArticle : Entity
    {
        public virtual Guid DeviceMainteabceWorkOrderId { get; protected set; }
        public virtual Guid ArticleId { get; protected set; }
        public virtual string ArticleTitle { get; protected set; }

        protected DeviceMainteabceWorkOrderArticle()
        {
        }

        public DeviceMainteabceWorkOrderArticle(Guid workOrderId, Guid articleId, string articleTitle)
        {
            DeviceMainteabceWorkOrderId = workOrderId;
            ArticleId = articleId;
            ArticleTitle = articleTitle;
        }

        /// <summary>
        /// Keyed by order id and article id, like the record's article links.
        /// </summary>
        public override object[] GetKeys() => new object[] { DeviceMainteabceWorkOrderId, ArticleId };
    }

    /// <summary>协作人</summary>
    public class DeviceMainteabceWorkOrderTeamworker : Entity
    {
        public virtual Guid DeviceMainteabceWorkOrderId { get; protected set; }
        public virtual Guid Executor { get; protected set; }
        public virtual string ExecutorName { get; protected set; }

        protected DeviceMainteabceWorkOrderTeamworker()
        {
        }

        public DeviceMainteabceWorkOrderTeamworker(Guid workOrderId, Guid executor, string executorName)
        {
            DeviceMainteabceWorkOrderId = workOrderId;
            Executor = executor;
            ExecutorName = executorName;
        }

        /// <summary>
        /// Keyed by order id and executor, the same field SetWorkOrderTeamworker deduplicates on.
        /// </summary>
        public override object[] GetKeys() => new object[] { DeviceMainteabceWorkOrderId, Executor };
    }

    /// <summary>One audit step of a work order: who audited (CreatorId) and the outcome.</summary>
    public class DeviceMainteabceWorkOrderAuditRecord : Entity<Guid>
    {
        public virtual Guid DeviceMainteabceWorkOrderId { get; protected set; }
        /// <summary>
        /// An ordinary field set by the constructor, separate from any creation auditing, since the
        /// class is a plain Entity.
        /// </summary>
        public virtual Guid CreatorId { get; protected set; }
        public virtual AuditState Result { get; protected set; }

        protected DeviceMainteabceWorkOrderAuditRecord()
        {
        }

        /// <summary>
        /// Each record gets its own id, so one auditor may have several steps on the same order.
        /// </summary>
        public DeviceMainteabceWorkOrderAuditRecord(Guid id, Guid workOrderId, Guid creatorId, AuditState result) : base(id)
        {
            DeviceMainteabceWorkOrderId = workOrderId;
            CreatorId = creatorId;
            Result = result;
        }
    }
}
