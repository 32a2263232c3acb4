/*
 * Sets up the HTTP host on top of the application and EF Core modules, with ASP.NET Core
 * authorization whose policy provider is PermissionPolicyProvider, so each policy name is checked
 * as a permission.
 */
using Jalrinix.DeviceManagement.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrinix.DeviceManagement
{
    [DependsOn(
        typeof(DeviceManagementApplicationModule),
        typeof(DeviceManagementEntityFrameworkCoreModule))]
    public class DeviceManagementHttpApiHostModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddAuthorization();
            context.Services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
        }
    }
}
