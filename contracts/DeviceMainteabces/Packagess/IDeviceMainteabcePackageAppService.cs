/*
 * Declares the package calls: a filtered page, get by id, an update of device rows, an affirm step
 * and delete; update and affirm return the package DTO.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Packagess
{
    public interface IDeviceMainteabcePackageAppService : IApplicationService
    {
        Task<PagedResultDto<DeviceMainteabcePackageDto>> GetListAsync(DeviceMainteabcePackageRequestDto input);
        Task<DeviceMainteabcePackageDto> UpdateAsync(DeviceMainteabcePackageUpdateDto input);
        Task<DeviceMainteabcePackageDto> AffirmAsync(Guid packageId);
        Task DeleteAsync(Guid id);
        Task<DeviceMainteabcePackageDto> GetAsync(Guid id);
    }
}
