/*
 * Records one user's per-dimension scores for a business record under a risk assessment, turns
 * them into one overall score through the assessment's script, and stores that score with its risk
 * rank. CreateAsync clears the caller's earlier submission for the same record first, so each
 * submitter keeps one set of detail rows and one calc row per record. The read methods return
 * detail rows directly, average the calc rows, or pair each calc row with the detail rows that
 * share its business record, submitter and assessment. That pairing relies on CreateAsync writing
 * both kinds of row with the same keys.
 */
using Jalrinix.DeviceManagement.RiskAssessments.Dtos;
using Jalrinix.DeviceManagement.RiskAssessments;
using Jalrinix.DeviceManagement.RiskRanks;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Users;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    /// <summary>
    /// Application service over five repositories; detail rows hold one score per dimension, calc
    /// rows hold the evaluated total for one submitter.
    /// </summary>
    public class RiskAssessmentResultAppService : DeviceManagementAppService, IRiskAssessmentResultAppService
    {
        private readonly IRiskAssessmentResultRepository _riskAssessmentResultRepository;

        private readonly IRiskLatitudeRepository _riskLatitudeRepository;

        private readonly IRiskAssessmentRepository _riskAssessmentRepository;

        private readonly IRiskAssessmentCalcResultRepository _riskAssessmentCalcResultRepository;

        private readonly IRiskRankRepository _riskRankRepository;

        public RiskAssessmentResultAppService(IRiskAssessmentResultRepository riskAssessmentResultRepository,
             IRiskLatitudeRepository riskLatitudeRepository,
             IRiskAssessmentRepository riskAssessmentRepository,
             IRiskAssessmentCalcResultRepository riskAssessmentCalcResultRepository,
            IRiskRankRepository riskRankRepository)
        {
            _riskAssessmentResultRepository = riskAssessmentResultRepository;
            _riskLatitudeRepository = riskLatitudeRepository;
            _riskAssessmentRepository = riskAssessmentRepository;
            _riskAssessmentCalcResultRepository = riskAssessmentCalcResultRepository;
            _riskRankRepository = riskRankRepository;
        }

        /// <summary>
        /// Flow: delete the old submission, insert one detail row per item while building the
        /// expression, evaluate it, then insert the calc row ranked by the total.
        /// </summary>
        [Authorize("RiskManagement.RiskAssessment.RiskAssessmentResult.Create")]
        public async Task<RiskAssessmentResultDto> CreateAsync(CreateRiskAssessmentResultDto input)
        {
            Logger.LogInformation("有风险评估评分提交！");
            Logger.Log(LogLevel.Information, JsonConvert.SerializeObject(input));

            //判断当前人，对该业务是否已经提交过了评估信息，如果提交过了删除之前的
            #region 判断当前人，对该业务是否已经提交过了评估信息，如果提交过了删除之前的
            var oldRiskAssessmentResults = await _riskAssessmentResultRepository.GetListAsync(input.BusinessDataId,input.BusinessTypeName,submiterId: CurrentUser.GetId());
            // The old calc row is found by its own submitter query, so it is deleted whenever this
            // list is non-null, even if the list itself holds no rows.
            if (oldRiskAssessmentResults is not null)
            {
                var oldCalcResult = await _riskAssessmentCalcResultRepository.FindBySubmiterAsync(CurrentUser.GetId(), input.BusinessDataId, input.BusinessTypeName);
                if (oldCalcResult is not null)
                {
                    await _riskAssessmentCalcResultRepository.DeleteAsync(oldCalcResult);
                }
                await _riskAssessmentResultRepository.DeleteManyAsync(oldRiskAssessmentResults);
            }
            #endregion

            //计算计算式

            var riskAssessment = await _riskAssessmentRepository.GetAsync(input.RiskAssessmentId);
            if (riskAssessment is null)
            {
                throw new UserFriendlyException(L["RiskAssessmentNotFound"]);
            }
            // Each dimension appears in the script as its name in square brackets, e.g. "[A]*[B]";
            // the loop below swaps in the scores.
            string calcScript = riskAssessment.Script;
            foreach (var item in input.Items)
            {
                var riskLatitude = await _riskLatitudeRepository.GetAsync(item.RiskLatidudeId);
                if (riskLatitude is null)
                {
                    throw new UserFriendlyException(L["RiskLatitudeNotFound"]);
                }
                // Replace changes every occurrence, so a dimension used twice gets the same score
                // both times; with A=3 and B=4, "[A]*[B]" becomes "3*4".
                calcScript = calcScript.Replace("[" + riskLatitude.Name + "]", item.Scope.ToString());
                // Each item's own score must match a rank; a score with no rank aborts the whole
                // submission with RiskRankNotFound.
                var riskRank = await _riskRankRepository.FindByScopeAsync(item.Scope);
                if (riskRank is null)
                {
                    throw new UserFriendlyException(L["RiskRankNotFound"]);
                }
                var riskAssessmentResult = new RiskAssessmentResult(
                    GuidGenerator.Create(),
                    input.RiskAssessmentId,
                    riskAssessment.Name,
                    item.RiskLatidudeId, riskLatitude.Name,
                    item.Scope,
                    CurrentUser.GetId(),
                    CurrentUser.SurName + CurrentUser.Name,
                    input.BusinessTypeName,
                    input.BusinessDataId,
                    riskRank.Name,
                    riskRank.Color,
                    item.Description,
                    CurrentTenant.Id);
                // Detail rows are inserted inside the loop, before the script is evaluated below.
                await _riskAssessmentResultRepository.InsertAsync(riskAssessmentResult);
            }
            string calcResultText = string.Empty;
            try
            {
                // Strips brackets left over from dimensions that got no score, leaving their bare
                // names in the expression.
                calcScript = calcScript.Replace("[", "").Replace("]", "");
                DataTable dataTable = new DataTable();
                // DataTable.Compute evaluates the text as an expression with an empty filter, so
                // "3*4" gives 12; any parse or evaluation error is turned into CalcResultError.
                calcResultText = dataTable.Compute(calcScript, "").ToString();
            }
            catch (Exception)
            {
                throw new UserFriendlyException(L["CalcResultError"]);
            }

            //计算该条信息的风险等级，插入到计算表
            decimal scope = 0;
            // The result has to parse as a decimal; a script that is a comparison such as "3>2"
            // yields "True" and is rejected here.
            if (!decimal.TryParse(calcResultText, out scope))
            {
                throw new UserFriendlyException(L["CalcResultError"]);
            }
            // Unlike the per-item lookup, a total that matches no rank is accepted and the calc
            // row stores a null rank name and color.
            var rank = await _riskRankRepository.FindByScopeAsync(scope);

            var calcResult = new RiskAssessmentCalcResult(GuidGenerator.Create(),
                input.BusinessDataId,
                input.BusinessTypeName,
                riskAssessment.Id,
                riskAssessment.Name,
                scope,
                CurrentUser.GetId(),
                CurrentUser.SurName + CurrentUser.Name,
                rank?.Name, rank?.Color,
                CurrentTenant.Id
                );
            await _riskAssessmentCalcResultRepository.InsertAsync(calcResult);
            return null;
        }
        /// <summary>
        /// 通过业务数据id获取对应的均值分数
        /// </summary>
        /// <param name="businessDataId"></param>
        /// <returns></returns>
        public async Task<RiskAssessmentResultAvgDto> GetListAvgByBusinessDataIdAsync(string businessDataId, string busunessTypeName = null)
        {
            // Averages Scope over every calc row for the record, one per submitter; with totals 10
            // and 20 the average 15 is then ranked.
            var data = await _riskAssessmentCalcResultRepository.GetListAsync(businessDataId, busunessTypeName);
            RiskAssessmentResultAvgDto result = new RiskAssessmentResultAvgDto();
            if (data.IsNullOrEmpty())
            {
                // No calc rows gives a DTO with all fields at their defaults rather than null.
                return result;
            }
            decimal avgScope = data.Average(t => t.Scope);
            var rank = await _riskRankRepository.FindByScopeAsync(avgScope);

            result.RiskRankName = rank?.Name;
            result.RiskRankColor = rank?.Color;
            result.AvgScope= avgScope;
            result.RiskRankAcceptabilityId = rank?.AcceptabilityId;
            result.RiskRankAcceptability= rank?.Acceptability;
            result.RiskRankMeasure = rank?.Measure;
            result.MainteabceLevels = rank?.MainteabceLevels;
            result.Evaluation = rank?.Evaluation;
            // The assessment id is taken from the first calc row only.
            result.RiskAssessmentId = data.FirstOrDefault().RiskAssessmentId;
            return result;
        }

        /// <summary>
        /// 获取指定人对该业务数据的评分结果
        /// </summary>
        /// <param name="businessDataId"></param>
        /// <returns></returns>
        public async Task<List<RiskAssessmentResultDto>> GetListCalcResultByCreatorIdAsync(Guid creatorId, string businessDataId, string busunessTypeName = null)
        {
            //获取评分计算表的评分信息
            var data = await _riskAssessmentResultRepository.GetListAsync(businessDataId, busunessTypeName, creatorId);
            // creatorId is passed in the submitter position, so this returns the detail rows that
            // person submitted for the record.
            return ObjectMapper.Map<List<RiskAssessmentResult>, List<RiskAssessmentResultDto>>(data);
        }

        /// <summary>
        /// 通过业务数据id获取对应的评分列表
        /// </summary>
        /// <param name="businessDataId"></param>
        /// <returns></returns>
        public async Task<List<RiskAssessmentResultDto>> GetListByBusinessDataIdAsync(string businessDataId, string busunessTypeName = null)
        {
            //获取评分计算表的评分信息
            var data = await _riskAssessmentResultRepository.GetListAsync(businessDataId, busunessTypeName);
            return ObjectMapper.Map<List<RiskAssessmentResult>, List<RiskAssessmentResultDto>>(data);
        }

        /// <summary>
        /// 通过条件获取评分列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<List<RiskAssessmentResultDto>> GetResultListAsync(GetResultListDto input)
        {
            //获取评分计算表的评分信息
            var data = await _riskAssessmentResultRepository.GetListAsync(input.BusinessDataId, input.BusinessTypeName, input.SubmiterId, input.RiskAssessmentId, input.RiskLatitudeId);
            return ObjectMapper.Map<List<RiskAssessmentResult>, List<RiskAssessmentResultDto>>(data);
        }

        /// <summary>
        /// Returns the current user's own calc row with its detail rows, or an empty DTO when the
        /// user has not submitted.
        /// </summary>
        public async Task<RiskAssessmentCalcResultDto> GetListByCreatorIdAsync(string businessDataId, string busunessTypeName = null)
        {
            Guid userId = CurrentUser.GetId();
            var calcResult = await _riskAssessmentCalcResultRepository.FindBySubmiterAsync(userId, businessDataId, busunessTypeName);
            if (calcResult is null)
            {
                return new RiskAssessmentCalcResultDto();
            }
            var result = new RiskAssessmentCalcResultDto()
            {
                Scope = calcResult.Scope,
                RiskRank = calcResult.RiskRankName,
                RiskRankColor = calcResult.RiskRankColor,
                SubmiterName = calcResult.SubmiterName,
                CreationTime = calcResult.CreationTime,
                SubmiterId = calcResult.SubmiterId
            };
            // The detail rows are matched on the calc row's record, type and assessment plus the
            // current user, mirroring the keys CreateAsync writes.
            var data = await _riskAssessmentResultRepository.GetListAsync(calcResult.BusinessDataId, calcResult.BusinessTypeName, userId, calcResult.RiskAssessmentId);
            result.Items = ObjectMapper.Map<List<RiskAssessmentResult>, List<RiskAssessmentResultDto>>(data);
            return result;
        }

        /// <summary>
        /// 通过业务数据id获取风险评分计算列表
        /// </summary>
        /// <param name="businessDataId"></param>
        /// <returns></returns>
        public async Task<List<RiskAssessmentCalcResultDto>> GetListCalcResultByBusinessDataIdAsync(string businessDataId, string busunessTypeName = null)
        {
            //获取评分计算表的风险等级分数
            var calcResults = await _riskAssessmentCalcResultRepository.GetListAsync(businessDataId, busunessTypeName);
            // Builds one DTO per calc row, that is one per submitter, each carrying that
            // submitter's per-dimension rows.
            List<RiskAssessmentCalcResultDto> result = new();
            if (calcResults.IsNullOrEmpty())
            {
                return result;
            }
            foreach (var item in calcResults)
            {
                // One detail query runs per calc row, so the query count grows with the number of
                // submitters.
                var data = await _riskAssessmentResultRepository.GetListAsync(item.BusinessDataId, item.BusinessTypeName, item.SubmiterId, item.RiskAssessmentId);
                result.Add(new RiskAssessmentCalcResultDto()
                {
                    Scope = item.Scope,
                    RiskRank = item.RiskRankName,
                    RiskRankColor = item.RiskRankColor,
                    SubmiterName = item.SubmiterName,
                    CreationTime = item.CreationTime,
                    SubmiterId = item.SubmiterId,
                    Items = ObjectMapper.Map<List<RiskAssessmentResult>, List<RiskAssessmentResultDto>>(data)
                });
            }
            return result;
        }

        /// <summary>
        /// 通过条件获取评分计算列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<List<RiskAssessmentCalcResultDto>> GetCalcResultListAsync(GetCalcResultListDto input)
        {
            //获取评分计算表的评分信息
            var data = await _riskAssessmentCalcResultRepository.GetListAsync(input.BusinessDataId, input.BusinessTypeName, input.SubmiterId, input.RiskAssessmentId);
            // Same pairing as GetListCalcResultByBusinessDataIdAsync, but the calc rows are first
            // filtered by the optional submitter and assessment in input.
            List<RiskAssessmentCalcResultDto> result = new();
            if (data.IsNullOrEmpty())
            {
                return result;
            }
            foreach (var item in data)
            {
                // Detail rows are keyed on the calc row's own values, not on the input filters, so
                // each DTO gets exactly its submitter's scores.
                var results = await _riskAssessmentResultRepository.GetListAsync(item.BusinessDataId, item.BusinessTypeName, item.SubmiterId, item.RiskAssessmentId);
                result.Add(new RiskAssessmentCalcResultDto()
                {
                    Scope = item.Scope,
                    RiskRank = item.RiskRankName,
                    RiskRankColor = item.RiskRankColor,
                    SubmiterName = item.SubmiterName,
                    CreationTime = item.CreationTime,
                    SubmiterId = item.SubmiterId,
                    Items = ObjectMapper.Map<List<RiskAssessmentResult>, List<RiskAssessmentResultDto>>(results)
                });
            }
            return result;
        }
    }
}
