/*
 * Holds the input and query shapes for risk assessments. An assessment holds latitudes, each
 * latitude holds scopes, and each scope holds grading texts. A result records one submitted score
 * per latitude for a business record, which is identified by the pair of BusinessDataId and
 * BusinessTypeName. The averaged and calculated outputs pair a score with the risk rank details it
 * falls into.
 */
namespace Jalrinix.DeviceManagement.RiskAssessments.Dtos
{
    public class CreateRiskAssessmentDto
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Script travels as a plain string; nothing here limits its content.
        /// </summary>
        public string Script { get; set; }
        public string Description { get; set; }
    }

    public class CreateRiskLatitudeDto
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public Guid RiskAssessmentId { get; set; }
        public string Description { get; set; }
    }

    public class UpdateRiskLatitudeScopeDto
    {
        /// <summary>
        /// Nullable on update, so a scope value can be left out when only the description or
        /// gradings change.
        /// </summary>
        public decimal? Scope { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Gradings arrive as bare description strings, not as grading DTOs.
        /// </summary>
        public List<string> RiskLatitudeScopeGradings { get; set; }
    }

    /// <summary>
    /// Adds the owning latitude id to the update fields; update calls identify the scope by id
    /// instead.
    /// </summary>
    public class CreateRiskLatitudeScopeDto : UpdateRiskLatitudeScopeDto
    {
        public Guid LatitudeId { get; set; }
    }

    public class CreateRiskLatitudeScopeGradingDto
    {
        public string Description { get; set; }
    }

    public class CreateRiskAssessmentResultDto
    {
        /// <summary>
        /// The business record id is a string, not a Guid, so keys of any format can be assessed.
        /// </summary>
        public string BusinessDataId { get; set; }
        public string BusinessTypeName { get; set; }
        public Guid RiskAssessmentId { get; set; }
        public List<CreateRiskAssessmentResultItemDto> Items { get; set; }
    }

    public class CreateRiskAssessmentResultItemDto
    {
        /// <summary>
        /// Each item scores one latitude of the assessment named in the parent DTO.
        /// </summary>
        public Guid RiskLatidudeId { get; set; }
        public decimal Scope { get; set; }
        public string Description { get; set; }
    }

    public class RiskAssessmentResultAvgDto
    {
        public string RiskRankName { get; set; }
        public string RiskRankColor { get; set; }
        /// <summary>
        /// The averaged score, returned together with the risk rank fields that describe it.
        /// </summary>
        public decimal AvgScope { get; set; }
        public Guid? RiskRankAcceptabilityId { get; set; }
        public string RiskRankAcceptability { get; set; }
        public string RiskRankMeasure { get; set; }
        public string MainteabceLevels { get; set; }
        public string Evaluation { get; set; }
        public Guid RiskAssessmentId { get; set; }
    }

    public class GetCalcResultListDto
    {
        public string BusinessDataId { get; set; }
        public string BusinessTypeName { get; set; }
        public Guid? SubmiterId { get; set; }
        public Guid? RiskAssessmentId { get; set; }
    }

    /// <summary>
    /// Adds an optional latitude filter to the calculation query fields; every filter is nullable.
    /// </summary>
    public class GetResultListDto : GetCalcResultListDto
    {
        public Guid? RiskLatitudeId { get; set; }
    }

    public class RiskAssessmentCalcResultDto
    {
        public decimal Scope { get; set; }
        public string RiskRank { get; set; }
        public string RiskRankColor { get; set; }
        public string SubmiterName { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid SubmiterId { get; set; }
        /// <summary>
        /// The per-latitude results behind the overall score and rank.
        /// </summary>
        public List<RiskAssessmentResultDto> Items { get; set; }
    }
}
