/*
 * Records an audit decision on a daily-maintenance order: the order is loaded with its SOP and
 * device-detail collections, approval is allowed only when those are complete, and the result plus
 * the current user's id and name are stored on the entity and saved.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.Shared;
using Volo.Abp.Domain.Repositories;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Users;

namespace Jalrinix.DeviceManagement.DeviceMainteabces;

/// <summary>
/// 日常维保工单设备审核应用服务
/// </summary>
[Authorize]
public class AuditDeviceMainteabceAppService : DeviceManagementAppService, IAuditAppService
{
    private readonly IDeviceMainteabceRepository _deviceMainteabceRepository;

    public AuditDeviceMainteabceAppService(IDeviceMainteabceRepository deviceMainteabceRepository)
    {
        _deviceMainteabceRepository = deviceMainteabceRepository;
    }

    /// <summary>
    /// 异步审核设备保修操作
    /// </summary>
    /// <param name="input">输入审核实体Dto参数</param>
    /// <returns>任务对象</returns>
    public async Task AuditAsync(AuditEntityDto input)
    {
        var deviceMainteabce = await _deviceMainteabceRepository.GetAsync(input.Id);
        // Both collections are loaded explicitly because the approval checks below read Sops and
        // Details; without this they could look empty.
        await _deviceMainteabceRepository.EnsureCollectionLoadedAsync(deviceMainteabce, x => x.Sops);
        await _deviceMainteabceRepository.EnsureCollectionLoadedAsync(deviceMainteabce, x => x.Details);
        // Only an approval is validated; any other result, such as a rejection, goes straight to
        // SetAuditState.
        if (input.Result == AuditState.Accessed)
        {
            if (deviceMainteabce.Type == DeviceMainteabceType.Daily)
            {
                if (!deviceMainteabce.TimeStrategyId.HasValue)
                    throw new UserFriendlyException(L["TimeStrategyCannotBeNull"], logLevel: LogLevel.Warning);
            }
            // Applies to every type, not just Daily: an order with no devices cannot be approved.
            if (!deviceMainteabce.Details.Any())
                throw new UserFriendlyException(L["DeviceListCannotBeNull"], logLevel: LogLevel.Warning);
            if (deviceMainteabce.Type == DeviceMainteabceType.Daily && deviceMainteabce.Sops.IsNullOrEmpty())
                throw new UserFriendlyException(L["NoSopError"], logLevel: LogLevel.Warning);
        }
        deviceMainteabce.SetAuditState(CurrentUser.GetId(), CurrentUser.UserName, input.Result, input.Remark);
        await _deviceMainteabceRepository.UpdateAsync(deviceMainteabce);
    }
}
