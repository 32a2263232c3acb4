/*
 * Every 30 minutes, and once at start-up, goes through all tenants and, where the tenant's
 * DeviceMainteabcePackage.AutoAffirm setting is true, affirms the draft devices of draft
 * maintenance packages that start within a day. Each package is saved on its own after its devices
 * are checked.
 */
using System.Threading.Tasks;
using DataPipeline.Tenants;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.DailyDeviceMainteabces.Packagess;

/// <summary>
/// 日常维修工单包确认
/// </summary>
public class PackageAutoAffirmBackgroundWorker : AsyncPeriodicBackgroundWorkerBase
{
    protected IDataFilter<IMultiTenant> MultiTenantDataFilter { get; set; }
    /// <summary>
    /// Not set by the constructor; it must be assigned before DoWorkAsync runs.
    /// </summary>
    public ICurrentTenant CurrentTenant { get; set; }
    /// <inheritdoc />
    public PackageAutoAffirmBackgroundWorker(IDataFilter<IMultiTenant> dataFilter, AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory) : base(timer, serviceScopeFactory)
    {
        MultiTenantDataFilter = dataFilter;
        timer.Period = 1000 * 60 * 30;
        timer.RunOnStart = true;
    }
    [UnitOfWork]
    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
    {
        var hdTenantAppService =
            workerContext.ServiceProvider.GetRequiredService<IHdTenantAppService>();
        var tenants = await hdTenantAppService.GetListAllAsync();
        foreach (var tenant in tenants.Items)
        {
            // Scopes the setting lookup and the package query to this tenant until the iteration
            // ends.
            using var change = CurrentTenant.Change(tenant.Value);
            var affirmSetting = await workerContext.ServiceProvider.GetRequiredService<ISettingManager>().GetOrNullForCurrentTenantAsync("DeviceMainteabcePackage.AutoAffirm");
            // A missing setting counts as false; bool.Parse accepts only true or false in any
            // letter case, so other stored text throws.
            if (bool.Parse(affirmSetting ?? "false"))
            {
                Logger.LogInformation("开始获取待确认日常维保任务包");
                var packageRepository =
                    workerContext.ServiceProvider.GetRequiredService<IDeviceMainteabcePackageRepository>();
                var list = await packageRepository.GetListAsync(x => x.State == DeviceMainteabcePackageState.Draft);
                foreach(DeviceMainteabcePackage package in list)
                {
                     await packageRepository.EnsureCollectionLoadedAsync(package, x=>x.Devices);
                     foreach(DeviceMainteabcePackageDevice device in package.Devices)
                     {
                         // Affirmed only if still draft, not reversed, and beginning before this
                         // time tomorrow: at Monday 10:00 a Begin of Tuesday 09:00 passes, Tuesday
                         // 11:00 does not.
                         if (device.State == DeviceMainteabcePackageState.Draft && device.Begin <= device.End && device.Begin <= System.DateTime.Now.AddDays(1))
                         {
                             Logger.LogInformation($"确认日常维保任务{package.Id}-{device.DeviceId}");
                            package.UpdateDeviceState(device.DeviceId, DeviceMainteabcePackageState.Affirmed);
                         }
                     }
                     // Saved with autosave for every draft package, even if no device changed.
                     await packageRepository.UpdateAsync(package, true);
                }
            }
        }
    }
}
