/*
 * Declares the device review calls: create a review from a plan device or from device fields;
 * page, read, delete and cancel reviews; submit results; change review times; read results and
 * their SOP items; and submit a state. A separate lookup interface serves the history as chart
 * lines.
 */
using Jalrinix.AbpExtensions.Charts.Contracts.Dataseries.Dtos;
using Jalrinix.DeviceManagement.DeviceReviews.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceReviews;

public interface IDeviceReviewAppService : IApplicationService
{
    Task<DeviceReviewDto> CreateDeviceReviewByPlanDeviceAsync(Guid planDeviceId);
    Task<DeviceReviewDto> CreateAsync(CreateDeviceReviewDto input);
    Task<PagedResultDto<DeviceReviewDto>> GetListAsync(GetDeviceReviewInput input);
    Task<DeviceReviewWithDetailsDto> GetAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<DeviceReviewDto> CancellationAsync(Guid id);
    Task<DeviceReviewDto> SubmitAsync(SubmitDeviceReviewDto input);
    /// <summary>
    /// The times arrive as arguments rather than in a DTO, and the review DTO is returned.
    /// </summary>
    Task<DeviceReviewDto> UpdateReviewTimesAsync(Guid id, DateTime beginTime, DateTime endTime);
    Task<ListResultDto<DeviceReviewResultDto>> GetResultAsync(Guid id);
    Task<ListResultDto<DeviceReviewResultListDataItemDto>> GetListItemsAsync(Guid resultId);
    Task SubmitStateAsync(Guid id);
}

public interface IDeviceReviewLookupAppService : IApplicationService
{
    /// <summary>Per day, the high/middle/low risk results of the device in its confirmed reviews.</summary>
    Task<ListResultDto<LineDto>> HistoriesAsync(GetDeviceReviewHistoryRequestDto input);
}
