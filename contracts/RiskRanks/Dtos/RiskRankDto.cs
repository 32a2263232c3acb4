/*
 * Holds the risk rank shapes. A rank has a display color, acceptability, measure, maintenance
 * levels and evaluation, plus value ranges whose bounds each carry a comparison symbol. Create and
 * update take one range, while the read shape returns a list of them.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.RiskRanks.Dtos
{
    public class RiskRankDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string Color { get; set; }
        public Guid? AcceptabilityId { get; set; }
        public string Acceptability { get; set; }
        public string Measure { get; set; }
        public string MainteabceLevels { get; set; }
        public string Evaluation { get; set; }
        public List<RiskRankScopeDto> RiskRankScopes { get; set; }
    }

    public class RiskRankScopeDto : EntityDto<Guid>
    {
        /// <summary>
        /// Each bound is a value paired with a symbol string, so whether the bound is inclusive is
        /// given by the symbol, not by the number.
        /// </summary>
        public decimal MinValue { get; set; }
        public string MinSymbol { get; set; }
        public decimal MaxValue { get; set; }
        public string MaxSymbol { get; set; }
    }

    public class CreateRiskRankDto
    {
        public string Name { get; set; }
        public string Color { get; set; }
        public Guid? AcceptabilityId { get; set; }
        public string Acceptability { get; set; }
        public string Measure { get; set; }
        public string MainteabceLevels { get; set; }
        public string Evaluation { get; set; }
        /// <summary>
        /// A single range per create or update call.
        /// </summary>
        public RiskRankScopeDto RankScopeDto { get; set; }
    }

    public class UpdateRiskRankDto : CreateRiskRankDto
    {
    }

    /// <summary>
    /// Adds nothing to PagedResultRequestDto, so rank lists only page.
    /// </summary>
    public class GetRiskRankListInput : PagedResultRequestDto
    {
    }
}
