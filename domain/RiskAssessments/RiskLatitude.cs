/*
 * Defines a scoring latitude of one risk assessment, with a Name, a FullName and a description.
 * The repository finds a latitude by name within an assessment or lists the latitudes of one
 * assessment. The constructor sends the three texts through Update, so creating and editing share
 * one path. It then sets the assessment and tenant, which nothing here changes afterwards.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    /// <summary>风险评估维度: Name is the symbol the assessment's script uses.</summary>
    public class RiskLatitude : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid RiskAssessmentId { get; protected set; }
        public virtual string Name { get; protected set; }
        public virtual string FullName { get; protected set; }
        public virtual string Description { get; protected set; }

        protected RiskLatitude()
        {
        }

        public RiskLatitude(Guid id, string name, string fullName, Guid riskAssessmentId, string description, Guid? tenantId) : base(id)
        {
            Update(name, fullName, description);
            RiskAssessmentId = riskAssessmentId;
            TenantId = tenantId;
        }

        /// <summary>
        /// Every call overwrites all three texts; passing null clears one.
        /// </summary>
        public virtual void Update(string name, string fullName, string description)
        {
            Name = name;
            FullName = fullName;
            Description = description;
        }
    }

    public interface IRiskLatitudeRepository : IRepository<RiskLatitude, Guid>
    {
        /// <summary>
        /// The name is matched only among the latitudes of the given assessment.
        /// </summary>
        Task<RiskLatitude> FindByNameAsync(string name, Guid riskAssessmentId);

        Task<List<RiskLatitude>> GetListAsync(Guid riskAssessmentId);
    }
}
