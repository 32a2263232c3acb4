/*
 * Models one score value of a latitude together with the grading texts attached to it. Each
 * grading is a child row keyed by the owning scope's id and its text. AddGrading skips a text that
 * is already present, RemoveGrading drops every row with a text, and SetGrading combines both to
 * make the collection match a given list of texts. The repository finds a scope by latitude and
 * score value, or lists the scopes of a latitude.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    /// <summary>维度分值: one score of a latitude with the grading texts that describe it.</summary>
    public class RiskLatitudeScope : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual decimal Scope { get; protected set; }
        public virtual Guid LatitudeId { get; protected set; }
        public virtual string RiskLatitudeName { get; protected set; }
        public virtual string Description { get; protected set; }
        /// <summary>
        /// The collection starts empty, so gradings can be added to a new scope before it is saved.
        /// </summary>
        public virtual ICollection<RiskLatitudeScopeGrading> RiskLatitudeScopeGradings { get; protected set; } = new List<RiskLatitudeScopeGrading>();

        protected RiskLatitudeScope()
        {
        }

        public RiskLatitudeScope(Guid id, decimal scope, Guid latitudeId, string riskLatitudeName, string description, Guid? tenantId) : base(id)
        {
            Update(scope, description);
            LatitudeId = latitudeId;
            RiskLatitudeName = riskLatitudeName;
            TenantId = tenantId;
        }

        public virtual void Update(decimal scope, string description)
        {
            Scope = scope;
            Description = description;
        }

        public virtual void SetRiskLatitudeName(string riskLatitudeName)
        {
            RiskLatitudeName = riskLatitudeName;
        }

        public virtual void AddGrading(string description)
        {
            // The text is checked first because it is part of the grading's key; a second row with
            // the same scope and text would be the same entity twice.
            if (RiskLatitudeScopeGradings.All(x => x.Description != description))
            {
                // The grading takes this scope's Id, which the constructor has already set through
                // base(id).
                RiskLatitudeScopeGradings.Add(new RiskLatitudeScopeGrading(Id, description));
            }
        }

        public virtual void RemoveGrading(string description)
        {
            // Every grading with this exact text is removed; if no text matches, nothing happens.
            RiskLatitudeScopeGradings.RemoveAll(x => x.Description == description);
        }

        /// <summary>Replaces the gradings by texts (null clears them); a text already held keeps its row.</summary>
        public virtual void SetGrading(List<RiskLatitudeScopeGrading> gradings)
        {
            // Only the Description of each given grading is read; its LatitudeScopeId is ignored.
            // Example: held {A, B} and given {B, C}: A is removed, B keeps its existing row, and C
            // is added.
            var descriptions = gradings?.Select(x => x.Description).ToList() ?? new List<string>();
            RiskLatitudeScopeGradings.RemoveAll(x => !descriptions.Contains(x.Description));
            descriptions.ForEach(AddGrading);
        }
    }

    /// <summary>分值描述, keyed by (LatitudeScopeId, Description).</summary>
    public class RiskLatitudeScopeGrading : Entity
    {
        public virtual Guid LatitudeScopeId { get; protected set; }
        public virtual string Description { get; protected set; }

        protected RiskLatitudeScopeGrading()
        {
        }

        public RiskLatitudeScopeGrading(Guid latitudeScopeId, string description)
        {
            LatitudeScopeId = latitudeScopeId;
            Description = description;
        }

        /// <summary>
        /// The key is a composite instead of an Id, so two gradings with the same scope and text
        /// count as one entity.
        /// </summary>
        public override object[] GetKeys() => new object[] { LatitudeScopeId, Description };
    }

    public interface IRiskLatitudeScopeRepository : IRepository<RiskLatitudeScope, Guid>
    {
        Task<RiskLatitudeScope> FindByScopeAsync(Guid latitudeId, decimal scope);

        Task<List<RiskLatitudeScope>> GetListAsync(Guid riskLatitudeId);
    }
}
