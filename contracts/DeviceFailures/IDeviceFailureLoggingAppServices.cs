/*
 * Two failure-log contracts: one creates, reads, counts and pages logs and adds to a failure mode,
 * returning its FailureModeDto; the other returns chart line series of failure orders for an
 * optional device over a required time range.
 */
using Jalrinix.AbpExtensions.Charts.Contracts.Dataseries.Dtos;
using Jalrinix.DeviceManagement.DeviceFailures.Dtos;
using Jalrinix.DeviceManagement.FailureModes.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceFailures;

public interface IDeviceFailureLoggingAppService : IApplicationService
{
    Task<FailureModeDto> AddToFailureModeAsync(AddToFailureModeDto input);
    Task<DeviceFailureLoggingDto> CreateAsync(CreateDeviceFailureLoggingDto input);
    /// <summary>
    /// Looks a log up by the device and work order ids, not by the log's own Id.
    /// </summary>
    Task<DeviceFailureLoggingDto> GetAsync(Guid deviceId, Guid orderId);
    Task<int> GetCountOfDeviceFailureAsync(Guid deviceId, string failureModeCode);
    Task<PagedResultDto<DeviceFailureLoggingDto>> GetListAsync(GetDeviceFailureLoggingInput input);
}

public interface IDeviceFailureLoggingLookupAppService : IApplicationService
{
    Task<ListResultDto<LineDto>> GetFailureOrderStatusAsync(GetDeviceFailureLoggingRequestDto input);
}
