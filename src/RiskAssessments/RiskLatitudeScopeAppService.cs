/*
 * Manages risk latitude scopes, which are numeric scope values under a latitude, each with a set
 * of grading descriptions. Create and update reject a scope value that another scope under the
 * same latitude already uses, through CheckScopeExists. Update rejects duplicate gradings and
 * passes the full grading list to the entity. Delete goes ahead only while the parent risk
 * assessment is not yet audited. The read methods map entities to DTOs, and one of them flattens
 * every grading into its own row tagged with its scope.
 */
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.RiskAssessments.Dtos;
using Microsoft.AspNetCore.Authorization;
using NUglify.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    [Authorize("RiskManagement.RiskAssessment.RiskLatitudeScope")]
    public class RiskLatitudeScopeAppService : DeviceManagementAppService, IRiskLatitudeScopeAppService
    {
        private readonly IRiskLatitudeRepository _riskLatitudeRepository;
        private readonly IRiskAssessmentRepository _riskAssessmentRepository;
        private readonly IRiskLatitudeScopeRepository _riskLatitudeScopeRepository;

        public RiskLatitudeScopeAppService(
            IRiskLatitudeRepository riskLatitudeRepository,
            IRiskAssessmentRepository riskAssessmentRepository,
            IRiskLatitudeScopeRepository riskLatitudeScopeRepository)

        {
            _riskLatitudeRepository = riskLatitudeRepository;
            _riskAssessmentRepository = riskAssessmentRepository;
            _riskLatitudeScopeRepository = riskLatitudeScopeRepository;
        }


        [Authorize("RiskManagement.RiskAssessment.RiskLatitudeScope.Create")]
        public async Task<RiskLatitudeScopeDto> CreateAsync(CreateRiskLatitudeScopeDto input)
        {

            // GetAsync throws when the latitude does not exist, so a scope cannot be created under
            // a missing latitude. The latitude's name is copied onto the new scope.
            var latitude = await _riskLatitudeRepository.GetAsync(input.LatitudeId);


            // The uniqueness check runs before the entity is built, so a rejected value creates
            // nothing.
            await CheckScopeExists(input.LatitudeId, (decimal)input.Scope);

            var model = new RiskLatitudeScope(
              GuidGenerator.Create(),
              (decimal)input.Scope,
              input.LatitudeId,
              latitude.Name,
              input.Description,
              CurrentTenant.Id
              );


            // Gradings are optional; null input creates a scope with none. Each string is added
            // through AddGrading.
            if (input.RiskLatitudeScopeGradings != null)
            {
                foreach (var grading in input.RiskLatitudeScopeGradings)
                {
                    model.AddGrading(grading);
                }
            }


            // The second argument saves at once, so the scope is written before it is mapped and
            // returned.
            model = await _riskLatitudeScopeRepository.InsertAsync(model, true);

            return MapTo(model);
        }


        /// <summary>
        /// Any existing scope with the same latitude and value causes a localized error; the check
        /// covers scopes under that latitude only.
        /// </summary>
        private async Task CheckScopeExists(Guid latitudeId, decimal scope)
        {
            var item = await _riskLatitudeScopeRepository.FindByScopeAsync(latitudeId, scope);

            if (item != null)
            {

                throw new UserFriendlyException(L["RiskLatitudeScopeExists"]);
            }
        }

        [Authorize("RiskManagement.RiskAssessment.RiskLatitudeScope.Edit")]
        public async Task<RiskLatitudeScopeDto> UpdateAsync(Guid id, UpdateRiskLatitudeScopeDto input)
        {

            var model = await _riskLatitudeScopeRepository.FindAsync(id);

            if (model == null)
            {

                throw new UserFriendlyException(L["RiskLatitudeScopeNotFound"]);
            }

            var latitude = await _riskLatitudeRepository.GetAsync(model.LatitudeId);

            // The check runs only when the value changes, so saving a scope with its own current
            // value does not match itself and fail.
            if (model.Scope != input.Scope)
            {
                await CheckScopeExists(model.LatitudeId, (decimal)input.Scope);
            }

            var gradings = new List<RiskLatitudeScopeGrading>();
            if (input.RiskLatitudeScopeGradings != null)
            {
                // Gradings are plain strings grouped by equality, so for example two "Low" entries
                // are rejected before anything is changed.
                var duplicate = input.RiskLatitudeScopeGradings.GroupBy(t => t).Where(t => t.Count() > 1).FirstOrDefault();
                if (duplicate != null)
                {
                    throw new UserFriendlyException(L["RiskLatitudeScopeGradingsExists"]);
                }

                foreach (var grading in input.RiskLatitudeScopeGradings)
                {
                    gradings.Add(new RiskLatitudeScopeGrading(model.Id, grading));
                }
            }
            // When the input has no gradings, an empty list is passed here.
            model.SetGrading(gradings);
            model.Update((decimal)input.Scope, input.Description);

            return MapTo(model);
        }


        [Authorize("RiskManagement.RiskAssessment.RiskLatitudeScope.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            var model = await _riskLatitudeScopeRepository.FindAsync(id);
            if (model == null)
            {
                throw new UserFriendlyException(L["RiskLatitudeScopeNotFound"]);
            }

            var latitude = await _riskLatitudeRepository.GetAsync(model.LatitudeId);

            var riskAssessment = await _riskAssessmentRepository.GetAsync(latitude.RiskAssessmentId);
            // The scope is deleted only while the assessment is not audited. For an audited
            // assessment the call returns without an error and without deleting.
            if (riskAssessment != null && riskAssessment.AuditState != AuditState.Audited)
            {

                // Gradings are cleared on the entity before the repository delete.
                model.SetGrading(null);
                await _riskLatitudeScopeRepository.DeleteAsync(id);
            }


        }

        [Authorize("RiskManagement.RiskAssessment.RiskLatitudeScopeGrading.Create")]
        public async Task<RiskLatitudeScopeDto> AddOrupdateGradingAsync(Guid latitudeScopeId, CreateRiskLatitudeScopeGradingDto input)
        {
            var item = await _riskLatitudeScopeRepository.FindAsync(latitudeScopeId);
            if (item == null)
            {
                throw new UserFriendlyException(L["RiskLatitudeScopeNotFound"]);
            }


            // The grading is added by its description on the loaded scope, and the updated scope
            // is returned.
            item.AddGrading(input.Description);

            return MapTo(item);
        }


        [Authorize("RiskManagement.RiskAssessment.RiskLatitudeScopeGrading.Delete")]
        public async Task<RiskLatitudeScopeDto> DeleteGradingAsync(Guid latitudeScopeId, CreateRiskLatitudeScopeGradingDto input)
        {
            var item = await _riskLatitudeScopeRepository.FindAsync(latitudeScopeId);
            if (item == null)
            {

                throw new UserFriendlyException(L["RiskLatitudeScopeNotFound"]);
            }

            item.RemoveGrading(input.Description);

            return MapTo(item);
        }

        public async Task<RiskLatitudeScopeDto> GetAsync(Guid id)
        {
            var model = await _riskLatitudeScopeRepository.FindAsync(id);
            return MapTo(model);
        }

        public async Task<List<RiskLatitudeScopeDto>> GetListAsync(Guid riskLatitudeId)
        {
            var scopes = await _riskLatitudeScopeRepository.GetListAsync(riskLatitudeId);
            return ObjectMapper.Map<List<RiskLatitudeScope>, List<RiskLatitudeScopeDto>>(scopes);
        }


        /// <summary>
        /// Gives one row per grading rather than per scope. Example: a scope of 3 with gradings A
        /// and B gives two rows, both with Scope 3 and the same LatitudeScopeId. Scopes without
        /// gradings add no rows.
        /// </summary>
        public async Task<List<RiskLatitudeScopeGradingDto>> GetListByLatitudeAsync(Guid latitudeId)
        {
            var data = await _riskLatitudeScopeRepository.GetListAsync(latitudeId);
            var result = new List<RiskLatitudeScopeGradingDto>();
            data.ForEach(item =>
            {

                item.RiskLatitudeScopeGradings.ForEach(grading =>
                {
                    var gradingDto = new RiskLatitudeScopeGradingDto()
                    {
                        Scope = item.Scope,
                        LatitudeScopeId = item.Id,
                        Description = grading.Description
                    };
                    result.Add(gradingDto);
                });


            });

            return result;
        }


        private RiskLatitudeScopeDto MapTo(RiskLatitudeScope model)
        {
            return ObjectMapper.Map<RiskLatitudeScope, RiskLatitudeScopeDto>(model);
        }
    }
}
