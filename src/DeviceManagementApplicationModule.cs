/*
 * Wires the device-management application layer into ABP. During service configuration it
 * registers an AutoMapper object mapper and the mapping profiles for this module's context, binds
 * audit-process options from configuration, and adds an authorization handler. After every module
 * has initialized, it starts three background workers that synchronize work-order results and
 * package state and auto-affirm packages. The services in this layer find the mapper registered
 * here through the ObjectMapperContext set in their shared base class.
 */
using Jalrinix.AbpExtensions;
using Volo.Abp;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.Modularity;
using Jalrinix.AttachmentManagement;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Jalrinix.DeviceManagement.DeviceMainteabces.DailyDeviceMainteabces.Packagess;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Threading;
using Jalrinix.ExtendPropertyManagement;
using Jalrinix.AbpExtensions.BackgroundWorker;
using Jalrinix.AbpExtensions.Users.Application;
using Jalrinix.DeviceManagement.AuditProcessJobs;
using Microsoft.Extensions.Configuration;
using Jalrinix.AbpExtensions.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Jalrinix.DeviceManagement.DeviceMainteabces.Workers;

namespace Jalrinix.DeviceManagement
{
    [DependsOn(
        typeof(DeviceManagementDomainModule),
        typeof(DeviceManagementApplicationContractsModule),
        typeof(DeviceManagementAbpFlowableModule),
        typeof(HdAbpExtensionsUsersApplicationModule),
        typeof(HdAbpExtensionsPermissionsApplicationModule),
        typeof(HdAbpExtensionsBackgroundWorkerModule),
        typeof(HdAbpExtensionModule),
        typeof(AbpCachingModule),
        typeof(AbpDddApplicationModule),
        typeof(AbpAutoMapperModule),
        typeof(AbpBackgroundJobsAbstractionsModule),
        typeof(ExtendPropertyManagementApplicationModule),
        typeof(AttachmentManagementApplicationModule)
)]
    public class DeviceManagementApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // Registers a mapper keyed to this module type; without it, services whose
            // ObjectMapperContext points here would have no mapper to resolve.
            context.Services.AddAutoMapperObjectMapper<DeviceManagementApplicationModule>();

            Configure<AbpAutoMapperOptions>(options =>
            {
                // With validate set to true, AutoMapper checks the profiles in this assembly, so
                // an unmapped destination member shows up as a configuration error at startup
                // rather than at the first mapping call.
                options.AddMaps<DeviceManagementApplicationModule>(validate: true);
            });

            IConfiguration configuration = context.Services.GetConfiguration();

            // Binds the "AuditProcess" section to AuditProcessOptions; a missing section leaves
            // the options at their defaults.
            Configure<AuditProcessOptions>(configuration.GetSection("AuditProcess"));

            // Transient registration gives each resolution a new handler instance, and the
            // authorization system runs it alongside the other registered IAuthorizationHandler
            // instances.
            context.Services.AddTransient<IAuthorizationHandler, DeviceMainteabceAuthorizationHandler>();
        }

        public override void OnPostApplicationInitialization(ApplicationInitializationContext context)
        {
            // The override is synchronous, so each asynchronous worker registration is blocked on
            // with RunSync, and the three workers are added in the order shown.
            AsyncHelper.RunSync(() => context.AddBackgroundWorkerAsync<WorkOrderResultSynchronizer>());
            AsyncHelper.RunSync(() => context.AddBackgroundWorkerAsync<PackageStateSynchronizer>());
            AsyncHelper.RunSync(() => context.AddBackgroundWorkerAsync<PackageAutoAffirmBackgroundWorker>());
        }
    }
}
