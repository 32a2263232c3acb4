/*
 * Reads and writes two per-tenant boolean settings: whether device maintenance packages are
 * affirmed automatically and whether maintenance work orders borrow automatically. Values are
 * stored as the strings produced by bool.ToString and parsed back with bool.Parse, and an unset
 * value reads as false. TestAsync fetches a work list result for two fixed identifiers and
 * publishes it on the local event bus.
 */
using System.Threading.Tasks;
using Jalrinix.DeviceManagement.RiskRanks.Dtos;
using Jalrinix.WorkList.Works;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DynamicProxy;
using Volo.Abp.EventBus.Local;
using Volo.Abp.SettingManagement;

namespace Jalrinix.DeviceManagement.Settings
{
    [Authorize]
    public class DeviceManagementSettingsAppService
        : DeviceManagementAppService, IDeviceManagementSettingsAppService
    {
        private readonly ISettingManager _settingManager;

        public DeviceManagementSettingsAppService(ISettingManager settingManager)
        {
            _settingManager = settingManager;
        }

        /// <summary>
        /// 设置设备维护包自动审核
        /// </summary>
        /// <param name="isAutoAffirm"></param>
        /// <returns></returns>
        [Authorize("DeviceMainteabces.DeviceMainteabce.Edit")]
        public async Task SetDeviceMainteabcePackageAutoAffirmAsync(bool isAutoAffirm)
        {
            // Stores "True" or "False" only for the current tenant, so other tenants and the host
            // keep their own values.
            await _settingManager.SetForCurrentTenantAsync("DeviceMainteabcePackage.AutoAffirm",
            isAutoAffirm.ToString());
        }

        /// <summary>
        /// 获取设备维护包自动审核
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetDeviceMainteabcePackageAutoAffirmAsync()
        {
            var result = await _settingManager.GetOrNullForCurrentTenantAsync("DeviceMainteabcePackage.AutoAffirm");
            // An unset setting returns null, which falls back to "false". A stored "True" parses
            // to true, because bool.Parse ignores case.
            return bool.Parse(result ?? "false");
        }

        /// <summary>
        /// 设置设备保养维护包自动租用
        /// </summary>
        /// <param name="isAutoBorrow"></param>
        /// <returns></returns>
        [Authorize("DeviceMainteabces.DeviceMainteabceWorkOrder.Edit")]
        public async Task SetDeviceMainteabceWorkOrderAutoBorrowAsync(bool isAutoBorrow)
        {
            // Follows the same per-tenant string storage as the auto-affirm setting, under its own
            // key.
            await _settingManager.SetForCurrentTenantAsync("DeviceMainteabceWorkOrder.AutoBorrow",
            isAutoBorrow.ToString());
        }

        /// <summary>
        /// 获取设备维护包自动租用
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetDeviceMainteabceWorkOrderAutoBorrowAsync()
        {
            var result = await _settingManager.GetOrNullForCurrentTenantAsync("DeviceMainteabceWorkOrder.AutoBorrow");
            // Handled the same way: if the value is missing, false is returned.
            return bool.Parse(result ?? "false");
        }

        [Authorize("DeviceMainteabces.DeviceMainteabceWorkOrder.Edit")]
        public async Task TestAsync()
        {
            // Both services are resolved lazily on first use, so the constructor depends only on
            // the setting manager.
            ILocalEventBus localEventBus = LazyServiceProvider.LazyGetRequiredService<ILocalEventBus>();
            var workListAppService = LazyServiceProvider.LazyGetRequiredService<IWorkListManagementAppService>();

            var eventData = await workListAppService.GetWorkListResultAsync("52F31157-5AC0-3FF6-9FF3-3A0A90164BC1", "061A60A9-3B22-DC05-281B-3A0A90143208");
            // The event is published only when a result comes back; if the lookup returns null,
            // nothing happens.
            if (eventData != null)
            {
                Logger.LogInformation("本地发布结果！");
                await localEventBus.PublishAsync(eventData);
            }

        }
    }
}
