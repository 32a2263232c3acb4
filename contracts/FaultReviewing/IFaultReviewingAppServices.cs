/*
 * Declares the fault review services. The first handles evaluations and their executions,
 * including a workflow callback. The second handles the reviews themselves: looked up by order,
 * created, scored, given measures, listed and grouped by tree node. The third returns statistics
 * as chart lines.
 */
using Jalrinix.AbpExtensions.Charts.Contracts.Dataseries.Dtos;
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.DeviceManagement.FaultReviewing.Dtos;
using Jalrinix.DeviceManagement.FaultReviewing.RecoverActions;
using Jalrinix.DeviceManagement.FaultReviewing.Risks.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.FaultReviewing;

public interface IFaultEvaluationAppService : IApplicationService
{
    Task<FaultEvaluationDto> UpdateOrCreateAsync(FaultEvaluationCreateOrUpdateDto input);
    /// <summary>
    /// Adding an execution returns the whole evaluation, not the new execution.
    /// </summary>
    Task<FaultEvaluationDto> CreateFaultEvaluationExecutionAsync(FaultEvaluationExecutionCreateDto input);
    Task<FaultEvaluationExecutionDto> SetFaultEvaluationExecutionOrderAsync(FaultEvaluationExecutionSetOrderDto input);
    Task<FaultEvaluationExecutionDto> CompleteFaultEvaluationExecutionOrderAsync(FaultEvaluationExecutionCompleteDto input);
    /// <summary>Callback of the workflow server; BusinessId is the execution's id.</summary>
    Task WorkflowCallbackAsync(ProcessCallbackRequestDto input);
}

public interface IDeviceFaultReviewAppService : IApplicationService
{
    /// <summary>
    /// Finds a review by its OrderId.
    /// </summary>
    Task<DeviceFaultReviewDto> GetByOrderIdAsync(Guid orderId);
    Task<DeviceFaultReviewDto> CreateAsync(DeviceFaultReviewCreateDto input);
    /// <summary>
    /// Returns nothing, while SubmitMeasureAsync returns the review DTO.
    /// </summary>
    Task SubmitRpnAsync(SubmitRpnDto input);
    Task<DeviceFaultReviewDto> SubmitMeasureAsync(SubmitMeasureDto input);
    Task<PagedResultDto<DeviceFaultReviewDto>> GetListAsync(DeviceFaultReviewRequestDto input);
    Task<ListResultDto<TreeWithDeviceFaultReviewsDto>> GetTreeWithDeviceFaultReviewsAsync(Guid treeNodeId);
}

public interface IDeviceFaultReviewLookupAppService : IApplicationService
{
    /// <summary>
    /// All three statistics calls share GetFaultStatisticsRequestInput and return LineDto series.
    /// </summary>
    Task<ListResultDto<LineDto>> GetDeviceFaultStatisticsByFailureModeAsync(GetFaultStatisticsRequestInput input);
    Task<ListResultDto<LineDto>> GetDeviceFaultStatisticsByRiskRankAsync(GetFaultStatisticsRequestInput input);
    Task<ListResultDto<LineDto>> GetTreeNodeRiskLevelAsync(GetFaultStatisticsRequestInput input);
}
