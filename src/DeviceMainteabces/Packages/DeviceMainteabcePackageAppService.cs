/*
 * Application service, open only to authorized callers, for maintenance packages: paged listing,
 * reading one, editing device schedules, confirming and deleting. Every returned package passes
 * through MapDto. MapDto maps the entity, then attaches the definition's SOP list and each
 * device's info from the definition details. Update, confirm and delete all refuse a package that
 * is not in state 未下发. Update and confirm move the devices they touch to 未执行.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Threading;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Packages;

[Authorize]
public class DeviceMainteabcePackageAppService : DeviceManagementAppService, IDeviceMainteabcePackageAppService
{
    private readonly IDeviceMainteabceManager _deviceMainteabceManager;
    private readonly IDeviceMainteabceRepository _deviceMainteabceRepository;
    private readonly IDeviceMainteabcePackageRepository _deviceMainteabcePackageRepository;
    private readonly IDeviceMainteabceWorkOrderManager _deviceMainteabceWorkOrderManager;

    public DeviceMainteabcePackageAppService(IDeviceMainteabceManager deviceMainteabceManager,
        IDeviceMainteabceRepository deviceMainteabceRepository,
        IDeviceMainteabcePackageRepository deviceMainteabcePackageRepository,
        IDeviceMainteabceWorkOrderManager deviceMainteabceWorkOrderManager)
    {
        _deviceMainteabceManager = deviceMainteabceManager;
        _deviceMainteabceRepository = deviceMainteabceRepository;
        _deviceMainteabcePackageRepository = deviceMainteabcePackageRepository;
        _deviceMainteabceWorkOrderManager = deviceMainteabceWorkOrderManager;
    }


    /// <summary>
    /// The list and the count use the same filters, but only the list is paged, so TotalCount is
    /// the number of all matching packages.
    /// </summary>
    public async Task<PagedResultDto<DeviceMainteabcePackageDto>> GetListAsync(DeviceMainteabcePackageRequestDto input)
    {
        var items = await _deviceMainteabcePackageRepository.GetListAsync(
            input.Filter, input.State, input.OrganizationUnitId, input.SystemTypeId, input.DeviceInstanceModelId,
            input.Sorting, input.SkipCount, input.MaxResultCount);
        var count = await _deviceMainteabcePackageRepository.GetCountAsync(
            input.Filter, input.State, input.OrganizationUnitId, input.SystemTypeId, input.DeviceInstanceModelId);

        var dtos = new List<DeviceMainteabcePackageDto>();

        foreach (var item in items)
        {
            dtos.Add(MapDto(item));
        }

        return new PagedResultDto<DeviceMainteabcePackageDto>(count, dtos);
    }

    /// <summary>
    /// MapDto blocks on GetListDataAsync through AsyncHelper.RunSync, one lookup per package, so a
    /// page of n packages makes n lookups in sequence.
    /// </summary>
    private DeviceMainteabcePackageDto MapDto(DeviceMainteabcePackage item)
    {
        var dto = ObjectMapper.Map<DeviceMainteabcePackage, DeviceMainteabcePackageDto>(item);
        var listDataWithDetails = AsyncHelper.RunSync(() =>
            _deviceMainteabceManager.GetListDataAsync(item.DeviceMainteabceId));
        dto.Mainteabce.Sops = ObjectMapper.Map<WorkList.ListDefine.ListDataWithDetails,
            WorkList.ListDefine.ListDataWithDetailsDto>(listDataWithDetails);
        // Each device DTO takes DeviceInfos from the first definition detail with the same
        // DeviceId, or null when none matches. DeviceInfos is left as mapped when Details is null
        // or empty.
        dto.Devices.ForEach(x =>
        {
            if (item.Mainteabce is { Details: not null } && !item.Mainteabce.Details.IsNullOrEmpty())
            {
                x.DeviceInfos = item.Mainteabce.Details.FirstOrDefault(d => d.DeviceId == x.DeviceId)?.GetDeviceInfo();
            }
        });
        return dto;
    }

    /// <summary>
    /// Each input device is either removed from the package, or rescheduled with a new range and
    /// group and set to 未执行. Devices not named in the input are left as they are.
    /// </summary>
    public async Task<DeviceMainteabcePackageDto> UpdateAsync(DeviceMainteabcePackageUpdateDto input)
    {
        var pkg = await _deviceMainteabcePackageRepository.GetAsync(input.PackageId);
        if (pkg.State != DeviceMainteabcePackageState.未下发)
        {
            throw new UserFriendlyException("不可以重复修改哦");
        }

        foreach (var dev in input.Devices)
        {
            if (dev.IsDeleted)
            {
                pkg.RemoveDevice(dev.DeviceId);
            }
            else
            {
                // An equal begin and end is rejected as well. The loop stops at the first bad
                // device, after earlier devices have already been changed on the in-memory
                // package.
                if (dev.Begin >= dev.End)
                {
                    throw new UserFriendlyException(L["StartCannotLaterThanEnd"]);
                }

                pkg.UpdateDevice(dev.DeviceId, dev.Begin, dev.End, dev.Group);
                pkg.UpdateDeviceState(dev.DeviceId, DeviceMainteabcePackageState.未执行);
            }
        }


        // The entity returned by the repository is what gets mapped, so the DTO shows the saved
        // state.
        pkg = await _deviceMainteabcePackageRepository.UpdateAsync(pkg);

        return MapDto(pkg);
    }

    public async Task<DeviceMainteabcePackageDto> AffirmAsync(Guid packageId)
    {
        var pkg = await _deviceMainteabcePackageRepository.GetAsync(packageId);
        if (pkg.State != DeviceMainteabcePackageState.未下发)
        {
            throw new UserFriendlyException("已经确认过了");
        }

        // The device collection is loaded explicitly before it is iterated.
        await _deviceMainteabcePackageRepository.EnsureCollectionLoadedAsync(pkg, x => x.Devices);

        foreach (var pkgDevice in pkg.Devices)
        {
            // Only devices still in 未下发 are checked and moved to 未执行; devices in any other state,
            // such as 已作废, keep their state.
            if (pkgDevice.State == DeviceMainteabcePackageState.未下发)
            {
                if (pkgDevice.Begin >= pkgDevice.End)
                {
                    throw new UserFriendlyException(L["StartCannotLaterThanEnd"]);
                }

                pkg.UpdateDeviceState(pkgDevice.DeviceId, DeviceMainteabcePackageState.未执行);
            }
        }

        pkg = await _deviceMainteabcePackageRepository.UpdateAsync(pkg);
        return MapDto(pkg);
    }

    public async Task DeleteAsync(Guid id)
    {
        var pkg = await _deviceMainteabcePackageRepository.GetAsync(id);
        await _deviceMainteabcePackageRepository.EnsureCollectionLoadedAsync(pkg, x => x.Devices);
        // Deletion needs the package in 未下发 and every device in 未下发 or 已作废. For example, a single
        // device in 执行中 blocks the delete.
        if (pkg.State != DeviceMainteabcePackageState.未下发 ||
            pkg.Devices.Any(x => x.State != DeviceMainteabcePackageState.未下发 && x.State != DeviceMainteabcePackageState.已作废))
        {
            throw new UserFriendlyException("当前状态不允许删除");
        }

        await _deviceMainteabcePackageRepository.DeleteAsync(id);
    }

    /// <summary>
    /// Reads one package by id and returns it through the same MapDto enrichment as the list.
    /// </summary>
    public async Task<DeviceMainteabcePackageDto> GetAsync(Guid id)
    {
        var pkg = await _deviceMainteabcePackageRepository.GetAsync(id);
        return MapDto(pkg);
    }
}
