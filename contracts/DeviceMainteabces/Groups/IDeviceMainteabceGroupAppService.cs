/*
 * Contract for maintenance groups: create, update, get, page and delete by id, plus dispatch with
 * per-member times and a re-audit of one group by its id.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Groups.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Groups
{
    public interface IDeviceMainteabceGroupAppService : IApplicationService
    {
        Task<DeviceMainteabceGroupDto> CreateAsync(DeviceMainteabceGroupCreateDto input);
        Task DeleteAsync(Guid id);
        Task<DeviceMainteabceGroupDto> UpdateAsync(Guid id, DeviceMainteabceGroupUpdateDto input);
        Task<DeviceMainteabceGroupDto> GetAsync(Guid id);
        Task<PagedResultDto<DeviceMainteabceGroupDto>> GetListAsync(GetDeviceMainteabceGroupListDto input);
        Task DispatchAsync(EditTimesAndDispatchDto input);
        Task ReAuditAsync(Guid deviceMainteabceGroupId);
    }
}
