/*
 * Declares the service contracts for risk assessments, their latitudes, latitude scopes with
 * grading texts, and submitted results. Latitudes are listed per assessment and scopes per
 * latitude, which mirrors the nesting of the DTOs. The result service records scores and reads
 * them back in several cuts: averaged, raw or calculated, and by business record, by creator or by
 * a filter DTO. Every business-record query takes the type name as an optional argument defaulting
 * to null.
 */
using Jalrinix.DeviceManagement.RiskAssessments.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    public interface IRiskAssessmentAppService : IApplicationService
    {
        /// <summary>
        /// Takes no input; the data it seeds is decided entirely by the implementation.
        /// </summary>
        Task DataSeedAsync();
        Task<RiskAssessmentDto> CreateAsync(CreateRiskAssessmentDto input);
        Task<RiskAssessmentDto> UpdateAsync(Guid id, CreateRiskAssessmentDto input);
        Task DeleteAsync(Guid id);
        Task<RiskAssessmentDto> GetAsync(Guid id);
        Task<List<RiskAssessmentDto>> GetListAsync();
    }

    public interface IRiskLatitudeAppService : IApplicationService
    {
        Task<RiskLatitudeDto> CreateAsync(CreateRiskLatitudeDto input);
        Task<RiskLatitudeDto> UpdateAsync(Guid id, CreateRiskLatitudeDto input);
        Task DeleteAsync(Guid id);
        Task<RiskLatitudeDto> GetAsync(Guid id);
        Task<List<RiskLatitudeDto>> GetListByRiskAssessmentIdAsync(Guid riskAssessmentId);
    }

    public interface IRiskLatitudeScopeAppService : IApplicationService
    {
        Task<RiskLatitudeScopeDto> CreateAsync(CreateRiskLatitudeScopeDto input);
        Task<RiskLatitudeScopeDto> UpdateAsync(Guid id, UpdateRiskLatitudeScopeDto input);
        Task DeleteAsync(Guid id);
        /// <summary>
        /// Addresses the scope by id and returns the whole scope, gradings included, after the
        /// change.
        /// </summary>
        Task<RiskLatitudeScopeDto> AddOrupdateGradingAsync(Guid latitudeScopeId, CreateRiskLatitudeScopeGradingDto input);
        /// <summary>
        /// Takes the same DTO as the add call, which carries only a Description and no grading id.
        /// </summary>
        Task<RiskLatitudeScopeDto> DeleteGradingAsync(Guid latitudeScopeId, CreateRiskLatitudeScopeGradingDto input);
        Task<RiskLatitudeScopeDto> GetAsync(Guid id);
        Task<List<RiskLatitudeScopeDto>> GetListAsync(Guid riskLatitudeId);
        Task<List<RiskLatitudeScopeGradingDto>> GetListByLatitudeAsync(Guid latitudeId);
    }

    public interface IRiskAssessmentResultAppService : IApplicationService
    {
        Task<RiskAssessmentResultDto> CreateAsync(CreateRiskAssessmentResultDto input);
        /// <summary>
        /// The type name is optional; callers may pass only the business record id.
        /// </summary>
        Task<RiskAssessmentResultAvgDto> GetListAvgByBusinessDataIdAsync(string businessDataId, string busunessTypeName = null);
        Task<List<RiskAssessmentResultDto>> GetListCalcResultByCreatorIdAsync(Guid creatorId, string businessDataId, string busunessTypeName = null);
        Task<List<RiskAssessmentResultDto>> GetListByBusinessDataIdAsync(string businessDataId, string busunessTypeName = null);
        Task<List<RiskAssessmentResultDto>> GetResultListAsync(GetResultListDto input);
        /// <summary>
        /// Takes only the business record keys, not a creator id.
        /// </summary>
        Task<RiskAssessmentCalcResultDto> GetListByCreatorIdAsync(string businessDataId, string busunessTypeName = null);
        Task<List<RiskAssessmentCalcResultDto>> GetListCalcResultByBusinessDataIdAsync(string businessDataId, string busunessTypeName = null);
        Task<List<RiskAssessmentCalcResultDto>> GetCalcResultListAsync(GetCalcResultListDto input);
    }
}
