/*
 * Empty ABP module that brings in ABP's DDD domain module as its dependency.
 */
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Jalrinix.DeviceManagement
{
    [DependsOn(typeof(AbpDddDomainModule))]
    public class DeviceManagementDomainModule : AbpModule
    {
    }
}
