/*
 * Holds the read shapes for risk assessments, latitudes, latitude scopes with their gradings, and
 * submitted results. Child DTOs carry their parent id, and some carry the parent's name as well,
 * such as the latitude name on a scope or the assessment name on a result, so callers need no
 * second lookup.
 */
using Jalrinix.DeviceManagement.Audits;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.RiskAssessments.Dtos
{
    public class RiskAssessmentDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Script { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Marks an assessment as a system one, as opposed to a user-created one.
        /// </summary>
        public bool IsSystem { get; set; }
        /// <summary>
        /// Uses AuditState, whose alias names share values; for example Approved, Audited and
        /// Accessed are all 3 and compare equal.
        /// </summary>
        public AuditState AuditState { get; set; }
    }

    public class RiskLatitudeDto : EntityDto<Guid>
    {
        public Guid RiskAssessmentId { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
    }

    public class RiskLatitudeScopeDto : EntityDto<Guid>
    {
        public decimal Scope { get; set; }
        public Guid LatitudeId { get; set; }
        /// <summary>
        /// The latitude's name is copied onto the scope, next to its id.
        /// </summary>
        public string RiskLatitudeName { get; set; }
        public string Description { get; set; }
        public List<RiskLatitudeScopeGradingDto> RiskLatitudeScopeGradings { get; set; }
    }

    /// <summary>One grading text of a scope; Scope is the scope's value, filled only in flat lists.</summary>
    public class RiskLatitudeScopeGradingDto
    {
        public decimal Scope { get; set; }
        public Guid LatitudeScopeId { get; set; }
        public string Description { get; set; }
    }

    public class RiskAssessmentResultDto : EntityDto<Guid>
    {
        public Guid RiskAssessmentId { get; set; }
        public string RiskAssessmentName { get; set; }
        public Guid RiskLatidudeId { get; set; }
        public string RiskLatidudeName { get; set; }
        public decimal Scope { get; set; }
        public Guid SubmiterId { get; set; }
        public string SubmiterName { get; set; }
        public string BusinessTypeName { get; set; }
        public string BusinessDataId { get; set; }
        /// <summary>
        /// Rank name and color are returned with each result, so a single result can be shown
        /// without looking up the rank.
        /// </summary>
        public string RiskRankName { get; set; }
        public string RiskRankColor { get; set; }
        public string Description { get; set; }
        public DateTime CreationTime { get; set; }
    }
}
