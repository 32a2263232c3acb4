/*
 * Declares the SOP calls for device models: create, update, bind and remove a list; add, update
 * and remove its items; read one list or all of a model's lists; and page through unoccupied
 * lists.
 */
using Jalrinix.DeviceManagement.DeviceModels.Dtos;
using Jalrinix.DeviceManagement.Shared;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceModels;

public interface IDeviceModelAppService : IApplicationService
{
    Task<DeviceModelSopWithDetailDto> CreateSopAsync(CreateDeviceModelSopDto input);
    Task UpdateSopAsync(DeviceModelSopDto input);
    /// <summary>
    /// A list is always addressed by the model id together with its own list id, and the item calls
    /// take the item data or a third id for the item.
    /// </summary>
    Task BindSopAsync(Guid deviceModelId, Guid listDataId);
    Task RemoveSopAsync(Guid deviceModelId, Guid listDataId);
    Task AddSopItemAsync(Guid deviceModelId, Guid listDataId, CreateDeviceModelSopItemDto input);
    Task UpdateSopItemAsync(Guid deviceModelId, Guid listDataId, CreateDeviceModelSopItemDto input);
    Task RemoveSopItemAsync(Guid deviceModelId, Guid listDataId, Guid listDataItemId);
    Task<DeviceModelSopWithDetailDto> GetSopAsync(Guid deviceModelId, Guid listDataId);
    Task<ListResultDto<DeviceModelSopWithDetailDto>> GetSopsAsync(GetDeviceModelSopInput input);
    Task<PagedResultDto<ListDataWithDetailsDto>> GetUnoccupiedSopsAsync(FilterPagedRequestDto input);
}
