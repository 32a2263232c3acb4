/*
 * Declares the device calls and the device category service with its DTOs. The device calls cover
 * CRUD, lookups of categories and suppliers, and SOP calls shaped like those of device models.
 * Categories form a tree through the nullable ParentId. The category DTOs reuse one create shape
 * for update and read, as the device DTOs do.
 */
using Jalrinix.DeviceManagement.Devices.Dtos;
using Jalrinix.DeviceManagement.Shared;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.Devices;

public interface IDeviceAppService : IApplicationService
{
    Task<DeviceDto> GetAsync(Guid id);
    /// <summary>
    /// Both lookups return paged LookupDto&lt;Guid?&gt; entries, whose nullable id matches the
    /// nullable CategoryId and SupplierId on a device.
    /// </summary>
    Task<PagedResultDto<LookupDto<Guid?>>> GetCategoryLookupAsync(LookupRequestDto input);
    Task<PagedResultDto<LookupDto<Guid?>>> GetSupplierLookupAsync(LookupRequestDto input);
    Task DeleteAsync(Guid id);
    Task<DeviceDto> CreateAsync(DeviceCreateDto input);
    /// <summary>
    /// The id comes as an argument because DeviceUpdateDto carries none.
    /// </summary>
    Task<DeviceDto> UpdateAsync(Guid id, DeviceUpdateDto input);
    Task<DeviceSopWithDetailDto> CreateSopAsync(CreateDeviceSopDto input);
    Task UpdateSopAsync(DeviceSopDto input);
    Task BindSopAsync(Guid deviceId, Guid listDataId);
    Task RemoveSopAsync(Guid deviceId, Guid listDataId);
    Task AddSopItemAsync(Guid deviceId, Guid listDataId, CreateDeviceSopItemDto input);
    Task UpdateSopItemAsync(Guid deviceId, Guid listDataId, CreateDeviceSopItemDto input);
    Task RemoveSopItemAsync(Guid deviceId, Guid listDataId, Guid listDataItemId);
    Task<DeviceSopWithDetailDto> GetSopAsync(Guid deviceId, Guid listDataId);
    Task<ListResultDto<DeviceSopWithDetailDto>> GetSopsAsync(GetDeviceSopInput input);
    Task<PagedResultDto<ListDataWithDetailsDto>> GetUnoccupiedSopsAsync(FilterPagedRequestDto input);
}

public interface IDeviceCategoryAppService : IApplicationService
{
    Task<PagedResultDto<DeviceCategoryDto>> GetListAsync(GetCategoriesInput input);
    Task<DeviceCategoryDto> GetAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<DeviceCategoryDto> CreateAsync(DeviceCategoryCreateDto input);
    Task<DeviceCategoryDto> UpdateAsync(Guid id, DeviceCategoryUpdateDto input);
}

public class DeviceCategoryCreateDto
{
    public string Name { get; set; }
    /// <summary>
    /// Nullable, so a category may have no parent.
    /// </summary>
    public Guid? ParentId { get; set; }
}

public class DeviceCategoryUpdateDto : DeviceCategoryCreateDto
{
}

public class DeviceCategoryDto : DeviceCategoryCreateDto
{
    public Guid Id { get; set; }
}

public class GetCategoriesInput : PagedAndSortedResultRequestDto
{
    public string FilterText { get; set; }
    /// <summary>
    /// On top of paging and sorting, GetCategoriesInput can narrow the list by FilterText and by
    /// ParentId.
    /// </summary>
    public Guid? ParentId { get; set; }
}
