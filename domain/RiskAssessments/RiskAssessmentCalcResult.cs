/*
 * Records one submitter's computed score for a business record under a risk assessment, with the
 * name and colour of the rank it fell into. The record stores its own copies of the assessment and
 * rank names. All fields are set by the constructor and none change afterwards, so the record
 * stays as created. The repository finds a result by submitter and record, or lists results for a
 * record with optional narrowing.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    /// <summary>评分计算结果: one submitter's total (the assessment's script over the latitude scores) on a business record, with its rank.</summary>
    public class RiskAssessmentCalcResult : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        /// <summary>
        /// A record is identified by the pair BusinessDataId and BusinessTypeName, so equal ids of
        /// different types stay apart.
        /// </summary>
        public virtual string BusinessDataId { get; protected set; }
        public virtual string BusinessTypeName { get; protected set; }
        public virtual Guid RiskAssessmentId { get; protected set; }
        /// <summary>
        /// Stored as text on the result itself rather than looked up by RiskAssessmentId, so later
        /// renames of the assessment do not change it.
        /// </summary>
        public virtual string RiskAssessmentName { get; protected set; }
        public virtual decimal Scope { get; protected set; }
        public virtual Guid SubmiterId { get; protected set; }
        public virtual string SubmiterName { get; protected set; }
        /// <summary>
        /// Rank name and colour are stored as given when the result is created.
        /// </summary>
        public virtual string RiskRankName { get; protected set; }
        public virtual string RiskRankColor { get; protected set; }

        protected RiskAssessmentCalcResult()
        {
        }

        public RiskAssessmentCalcResult(Guid id, string businessDataId, string businessTypeName, Guid riskAssessmentId, string riskAssessmentName,
            decimal scope, Guid submiterId, string submiterName, string riskRankName, string riskRankColor, Guid? tenantId) : base(id)
        {
            BusinessDataId = businessDataId;
            BusinessTypeName = businessTypeName;
            RiskAssessmentId = riskAssessmentId;
            RiskAssessmentName = riskAssessmentName;
            Scope = scope;
            SubmiterId = submiterId;
            SubmiterName = submiterName;
            RiskRankName = riskRankName;
            RiskRankColor = riskRankColor;
            TenantId = tenantId;
        }
    }

    public interface IRiskAssessmentCalcResultRepository : IRepository<RiskAssessmentCalcResult, Guid>
    {
        /// <summary>
        /// Matches all three values: submitter, record id and record type.
        /// </summary>
        Task<RiskAssessmentCalcResult> FindBySubmiterAsync(Guid submiterId, string businessDataId, string businessTypeName);

        /// <summary>A null argument sets no filter.</summary>
        Task<List<RiskAssessmentCalcResult>> GetListAsync(string businessDataId, string businessTypeName = null, Guid? submiterId = null, Guid? riskAssessmentId = null);
    }
}
