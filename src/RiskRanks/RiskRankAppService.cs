/*
 * Offers CRUD and lookup for risk ranks, the named, coloured bands that carry an acceptability, a
 * measure, maintenance levels and an evaluation. Each rank holds a score range given as minimum
 * and maximum values, each with a comparison symbol. CreateAsync sets the range through
 * AddScopeSetting, and UpdateAsync sets it through SetScopeSetting. GetRiskRankByScopeAsync passes
 * a score to the repository to find the matching rank. Listing returns one page together with the
 * overall count.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.DeviceManagement.RiskRanks.Dtos;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace Jalrinix.DeviceManagement.RiskRanks
{
    [Authorize("RiskManagement.RiskRanks")]
    public class RiskRankAppService : DeviceManagementAppService
        , IRiskRankAppService
    {
        private readonly IRiskRankRepository _riskRanks;

        public RiskRankAppService(IRiskRankRepository riskRanks)
        {
            _riskRanks = riskRanks;
        }

        [Authorize("RiskManagement.RiskRanks.Create")]
        public async Task<RiskRankDto> CreateAsync(CreateRiskRankDto input)
        {
            var riskRank = new RiskRank(
                GuidGenerator.Create(),
                input.Name,
                input.Color,
                input.AcceptabilityId,
                input.Acceptability,
                input.Measure,
                input.MainteabceLevels,
                input.Evaluation,
                CurrentTenant.Id
                );
            // Adds the initial score range with its own generated id. The input must carry
            // RankScopeDto, because its fields are read directly here.
            riskRank.AddScopeSetting(GuidGenerator.Create(), input.RankScopeDto.MinValue, input.RankScopeDto.MinSymbol, input.RankScopeDto.MaxValue, input.RankScopeDto.MaxSymbol);

            riskRank = await _riskRanks.InsertAsync(riskRank);

            return ObjectMapper.Map<RiskRank, RiskRankDto>(riskRank);
        }

        [Authorize("RiskManagement.RiskRanks.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            await _riskRanks.DeleteAsync(id);
        }

        [Authorize("RiskManagement.RiskRanks.Edit")]
        public async Task<RiskRankDto> UpdateAsync(Guid id, UpdateRiskRankDto input)
        {
            // Loads the rank and then applies every change through its setters and methods,
            // replacing the range, naming fields, acceptability and evaluation together.
            var result = await _riskRanks.GetAsync(id);
            //风险评估分数设置
            result.SetScopeSetting(input.RankScopeDto.MinValue, input.RankScopeDto.MinSymbol, input.RankScopeDto.MaxValue, input.RankScopeDto.MaxSymbol);
            result.Name = input.Name;
            result.Color = input.Color;
            result.Measure = input.Measure;
            result.SetAcceptability(input.AcceptabilityId, input.Acceptability);
            result.SetEvaluation(input.Evaluation, input.MainteabceLevels);

            return ObjectMapper.Map<RiskRank, RiskRankDto>(result);
        }

        public async Task<RiskRankDto> GetAsync(Guid id)
        {
            // Uses FindAsync, which returns null instead of throwing when no rank has the given
            // id.
            var result = await _riskRanks.FindAsync(id);
            return ObjectMapper.Map<RiskRank, RiskRankDto>(result);
        }

        public async Task<RiskRankDto> GetRiskRankByScopeAsync(decimal scope)
        {
            // The repository chooses the rank for a score. For example, a score of 12.5 returns
            // whichever rank the repository matches to that value.
            var result = await _riskRanks.FindByScopeAsync(scope);
            return ObjectMapper.Map<RiskRank, RiskRankDto>(result);
        }

        public async Task<PagedResultDto<RiskRankDto>> GetListAsync(GetRiskRankListInput input)
        {
            // Pages by SkipCount and MaxResultCount. For example, a SkipCount of 20 with a
            // MaxResultCount of 10 returns ranks 21 to 30.
            var riskRanks = await _riskRanks.GetListAsync(input.SkipCount, input.MaxResultCount);

            return new PagedResultDto<RiskRankDto>(
                await _riskRanks.CountAsync(),
                ObjectMapper.Map<List<RiskRank>, List<RiskRankDto>>(riskRanks)
            );
        }
    }
}
