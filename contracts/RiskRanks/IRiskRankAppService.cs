/*
 * Contract for managing risk ranks and for finding the rank whose ranges contain a given decimal
 * score.
 */
using Jalrinix.DeviceManagement.RiskRanks.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.RiskRanks
{
    public interface IRiskRankAppService : IApplicationService
    {
        /// <summary>
        /// Create takes a single RankScopeDto, while the returned RiskRankDto holds a list of
        /// scopes.
        /// </summary>
        Task<RiskRankDto> CreateAsync(CreateRiskRankDto input);
        Task DeleteAsync(Guid id);
        Task<RiskRankDto> UpdateAsync(Guid id, UpdateRiskRankDto input);
        Task<RiskRankDto> GetAsync(Guid id);
        Task<RiskRankDto> GetRiskRankByScopeAsync(decimal scope);
        Task<PagedResultDto<RiskRankDto>> GetListAsync(GetRiskRankListInput input);
    }
}
