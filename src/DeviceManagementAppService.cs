/*
 * Base class for the module's application services: derived services get DeviceManagementResource
 * localization through L and use this module's object-mapping context.
 */
using Jalrinix.DeviceManagement.Localization;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement
{
    public abstract class DeviceManagementAppService : ApplicationService
    {
        protected DeviceManagementAppService()
        {
            LocalizationResource = typeof(DeviceManagementResource);
            ObjectMapperContext = typeof(DeviceManagementApplicationModule);
        }
    }
}
