/*
 * Manages risk assessment definitions per tenant: seeding defaults, creating, renaming, editing
 * and deleting them, and returning them as DTOs. Names must be unique, and CreateAsync and
 * UpdateAsync both check this through a shared repository lookup before they write. Records
 * flagged IsSystem cannot be edited or deleted. A rename is also written to the stored risk
 * assessment results that carry the old name, so those results stay in step with their definition.
 * The class-level policy covers every method, and the create, edit and delete methods each need an
 * extra permission on top of it.
 */
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.RiskAssessments.DataSeed;
using Jalrinix.DeviceManagement.RiskAssessments.Dtos;
using Jalrinix.DeviceManagement.RiskRanks.Dtos;
using Jalrinix.DeviceManagement.RiskRanks.DataSeed;

using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;
using Jalrinix.DeviceManagement.RiskRanks;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    [Authorize("RiskManagement.RiskAssessment")]
    public class RiskAssessmentAppService : DeviceManagementAppService,
        IRiskAssessmentAppService
    {
        private readonly IRiskAssessmentRepository _riskAssessmentRepository;
        private readonly IRiskAssessmentResultRepository _riskAssessmentResultRepository;
        private readonly IRiskAssessmentDataSeeder _riskAssessmentDataSeeder;
        private readonly IRiskRankDataSeeder _riskRankDataSeeder;

        public RiskAssessmentAppService(IRiskAssessmentRepository riskAssessmentRepository,
            IRiskAssessmentResultRepository riskAssessmentResultRepository,
            IRiskAssessmentDataSeeder riskAssessmentDataSeeder,
            IRiskRankDataSeeder riskRankDataSeeder)
        {
            _riskAssessmentRepository = riskAssessmentRepository;
            _riskAssessmentResultRepository = riskAssessmentResultRepository;
            _riskAssessmentDataSeeder = riskAssessmentDataSeeder;
            _riskRankDataSeeder = riskRankDataSeeder;
        }

        /// <summary>
        /// Seeds the default assessments and then the default risk ranks for the current tenant;
        /// CurrentTenant.Id is null when the call runs on the host side.
        /// </summary>
        public async Task DataSeedAsync()
        {
            await _riskAssessmentDataSeeder.SeedAsync(CurrentTenant.Id);
            await _riskRankDataSeeder.SeedAsync(CurrentTenant.Id);
        }

        [Authorize("RiskManagement.RiskAssessment.Create")]
        public async Task<RiskAssessmentDto> CreateAsync(CreateRiskAssessmentDto input)
        {
            // Runs before the insert, so a duplicate name fails with the localized NameUnique
            // message and nothing is written.
            await CheckNameExists(input.Name);
            var riskAssessment = new RiskAssessment(GuidGenerator.Create(), input.Name, input.DisplayName,
                input.Script, input.Description, false, CurrentTenant.Id);

            riskAssessment = await _riskAssessmentRepository.InsertAsync(riskAssessment);
            return MapTo(riskAssessment);
        }
        /// <summary>
        /// Throws as soon as the repository finds any record with the given name, whatever its id.
        /// Callers must skip this check when the name is unchanged, or a record would clash with
        /// itself.
        /// </summary>
        private async Task CheckNameExists(string name)
        {
            //判断Name是否已经存在，存在提示 【名称已存在】
            var result = await _riskAssessmentRepository.FindByNameAsync(name);
            if (result != null)
            {
                throw new UserFriendlyException(L["NameUnique"]);
            }
        }

        [Authorize("RiskManagement.RiskAssessment.Edit")]
        public async Task<RiskAssessmentDto> UpdateAsync(Guid id, CreateRiskAssessmentDto input)
        {
            var model = await _riskAssessmentRepository.GetAsync(id, includeDetails: false);
            if (model == null)
            {
                throw new UserFriendlyException(L["RiskAssessmentNotFound"]);
            }
            // Checked after loading and before any change, so a system record keeps both its own
            // fields and its related results untouched.
            if (model.IsSystem)
            {//系统设置不能修改
                throw new UserFriendlyException(L["RiskAssessmentProhibitEdit"]);
            }

            // Uniqueness is checked and results are renamed only when the name actually changes.
            // Resubmitting the same name therefore updates the other fields without a false clash.
            if (input.Name != model.Name)
            {
                await CheckNameExists(input.Name);

                //修改 不为系统数据 才去修改同步到 风险结果表
                var results = await _riskAssessmentResultRepository.GetListAsync(null, null, null, id);

                foreach (var item in results)
                {
                    item.SetRiskAssessmentName(input.Name);
                }
                // The batch update is skipped when the repository returns no results.
                if (results != null && results.Any()) await _riskAssessmentResultRepository.UpdateManyAsync(results);
            }

            // The definition itself is updated only after the result rows have been renamed, so a
            // failed uniqueness check leaves both untouched.
            model.Update(input.Name, input.DisplayName, input.Script, input.Description);

            model = await _riskAssessmentRepository.UpdateAsync(model);

            return MapTo(model);
        }

        [Authorize("RiskManagement.RiskAssessment.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            var riskAssessment = await _riskAssessmentRepository.GetAsync(id, includeDetails: false);

            //删除拦截
            if (riskAssessment.IsSystem)
            {//系统设置不能删除
                throw new UserFriendlyException(L["RiskAssessmentProhibitDelete"]);
            }
            // A record whose AuditState is Checking is kept without an error, so the call returns
            // normally even though nothing was deleted.
            if (riskAssessment != null && riskAssessment.AuditState != AuditState.Checking)
            {//检查中的不能删除
                await _riskAssessmentRepository.DeleteAsync(id);
            }
        }

        public async Task<RiskAssessmentDto> GetAsync(Guid id)
        {
            var result = await _riskAssessmentRepository.GetAsync(id, includeDetails: false);

            return MapTo(result);
        }

        public async Task<List<RiskAssessmentDto>> GetListAsync()
        {
            var result = await _riskAssessmentRepository.GetListAsync();

            // Maps the entire list in one call, with no paging or filtering.
            return ObjectMapper.Map<List<RiskAssessment>, List<RiskAssessmentDto>>(result);
        }

        private RiskAssessmentDto MapTo(RiskAssessment model)
        {
            return ObjectMapper.Map<RiskAssessment, RiskAssessmentDto>(model);
        }
    }
}
