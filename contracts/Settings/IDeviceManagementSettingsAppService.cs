/*
 * Contract for reading and writing two boolean settings, one for maintenance packages and one for
 * maintenance work orders, plus a parameterless TestAsync.
 */
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.Settings
{
    public interface IDeviceManagementSettingsAppService : IApplicationService
    {
        Task SetDeviceMainteabcePackageAutoAffirmAsync(bool isAutoAffirm);
        Task<bool> GetDeviceMainteabcePackageAutoAffirmAsync();
        Task SetDeviceMainteabceWorkOrderAutoBorrowAsync(bool isAutoBorrow);
        Task<bool> GetDeviceMainteabceWorkOrderAutoBorrowAsync();
        Task TestAsync();
    }
}
