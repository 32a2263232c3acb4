/*
 * Declares two services. The failure mode service has create, update, delete, get, a paged list
 * and a per-device list keyed by device code. The failure reason service has the same writes and a
 * plain list per mode.
 */
using Jalrinix.DeviceManagement.FailureModes.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.FailureModes;

public interface IFailureModeAppService : IApplicationService
{
    Task<FailureModeDto> CreateAsync(CreateFailureModeDto input);
    Task<FailureModeDto> UpdateAsync(Guid id, UpdateFailureModeDto input);
    Task DeleteAsync(Guid id);
    Task<FailureModeDto> GetAsync(Guid id);
    Task<PagedResultDto<FailureModeDto>> GetListAsync(GetFailureModeInput input);
    Task<ListResultDto<FailureModeWithDetailsDto>> GetListByDeviceAsync(string deviceCode);
}

public interface IFailureReasonAppService : IApplicationService
{
    Task<FailureReasonDto> CreateAsync(CreateFailureReasonDto input);
    Task<FailureReasonDto> UpdateAsync(Guid id, UpdateFailureReasonDto input);
    Task DeleteAsync(Guid id);
    Task<FailureReasonDto> GetAsync(Guid id);
    /// <summary>
    /// Returns a bare List, not a ListResultDto or a page.
    /// </summary>
    Task<List<FailureReasonDto>> GetListAsync(GetFailureReasonListInput input);
}
