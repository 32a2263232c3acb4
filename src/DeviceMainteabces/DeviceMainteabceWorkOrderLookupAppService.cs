/*
 * Serves read-only lookups for device maintenance: a slim option list of maintenance records, a
 * preview of the work orders those records would produce, and work order statistics scoped by
 * organization unit. Each method reads through the injected repositories or manager, maps what it
 * gets into DTOs and returns them without saving anything. The statistics method also asks the
 * user service for the caller's organization units, so it depends on an authenticated current
 * user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos.Lookup;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.WorkList.ListDefine;
using Jalrinix.Utility.Date;
using DataPipeline.Application.Contracts.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Hosting;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Jalrinix.DeviceManagement.DeviceMainteabces;

/// <summary>
/// With no policy named, the attribute only requires an authenticated caller.
/// </summary>
[Authorize]
public class DeviceMainteabceWorkOrderLookupAppService(
    IDeviceMainteabceRepository deviceMainteabceRepository,
    IDeviceMainteabceWorkOrderManager deviceMainteabceWorkOrderManager,
    IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrderRepository,
    IHdUserAppService hdUserAppService) : DeviceManagementAppService, IDeviceMainteabceWorkOrderLookupAppService
{
    private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrderRepository = deviceMainteabceWorkOrderRepository;

    private readonly IDeviceMainteabceRepository _deviceMainteabceRepository = deviceMainteabceRepository;

    private readonly IDeviceMainteabceWorkOrderManager _deviceMainteabceWorkOrderManager = deviceMainteabceWorkOrderManager;

    private readonly IHdUserAppService _userAppService = hdUserAppService;
    
    /// <summary>
    /// 获取设备保养列表
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ListResultDto<DeviceMainteabceSelectOptionDto>> GetDevicesMainteabceForSelectAsync(GetDeviceMainteabceInput input)
    {
        // Every filter and the sort order go to the repository as given. No skip or take is
        // passed, so all matching records come back.
        var deviceMainteabces = await _deviceMainteabceRepository.GetListAllAsync(
            input.Filter,
            input.OrganizationUnitId,
            input.SystemTypeId,
            input.DeviceInstanceModelId,
            input.Type,
            input.AuditState,
            input.HasGroupId,
            input.DeviceMainteabceGroupId,
            input.DevicePosition,
            input.DeviceOrganizationUnit,
            input.Sorting);

        // Only Id, Name and Description are projected, which keeps the option list small.
        var result = deviceMainteabces.Select(x => new DeviceMainteabceSelectOptionDto
        {
            Id = x.Id,
            Name = x.Name,
            Description = x.Description
        }).ToList();
        
        return new ListResultDto<DeviceMainteabceSelectOptionDto>(result);
    }

    /// <summary>
    /// 保养预览
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ListResultDto<DeviceMainteabceWorkOrderWithListDataDto>> GetPreviewAsync(PreviewRequestDto input)
    {
        var result = new List<DeviceMainteabceWorkOrderWithListDataDto>();

        List<DeviceMainteabce> deviceMainteabces = [];
        // A specific record id wins over the other filters, and only that record is previewed.
        // GetAsync is used, so an unknown id raises an error instead of yielding an empty preview.
        if (input.DeviceMainteabceId != null)
        {
            var deviceMainteabce = await _deviceMainteabceRepository.GetAsync(input.DeviceMainteabceId.Value);
            deviceMainteabces.Add(deviceMainteabce);
        }
        else
        {
            // Without an id, the preview covers released records of the Group type that match the
            // filter, organization unit and system type.
            deviceMainteabces = await _deviceMainteabceRepository.GetListAllAsync(input.Filter,
                input.OrganizationUnitId,
                input.SystemTypeId,
                input.DeviceMainteabceId,
                DeviceMainteabceType.Group,
                AuditState.Released);
        }

        // One unsaved order per record, as dispatching the record would make it.
        result.AddRange(deviceMainteabces.Select(x => new DeviceMainteabceWorkOrderWithListDataDto
        {
            WorkOrder = ObjectMapper.Map<DeviceMainteabceWorkOrder, DeviceMainteabceWorkOrderDto>(_deviceMainteabceWorkOrderManager.NewWorkOrder(x))
        }));

        // After mapping, each preview order's state is overwritten with Skipped, whatever state
        // the manager gave it.
        result.ForEach(x =>
        {
            x.WorkOrder.State = WorkOrderState.Skipped;
            return;
        });

        return new ListResultDto<DeviceMainteabceWorkOrderWithListDataDto>(result);
    }

    /// <summary>
    /// 获取工单统计数据
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<WorkOrderStatisticsDataDto> GetStatisticsAsync(GetWorkOrderStatisticsRequestDto input)
    {
        // The caller's own organization unit ids are the default scope.
        var multipleOrganizationUnitId = (await _userAppService.GetOrganizationUnitsAsync(CurrentUser.GetId()))
            .Select(x => x.Id).ToList();
        
        // An explicit unit in the request replaces the whole list with that one id. For example, a
        // user in units A and B who asks for C is scoped to C alone.
        if (input.OrganizationUnitId.HasValue)
        {
            multipleOrganizationUnitId.Clear();
            multipleOrganizationUnitId.Add(input.OrganizationUnitId.Value);
        }

        // The organization scope is passed only when OnlyMyself is set; otherwise an empty list is
        // sent. The current user id and the date bounds, adjusted by the Begin and End helpers,
        // are always passed.
        var statistics = await _deviceMainteabceWorkOrderRepository.StatisticsAsync(
            CurrentUser.GetId(), //用户Id
            input.Filter,
            input.WorkOrderType,
            input.OnlyMyself 
                ? multipleOrganizationUnitId
                : [],
            input.SystemTypeId,
            input.DeviceInstanceModelId,
            input.Begin.Begin(),
            input.End.End()
        );

        return ObjectMapper.Map<WorkOrderStatisticsData, WorkOrderStatisticsDataDto>(statistics);
    }
}
