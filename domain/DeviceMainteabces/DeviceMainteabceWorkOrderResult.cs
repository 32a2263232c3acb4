/*
 * Holds what is submitted for one checklist item of a work order, the audit verdict on it, and the
 * spare parts used. A result is created with its completion data, and SetAuditState later records
 * the auditor's decision, replacing any earlier one. Spare parts are owned by the result and keyed
 * by the result id and their position, so the order in which they are added fixes their keys.
 * WorkOrderStatisticsData and DeviceMainteabceWorkOrderWithListData are plain carriers with no
 * behaviour.
 */
using Jalrinix.DeviceManagement.Audits;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>The submitted result of one checklist item of a work order.</summary>
    public class DeviceMainteabceWorkOrderResult : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid WorkOrderId { get; protected set; }
        /// <summary>
        /// The checklist item this result answers; because items are copied per device, this also
        /// fixes the device.
        /// </summary>
        public virtual Guid ListDataItemId { get; protected set; }
        public virtual DateTime? CompletedTime { get; protected set; }
        public virtual WorkOrderResultState ResultState { get; protected set; }
        public virtual string Remark { get; protected set; }
        public virtual AuditState AuditState { get; protected set; }
        public virtual Guid? AuditorId { get; protected set; }
        public virtual string AuditRemark { get; protected set; }
        /// <summary>
        /// Starts empty; AddSparePart is the only method here that adds to it.
        /// </summary>
        public virtual List<DeviceMainteabceWorkOrderResultSparePart> SpareParts { get; protected set; } = new();

        /// <summary>
        /// Parameterless constructor for the ORM; it leaves every field at its default.
        /// </summary>
        protected DeviceMainteabceWorkOrderResult()
        {
        }

        public DeviceMainteabceWorkOrderResult(Guid id, Guid workOrderId, Guid listDataItemId, DateTime? completedTime,
            WorkOrderResultState resultState, string remark, Guid? tenantId) : base(id)
        {
            WorkOrderId = workOrderId;
            ListDataItemId = listDataItemId;
            CompletedTime = completedTime;
            ResultState = resultState;
            Remark = remark;
            TenantId = tenantId;
        }

        /// <summary>
        /// Replaces all three audit fields together, so a null auditor or remark clears the earlier
        /// value.
        /// </summary>
        public virtual void SetAuditState(AuditState auditState, Guid? auditorId, string auditRemark)
        {
            AuditState = auditState;
            AuditorId = auditorId;
            AuditRemark = auditRemark;
        }

        public virtual void AddSparePart(string name, decimal count, string specification, string unit)
        {
            // Sort is the count before adding, so parts get 0, 1, 2 in the order they are added;
            // together with the result Id this forms each part's key.
            SpareParts.Add(new DeviceMainteabceWorkOrderResultSparePart(Id, SpareParts.Count, name, count, specification, unit));
        }
    }

    /// <summary>A spare part used for a result; keyed by the result and its position.</summary>
    public class DeviceMainteabceWorkOrderResultSparePart : Entity
    {
        public virtual Guid DeviceMainteabceWorkOrderResultId { get; protected set; }
        public virtual int Sort { get; protected set; }
        public virtual string Name { get; protected set; }
        public virtual decimal Count { get; protected set; }
        public virtual string Specification { get; protected set; }
        public virtual string Unit { get; protected set; }

        protected DeviceMainteabceWorkOrderResultSparePart()
        {
        }

        public DeviceMainteabceWorkOrderResultSparePart(Guid resultId, int sort, string name, decimal count,
            string specification, string unit)
        {
            DeviceMainteabceWorkOrderResultId = resultId;
            Sort = sort;
            Name = name;
            Count = count;
            Specification = specification;
            Unit = unit;
        }

        /// <summary>
        /// Composite key of the result id and the position that AddSparePart assigns.
        /// </summary>
        public override object[] GetKeys() => new object[] { DeviceMainteabceWorkOrderResultId, Sort };
    }

    public class DeviceMainteabceWorkOrderWithListData
    {
        public DeviceMainteabceWorkOrder WorkOrder { get; set; }
    }

    /// <summary>Work order counts of a period.</summary>
    public class WorkOrderStatisticsData
    {
        /// <summary>
        /// Filled by the work order repository's StatisticsAsync for a user and a period; that
        /// query decides how orders split into Completed, Uncompleted and Deferred.
        /// </summary>
        public int Total { get; set; }
        public int Completed { get; set; }
        public int Uncompleted { get; set; }
        public int Deferred { get; set; }
        public int Mine { get; set; }
    }
}
