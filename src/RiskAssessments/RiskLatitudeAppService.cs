/*
 * Maintains the dimensions of a risk assessment; each dimension's name is what the assessment
 * script refers to in square brackets when scores are substituted. Create, update and delete all
 * refuse to work on dimensions of an assessment marked IsSystem. A name must be unique within its
 * assessment, checked through CheckNameExists on create and on rename. A rename also rewrites the
 * dimension name copied into stored assessment result rows and scope rows so they stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.DeviceManagement.RiskAssessments.Dtos;
using Jalrinix.DeviceManagement.RiskAssessments;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Users;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    /// <summary>
    /// 风险评估维度应用层实现类
    /// </summary>
    [Authorize("RiskManagement.RiskAssessment.RiskLatitude")]
    public class RiskLatitudeAppService : DeviceManagementAppService, IRiskLatitudeAppService
    {

        /// <summary>
        /// 风险维度仓储类
        /// </summary>
        private readonly IRiskLatitudeRepository _riskLatitudeRepository;

        /// <summary>
        /// Used only when renaming, to update the dimension name stored in result rows.
        /// </summary>
        private readonly IRiskAssessmentResultRepository _riskAssessmentResultRepository;

        /// <summary>
        /// Used only when renaming, to update the dimension name stored in scope rows.
        /// </summary>
        private readonly IRiskLatitudeScopeRepository _riskLatitudeScopeRepository;

        private readonly IRiskAssessmentRepository _riskAssessmentRepository;

        /// <summary>
        /// 构造函数
        /// </summary>
        public RiskLatitudeAppService(
            IRiskLatitudeRepository riskLatitudeRepository,
            IRiskAssessmentRepository riskAssessmentRepository,
            IRiskAssessmentResultRepository riskAssessmentResultRepository,
            IRiskLatitudeScopeRepository riskLatitudeScopeRepository)
        {
            _riskLatitudeRepository = riskLatitudeRepository;
            _riskAssessmentResultRepository = riskAssessmentResultRepository;
            _riskLatitudeScopeRepository = riskLatitudeScopeRepository;
            _riskAssessmentRepository = riskAssessmentRepository;
        }

        /// <summary>
        /// 创建维度
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("RiskManagement.RiskAssessment.RiskLatitude.Create")]
        public async Task<RiskLatitudeDto> CreateAsync(CreateRiskLatitudeDto input)
        {

            // The uniqueness check runs before the system check, so a duplicate name is reported
            // even for a system assessment.
            await CheckNameExists(input.Name, input.RiskAssessmentId);

            //检查是否是系统数据，系统数据不能创建对应的维度信息
            var riskAssessment = await _riskAssessmentRepository.GetAsync(input.RiskAssessmentId);
            if (riskAssessment.IsSystem)
            {
                throw new UserFriendlyException(L["RiskAssessmentProhibitCreate"]);
            }

            var result = new RiskLatitude(GuidGenerator.Create(),
                input.Name, input.FullName,
                input.RiskAssessmentId,
                input.Description, CurrentTenant.Id
                );
            // The inserted entity returned by the repository is what gets mapped back to the
            // caller.
            result = await _riskLatitudeRepository.InsertAsync(result);
            return MapTo(result);
        }

        /// <summary>
        /// Throws when a dimension with this name already exists in the same assessment; names in
        /// other assessments do not conflict.
        /// </summary>
        private async Task CheckNameExists(string name, Guid riskAssessmentId)
        {
            var model = await _riskLatitudeRepository.FindByNameAsync(name, riskAssessmentId);
            if (model != null)
            {
                throw new UserFriendlyException("名称必须唯一");
            }
        }

        /// <summary>
        ///  修改维度
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("RiskManagement.RiskAssessment.RiskLatitude.Edit")]
        public async Task<RiskLatitudeDto> UpdateAsync(Guid id, CreateRiskLatitudeDto input)
        {
            var model = await _riskLatitudeRepository.GetAsync(id);
            if (model == null)
            {
                throw new UserFriendlyException("风险评估定义维度不存在");
            }

            //检查是否是系统数据，系统数据不能编辑对应的维度信息
            var riskAssessment = await _riskAssessmentRepository.GetAsync(model.RiskAssessmentId);
            if (riskAssessment.IsSystem)
            {
                throw new UserFriendlyException(L["RiskAssessmentProhibitEdit"]);
            }

            //判断名称有无改变
            if (model.Name != input.Name)
            {
                // The check only runs when the name actually changes, so saving a dimension under
                // its current name does not collide with itself.
                await CheckNameExists(input.Name, model.RiskAssessmentId);
                //名称改变需要更改评估结果表和计算区间名称
                var assessmentResults = await _riskAssessmentResultRepository.GetListAsync(riskLatitudeId: id);
                // Every result row that referenced this dimension gets the new name, keeping
                // copies consistent with the dimension.
                foreach (var assessmentResult in assessmentResults)
                {
                    assessmentResult.SetRiskLatitudeName(input.Name);
                }
                // Bulk update is skipped when no result row references the dimension.
                if (assessmentResults is not null && assessmentResults.Any())
                {
                    await _riskAssessmentResultRepository.UpdateManyAsync(assessmentResults);
                }

                // Scope rows for this dimension carry their own copy of its name and are renamed
                // the same way.
                var latitudeScopes = await _riskLatitudeScopeRepository.GetListAsync(id);
                foreach (var latitudeScope in latitudeScopes)
                {
                    latitudeScope.SetRiskLatitudeName(input.Name);
                }
                if (latitudeScopes is not null && latitudeScopes.Any())
                {
                    await _riskLatitudeScopeRepository.UpdateManyAsync(latitudeScopes);
                }

            }
            // Name, full name and description are applied to the entity after the dependent rows,
            // then the updated entity is mapped and returned.
            model.Update(input.Name, input.FullName, input.Description);
            return MapTo(model);
        }

        /// <summary>
        /// 删除维度数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorize("RiskManagement.RiskAssessment.RiskLatitude.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            var model = await _riskLatitudeRepository.GetAsync(id);

            //检查是否是系统数据，系统数据不能删除对应的维度信息
            var riskAssessment = await _riskAssessmentRepository.GetAsync(model.RiskAssessmentId, false);
            if (riskAssessment.IsSystem)
            {
                throw new UserFriendlyException(L["RiskAssessmentProhibitDelete"]);
            }

            // Deletion happens only while the parent assessment is not in the Approved audit
            // state; otherwise the call returns without deleting and without an error.
            if (model != null && riskAssessment.AuditState != Audits.AuditState.Approved)
            {
                await _riskLatitudeRepository.DeleteAsync(id);
            }
        }

        /// <summary>
        /// 获取维度数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<RiskLatitudeDto> GetAsync(Guid id)
        {
            var entity = await _riskLatitudeRepository.FindAsync(id);
            // FindAsync is used here, so an unknown id is passed to MapTo instead of raising the
            // repository's not-found error.
            return MapTo(entity);
        }

        /// <summary>
        /// 获取维度数据
        /// </summary>
        /// <param name="riskAssessmentId">风险管理ID</param>
        /// <returns></returns>
        public async Task<List<RiskLatitudeDto>> GetListByRiskAssessmentIdAsync(Guid riskAssessmentId)
        {
            // Returns every dimension belonging to the given assessment.
            var data = await _riskLatitudeRepository.GetListAsync(riskAssessmentId);
            return ObjectMapper.Map<List<RiskLatitude>, List<RiskLatitudeDto>>(data);
        }

        private RiskLatitudeDto MapTo(RiskLatitude model)
        {
            return ObjectMapper.Map<RiskLatitude, RiskLatitudeDto>(model);
        }
    }

}
