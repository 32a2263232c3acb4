/*
 * A risk assessment definition per tenant, with full auditing. Its name, display name, formula and
 * description are edited together, while IsSystem and the tenant are fixed at creation.
 */
using Jalrinix.DeviceManagement.Audits;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    /// <summary>风险评估定义: Script is a formula over latitude names in brackets, e.g. [P]*[S]*[D].</summary>
    public class RiskAssessment : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual string Name { get; protected set; }
        public virtual string DisplayName { get; protected set; }
        public virtual string Script { get; protected set; }
        public virtual string Description { get; protected set; }
        public virtual bool IsSystem { get; protected set; }
        public virtual AuditState AuditState { get; protected set; }

        protected RiskAssessment()
        {
        }

        public RiskAssessment(Guid id, string name, string displayName, string script, string description, bool isSystem, Guid? tenantId) : base(id)
        {
            // Uses the same Update as later edits, so creation and editing set the four fields in
            // the same way.
            Update(name, displayName, script, description);
            IsSystem = isSystem;
            TenantId = tenantId;
        }

        /// <summary>
        /// Overwrites all four fields, so callers must pass unchanged values too; Name is what
        /// FindByNameAsync and the seeder's RPN check match on.
        /// </summary>
        public virtual void Update(string name, string displayName, string script, string description)
        {
            Name = name;
            DisplayName = displayName;
            Script = script;
            Description = description;
        }
    }

    public interface IRiskAssessmentRepository : IRepository<RiskAssessment, Guid>
    {
        Task<RiskAssessment> FindByNameAsync(string name);
    }
}
