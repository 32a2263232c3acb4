/*
 * Manages maintenance tasks together with their device detail rows, SOP task items and bound
 * articles. CreateAsync builds non-plan tasks, and UpdateAsync brings their device and SOP
 * collections in line with the input. Both first check that names are unique per organization unit
 * and that each device's time window is valid. Triggering and dispatching only work once the audit
 * state is Approve. Dispatching stores the begin and end times and then hands the task to the
 * work-order manager. DTOs are built by MapTo, which pulls SOP list data from the manager, and
 * list queries can be narrowed to tasks waiting for the current user's workflow audit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.BasalSettings;
using Jalrinix.ConfigureManage.TimeStrategies;
using Jalrinix.DeviceInspectionList;
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Jalrinix.EquipmentManagement.Application.Contracts.Device;
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.PlanMaintenanceManagement;
using Jalrinix.PlanMaintenanceManagement.PlanMaintenancePackages;
using Jalrinix.SparePartManagement.BaseSettings;
using Jalrinix.Todo;
using Jalrinix.WorkList.ListDefine;
using Jalrinix.WorkList.Lists;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Threading;
using Volo.Abp.Users;

namespace Jalrinix.DeviceManagement.DeviceMainteabces;

/// <summary>
/// This class-level policy applies to every method. Methods that carry their own Authorize
/// attribute must also pass that permission.
/// </summary>
[Authorize("DeviceMainteabces.DeviceMainteabce")]
public class DeviceMainteabceAppService : DeviceManagementAppService, IDeviceMainteabceAppService
{
    private readonly IDeviceMainteabceRepository _deviceMainteabceRepository;
    private readonly IDeviceMainteabceDetailRepository _deviceMainteabceDetailRepository;
    private readonly IDeviceMainteabceManager _deviceMainteabceManager;
    /// <summary>
    /// DispatchAsync uses this to create the work orders after the task's times have been saved.
    /// </summary>
    private readonly IDeviceMainteabceWorkOrderManager _deviceMainteabceWorkOrderManager;
    private readonly IHdUserAppService _userAppService;
    private readonly IDeviceMainteabceDispatcher _deviceMainteabceDispatcher;
    private readonly IProcessInstanceAppService _processInstanceAppService;
    private readonly IWorkflowDefinitionManager _workflowDefinitionManager;

    public DeviceMainteabceAppService(IDeviceMainteabceRepository deviceMainteabceRepository,
        IDeviceMainteabceDetailRepository deviceMainteabceDetailRepository,
        IDeviceMainteabceManager deviceMainteabceManager,
        IDeviceMainteabceWorkOrderManager deviceMainteabceWorkOrderManager, IHdUserAppService hdUserAppService,
        IDeviceMainteabceDispatcher deviceMainteabceDispatcher,
        IProcessInstanceAppService processInstanceAppService,
        IWorkflowDefinitionManager workflowDefinitionManager)
    {
        _deviceMainteabceRepository = deviceMainteabceRepository;
        _deviceMainteabceDetailRepository = deviceMainteabceDetailRepository;
        _deviceMainteabceManager = deviceMainteabceManager;
        _deviceMainteabceWorkOrderManager = deviceMainteabceWorkOrderManager;
        _userAppService = hdUserAppService;
        _deviceMainteabceDispatcher = deviceMainteabceDispatcher;
        _processInstanceAppService = processInstanceAppService;
        _workflowDefinitionManager = workflowDefinitionManager;
    }

    /// <summary>
    /// Maps the entity, then replaces dto.Sops with list data from the manager, but only when the
    /// entity's Sops collection has entries. The call is forced to run synchronously because MapTo
    /// is synchronous and is passed directly to Select in GetListAsync. So each listed task that
    /// has SOPs costs one blocking lookup.
    /// </summary>
    private DeviceMainteabceDto MapTo(DeviceMainteabce model)
    {
        var dto = ObjectMapper.Map<DeviceMainteabce, DeviceMainteabceDto>(model);
        if (model.Sops.Any())
        {
            var data = AsyncHelper.RunSync(() => _deviceMainteabceManager.GetListDataAsync(model.Id));
            dto.Sops = ObjectMapper.Map<ListDataWithDetails, ListDataWithDetailsDto>(data);
        }

        return dto;
    }

    /// <summary>
    /// Only non-plan tasks whose organization unit has a value equal to the given one count as
    /// conflicts. A null organizationUnitId therefore matches nothing and never throws.
    /// </summary>
    private async Task CheckNameExists(string name, Guid? organizationUnitId)
    {
        var mainteabce = await _deviceMainteabceRepository.FindAsync(t =>
            t.Name == name && t.Type == DeviceMainteabceType.NonPlan &&
            t.OrganizationUnitId.HasValue && t.OrganizationUnitId.Value == organizationUnitId);
        if (mainteabce != null)
        {
            throw new UserFriendlyException(L["DeviceMainteabceNameAlreadyExists", name]);
        }
    }

    [Authorize("DeviceMainteabces.DeviceMainteabce.Create")]
    public async Task<DeviceMainteabceDto> CreateAsync(CreateDeviceMainteabceDto input)
    {
        // A null name throws here, but an empty string passes.
        Check.NotNull(input.Name, nameof(input.Name));
        
        // The organization unit falls back to the first unit of the current user. If the user has
        // no units, the fallback is null and the name check below cannot find a conflict.
        var organizationUnits = await _userAppService.GetOrganizationUnitsAsync(CurrentUser.GetId());
        var organizationUnit = organizationUnits.FirstOrDefault();
        await CheckNameExists(input.Name, input.OrganizationUnitId ?? organizationUnit?.Id);

        // The `?? []` keeps a null device list from failing here; the emptiness check comes
        // afterwards. Because the comparison is >=, equal values are rejected too: Begin 08:00
        // with End 08:00 throws.
        foreach (var detail in input.Devices ?? [])
        {
            if (detail.Begin >= detail.End)
            {
                throw new UserFriendlyException(L["StartCannotLaterThanEnd"]);
            }
        }

        if (input.Devices.IsNullOrEmpty())
        {
            throw new UserFriendlyException("请选择设备");
        }

        if (input.Sops.IsNullOrEmpty())
        {
            throw new UserFriendlyException("请选择需要执行的任务项");
        }

        // The task is created as NonPlan, the only type CheckNameExists looks at. It uses the same
        // organization unit value that was just checked, so the uniqueness check and the stored
        // value agree.
        var model = new DeviceMainteabce(GuidGenerator.Create(), input.Code, input.Name, 0,
            input.OrganizationUnitId ?? organizationUnit?.Id,
            DeviceMainteabceType.NonPlan, null,
            null,
            input.Description, input.SystemTypeId, input.SystemTypeName, input.DeviceInstanceModelId,
            input.DeviceInstanceModelName, CurrentTenant.Id);
        
        //巡检任务项
        foreach (var item in input.Sops)
        {
            model.AddSop(item.SopListId, item.SopListItemId);
        }

        //设备列表
        foreach (var device in input.Devices)
        {
            // Each device gets a fresh detail id linked to model.Id, and its sort value starts at
            // 0.
            var detail = new DeviceMainteabceDetail(GuidGenerator.Create(), device.DeviceId, model.Id,
                device.DeviceName, device.DeviceCode, device.DevicePosition, device.DeviceOrganizationUnit,
                device.Begin, device.End, device.Group, 0, CurrentTenant.Id);
            model.AddDetail(detail);
        }

        // MapTo runs on the inserted entity, and its SOP lookup uses that entity's id.
        var result = await _deviceMainteabceRepository.InsertAsync(model);

        return MapTo(result);
    }
    
    /// <summary>
    /// 修改临时任务
    /// </summary>
    /// <returns></returns>
    [Authorize("DeviceMainteabces.DeviceMainteabce.Edit")]
    public async Task<DeviceMainteabceDto> UpdateAsync(Guid id, CreateDeviceMainteabceDto input)
    {
        if (input.TimeStrategyId == null)
        {
            throw new UserFriendlyException("时间策略id不能为空");
        }

        // Unlike CreateAsync, this method reads input.Devices and input.Sops directly, with no
        // null fallback.
        foreach (var detail in input.Devices)
        {
            if (detail.Begin >= detail.End)
            {
                throw new UserFriendlyException(L["StartCannotLaterThanEnd"]);
            }
        }

        var model = await _deviceMainteabceRepository.GetAsync(id);
        // The uniqueness check runs only when the name changes, so the task is never compared
        // against its own stored name. It uses input.OrganizationUnitId as given, without the user
        // fallback used at creation.
        if (model.Name != input.Name)
        {
            await CheckNameExists(input.Name, input.OrganizationUnitId);
            model.SetName(input.Name);
        }
        //设备明细
        await _deviceMainteabceRepository.EnsureCollectionLoadedAsync(model, x => x.Sops);
        await _deviceMainteabceRepository.EnsureCollectionLoadedAsync(model, x => x.Details);
        model.Code = input.Code;
        model.Description = input.Description;
        model.SetOrganizationUnitId(input.OrganizationUnitId);
        //从数据库删除
        model.Details.RemoveAll(x => !input.Devices.Select(d => d.DeviceId).Contains(x.DeviceId));
        foreach (var device in input.Devices)
        {
            // A new detail is built for every input device, but it is only added when no detail
            // with that DeviceId exists. Matched details are updated in place and keep their
            // current Sort. Example: existing A (sort 3) and B (sort 5) with input B and C gives A
            // removed, B updated with sort 5 kept, and C added with sort 0.
            var detail = new DeviceMainteabceDetail(GuidGenerator.Create(), device.DeviceId, model.Id,
                device.DeviceName, device.DeviceCode, device.DevicePosition, device.DeviceOrganizationUnit,
                device.Begin, device.End, device.Group, 0, CurrentTenant.Id);

            if (!model.Details.Any(x => x.DeviceId == device.DeviceId))
            {
                model.AddDetail(detail);
            }
            else
            {
                model.Details.FirstOrDefault(x => x.DeviceId == device.DeviceId)!.Update(device.DeviceId,
                    device.DeviceName, device.DeviceCode, device.DevicePosition, device.DeviceOrganizationUnit,
                    device.Begin, device.End, device.Group, model.Details.First(x => x.DeviceId == device.DeviceId).Sort);
            }
        }

        // SOP removal is matched on SopListItemId alone. AddSop is then called for every input
        // item, including the ones that were kept.
        model.Sops.RemoveAll(x => !input.Sops.Select(s => s.SopListItemId).Contains(x.SopListItemId));
        foreach (var sop in input.Sops)
        {
            model.AddSop(sop.SopListId, sop.SopListItemId);
        }

        model = await _deviceMainteabceRepository.UpdateAsync(model);

        return MapTo(model);
    }

    /// <summary>
    /// Every exception from the manager is wrapped again as a UserFriendlyException that carries
    /// the original message, so the caller sees that text.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        try
        {
            await _deviceMainteabceManager.DeleteAsync(id);
        }
        catch (Exception e)
        {
            throw new UserFriendlyException(e.Message);
        }
    }

    /// <summary>
    /// Tasks that are not approved are rejected. The dispatcher receives the current clock time,
    /// and the method returns 1 once the dispatcher has finished.
    /// </summary>
    public async Task<int> TriggerAsync(Guid id)
    {
        var mainteabce = await _deviceMainteabceRepository.GetAsync(id);
        if (mainteabce.AuditState != AuditState.Approve)
        {
            throw new UserFriendlyException("任务未审核，不能触发！");
        }

        await _deviceMainteabceDispatcher.DispatchAsync(mainteabce, Clock.Now);
        return 1;
    }

    public async Task<DeviceMainteabceDto> FindByTriggerId(string triggerId)
    {
        // Returns the task whose TriggerId matches the given value, or null when none does.
        var mainteabce = await _deviceMainteabceRepository.FindAsync(t => t.TriggerId == triggerId);
        return mainteabce == null ? null : MapTo(mainteabce);
    }

    /// <summary>
    /// 取消发布
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task CancelPublishAsync(Guid id)
    {
        // This sets the state to Wait whatever it was before. Afterwards TriggerAsync and
        // DispatchAsync refuse the task until it is approved again.
        var entity = await _deviceMainteabceRepository.GetAsync(id);
        entity.SetAuditState(AuditState.Wait);
        await _deviceMainteabceRepository.UpdateAsync(entity);
    }

    /// <summary>
    /// 调度
    /// </summary>
    /// <returns></returns>
    [Authorize("DeviceMainteabces.DeviceMainteabce.Dispatch")]
    public async Task DispatchAsync(Guid id, DispatchDeviceMainteabceDto input)
    {
        var mainteabce = await _deviceMainteabceRepository.GetAsync(id);

        //判断是否审核状态为0未审核或调度
        if (mainteabce.AuditState != AuditState.Approve)
        {
            throw new UserFriendlyException(L["DeviceMainteabceDispatchError"]);
        }

        //判断是否要重新调度
        if (mainteabce.BeginTime != null && mainteabce.EndTime != null)
        {
            throw new UserFriendlyException(L["DeviceMainteabceAlreadyBeenSetTime"]);
        }

        // Details are loaded before the times are saved and the work orders are created, because
        // the work-order manager receives this entity.
        await _deviceMainteabceRepository.EnsureCollectionLoadedAsync(mainteabce, x => x.Details);

        mainteabce.SetTimes(input.BeginTime, input.EndTime);
        await _deviceMainteabceRepository.UpdateAsync(mainteabce);

        //创建工单:设备点检
        await _deviceMainteabceWorkOrderManager.CreateWorkOrderByDeviceReviewAsync(mainteabce, WorkOrderState.Doing);
    }

    /// <summary>
    /// A missing id becomes a user-facing error instead of a null result.
    /// </summary>
    public async Task<DeviceMainteabceDto> GetAsync(Guid id)
    {
        var mainteabce =
            await _deviceMainteabceRepository.FindAsync(id) ??
            throw new UserFriendlyException(L["MainteabceNotFound"]);
        var dto = MapTo(mainteabce);
        if (dto.Details != null)
        {
            // Details are sorted by Sort, highest first. This is the same value that
            // UpdateDeviceMainteabceDetailAsync changes.
            dto.Details = dto.Details.OrderByDescending(t => t.Sort).ToList();
        }

        // SOP list data is fetched again here and overwrites whatever MapTo set. As a result
        // dto.Sops is filled even when the entity has no SOPs.
        var data = await _deviceMainteabceManager.GetListDataAsync(id);
        dto.Sops = ObjectMapper.Map<ListDataWithDetails, ListDataWithDetailsDto>(data);

        return dto;
    }

    public async Task<PagedResultDto<DeviceMainteabceDto>> GetListAsync(GetDeviceMainteabceInput input)
    {
        // This business type identifies the workflow process instances that are searched for
        // pending audits.
        var businessType = "PlanMaintenanceManagement.PlanMaintenance.Result";
        List<Guid> ids = null;

        //查询待处理项
        if (input.Type == DeviceMainteabceType.Plan && input.AuditState is AuditState.Wait)
        {
            ids = await _processInstanceAppService.GetAuditingBusinessIdListAsync(new GetAuditingProcessInstanceListDto
            {
                BusinessType = businessType,
                UserId = CurrentUser.GetId()
            });
        }

        // The count and the page query receive the same filters, so the total matches the paged
        // rows.
        var count = await _deviceMainteabceRepository.GetCountAsync(input.Filter, input.OrganizationUnitId,
            input.SystemTypeId, input.DeviceInstanceModelId, input.Type, input.AuditState, ids,
            input.HasGroupId, input.DeviceMainteabceGroupId, input.DevicePosition, input.DeviceOrganizationUnit);
        var list = await _deviceMainteabceRepository.GetListAsync(input.Filter, input.OrganizationUnitId,
            input.SystemTypeId, input.DeviceInstanceModelId, input.Type, input.AuditState, ids, input.HasGroupId,
            input.DeviceMainteabceGroupId, input.DevicePosition, input.DeviceOrganizationUnit,
            input.Sorting, input.MaxResultCount, input.SkipCount);
        // Every row goes through MapTo, which may block once per task that has SOPs.
        var dtos = list.Select(MapTo).ToList();

        return new PagedResultDto<DeviceMainteabceDto>(count, dtos);
    }

    /// <summary>
    /// Only the Sort value of a single detail row is changed here.
    /// </summary>
    public async Task<DeviceMainteabceDetailDto> UpdateDeviceMainteabceDetailAsync(Guid id,
        UpdateDeviceMainteabceDetailDto input)
    {
        var detail = await _deviceMainteabceDetailRepository.GetAsync(id);
        detail.SetSort(input.Sort);
        detail = await _deviceMainteabceDetailRepository.UpdateAsync(detail);

        return ObjectMapper.Map<DeviceMainteabceDetail, DeviceMainteabceDetailDto>(detail);
    }

    public async Task<PagedResultDto<DeviceMainteabceDetailDto>> GetListDetailsAsync(GetDeviceMainteabceDetailsInput input)
    {
        // The total and the page use the same task id and filter, so paging stays consistent.
        var total = await _deviceMainteabceDetailRepository.GetCountAsync(input.DeviceMainteabceId, input.Filter);
        var list =
            await _deviceMainteabceDetailRepository.GetListAsync(input.DeviceMainteabceId, input.Filter,
                input.SkipCount,
                input.MaxResultCount);

        return new PagedResultDto<DeviceMainteabceDetailDto>(total,
            ObjectMapper.Map<List<DeviceMainteabceDetail>, List<DeviceMainteabceDetailDto>>(list));
    }

    [Authorize("DeviceMainteabces.DeviceMainteabce.Edit")]
    public async Task BindArticleAsync(Guid id, CreateDeviceMainteabceArticleDto input)
    {
        // A null or empty article list is rejected before the task is loaded.
        if (input.Articles.IsNullOrEmpty())
        {
            throw new UserFriendlyException("文章列表不能为空");
        }

        var entity = await _deviceMainteabceRepository.GetAsync(id);
        
        // Articles must be loaded so that AddArticle works against the existing bound articles and
        // not an empty collection.
        await _deviceMainteabceRepository.EnsureCollectionLoadedAsync(entity, x=>x.Articles);
        foreach (var item in input.Articles)
        {
            entity.AddArticle(item.ArticleId, item.ArticleTitle);
        }

        await _deviceMainteabceRepository.UpdateAsync(entity);
    }

    [Authorize("DeviceMainteabces.DeviceMainteabce.Edit")]
    public async Task UnBindArticleAsync(Guid id, Guid articleId)
    {
        var entity = await _deviceMainteabceRepository.GetAsync(id);
        
        // Loading the articles first lets RemoveArticle find the entry with the given article id.
        await _deviceMainteabceRepository.EnsureCollectionLoadedAsync(entity, x=>x.Articles);
        entity.RemoveArticle(articleId);

        await _deviceMainteabceRepository.UpdateAsync(entity);
    }

    /// <summary>
    /// 绑定组织
    /// </summary>
    /// <param name="id"></param>
    /// <param name="organizationUnitId"></param>
    /// <returns></returns>
    [Authorize("DeviceMainteabces.DeviceMainteabce.Edit")]
    public async Task BindOrganizationUnitAsync(Guid id, Guid organizationUnitId)
    {
        // The organization unit is replaced here without the name uniqueness check that
        // CreateAsync and UpdateAsync perform.
        var entity = await _deviceMainteabceRepository.GetAsync(id);
        entity.SetOrganizationUnitId(organizationUnitId);
        await _deviceMainteabceRepository.UpdateAsync(entity);
    }
}
