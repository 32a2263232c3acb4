/*
 * Declares an empty ABP module that only depends on DeviceManagementDomainModule.
 */
using Volo.Abp.Modularity;

namespace Jalrinix.DeviceManagement
{
    [DependsOn(typeof(DeviceManagementDomainModule))]
    public class DeviceManagementApplicationContractsModule : AbpModule
    {
    }
}
