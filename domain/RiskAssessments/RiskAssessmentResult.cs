/*
 * Stores one submitted score for one latitude of an assessment, tied to a business record by its
 * type name and data id. It also keeps copies of the assessment, latitude, submitter and rank
 * names and the rank colour. The constructor sets every value. Afterwards only the assessment and
 * latitude names can be rewritten, through their two setters. The repository interface adds a list
 * query in which each argument narrows the result only when it is given.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    /// <summary>评估结果: one submitter's score on one latitude of a business record.</summary>
    public class RiskAssessmentResult : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid RiskAssessmentId { get; protected set; }
        public virtual string RiskAssessmentName { get; protected set; }
        public virtual Guid RiskLatidudeId { get; protected set; }
        public virtual string RiskLatidudeName { get; protected set; }
        /// <summary>
        /// The score is stored as given; no range or rounding is applied here.
        /// </summary>
        public virtual decimal Scope { get; protected set; }
        public virtual Guid SubmiterId { get; protected set; }
        public virtual string SubmiterName { get; protected set; }
        public virtual string BusinessTypeName { get; protected set; }
        /// <summary>
        /// This is a string rather than a Guid, so any form of business record id fits without
        /// conversion.
        /// </summary>
        public virtual string BusinessDataId { get; protected set; }
        public virtual string RiskRankName { get; protected set; }
        public virtual string RiskRankColor { get; protected set; }
        public virtual string Description { get; protected set; }

        /// <summary>
        /// This is the parameterless constructor used when rows are materialized from storage.
        /// </summary>
        protected RiskAssessmentResult()
        {
        }

        /// <summary>
        /// No argument is checked: null names or ids are stored as passed, and TenantId may be null
        /// for host data.
        /// </summary>
        public RiskAssessmentResult(Guid id, Guid riskAssessmentId, string riskAssessmentName, Guid riskLatidudeId, string riskLatidudeName,
            decimal scope, Guid submiterId, string submiterName, string businessTypeName, string businessDataId,
            string riskRankName, string riskRankColor, string description, Guid? tenantId) : base(id)
        {
            RiskAssessmentId = riskAssessmentId;
            RiskAssessmentName = riskAssessmentName;
            RiskLatidudeId = riskLatidudeId;
            RiskLatidudeName = riskLatidudeName;
            Scope = scope;
            SubmiterId = submiterId;
            SubmiterName = submiterName;
            BusinessTypeName = businessTypeName;
            BusinessDataId = businessDataId;
            RiskRankName = riskRankName;
            RiskRankColor = riskRankColor;
            Description = description;
            TenantId = tenantId;
        }

        /// <summary>
        /// Only the stored name changes. RiskLatidudeId stays as it is, so the result still refers
        /// to the same latitude.
        /// </summary>
        public virtual void SetRiskLatitudeName(string riskLatitudeName)
        {
            RiskLatidudeName = riskLatitudeName;
        }

        public virtual void SetRiskAssessmentName(string riskAssessmentName)
        {
            RiskAssessmentName = riskAssessmentName;
        }
    }

    public interface IRiskAssessmentResultRepository : IRepository<RiskAssessmentResult, Guid>
    {
        /// <summary>A null argument sets no filter.</summary>
        Task<List<RiskAssessmentResult>> GetListAsync(string businessDataId = null, string businessTypeName = null, Guid? submiterId = null,
            Guid? riskAssessmentId = null, Guid? riskLatitudeId = null);
    }
}
