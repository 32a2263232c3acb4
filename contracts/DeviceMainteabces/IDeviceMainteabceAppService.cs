/*
 * Contract for maintenance records: create and update share CreateDeviceMainteabceDto; records are
 * read, paged, deleted, triggered, dispatched over a time window and unpublished by id, found by a
 * trigger id string, and linked to articles and an organization unit. Details are paged per record
 * and edited one at a time by detail id.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public interface IDeviceMainteabceAppService : IApplicationService
    {
        Task<DeviceMainteabceDto> CreateAsync(CreateDeviceMainteabceDto input);
        Task<DeviceMainteabceDto> UpdateAsync(Guid id, CreateDeviceMainteabceDto input);
        Task DeleteAsync(Guid id);
        Task<int> TriggerAsync(Guid id);
        Task<DeviceMainteabceDto> FindByTriggerId(string triggerId);
        Task CancelPublishAsync(Guid id);
        Task DispatchAsync(Guid id, DispatchDeviceMainteabceDto input);
        Task<DeviceMainteabceDto> GetAsync(Guid id);
        Task<PagedResultDto<DeviceMainteabceDto>> GetListAsync(GetDeviceMainteabceInput input);
        Task<DeviceMainteabceDetailDto> UpdateDeviceMainteabceDetailAsync(Guid id, UpdateDeviceMainteabceDetailDto input);
        Task<PagedResultDto<DeviceMainteabceDetailDto>> GetListDetailsAsync(GetDeviceMainteabceDetailsInput input);
        Task BindArticleAsync(Guid id, CreateDeviceMainteabceArticleDto input);
        Task UnBindArticleAsync(Guid id, Guid articleId);
        Task BindOrganizationUnitAsync(Guid id, Guid organizationUnitId);
    }
}
