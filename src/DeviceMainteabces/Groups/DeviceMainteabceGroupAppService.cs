/*
 * Manages groups of maintenance items: creating, renaming and deleting them, moving items in and
 * out, reading them, dispatching work orders for grouped items and resubmitting rejected groups
 * for audit. Membership lives on each item as a nullable group id plus a group name. Every write
 * path therefore updates the items through the item repository and then saves the group. Every
 * read path loads the items by that id into the group's collection before mapping. Work-order
 * state and dispatch status ride on the items as extra properties named WorkOrderState and
 * IsDispatch, and group states are compared by their enum order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.Basals.Workflows;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Groups.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.PlanFlowable;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Groups;

/// <summary>
/// RemoteService(false) keeps ABP from exposing this service as an automatic HTTP API. Because of
/// the class-level Authorize, methods without their own permission attribute still need an
/// authenticated user.
/// </summary>
[RemoteService(false)]
[Authorize]
public class DeviceMainteabceGroupAppService : DeviceManagementAppService, IDeviceMainteabceGroupAppService
{
    private readonly IDeviceMainteabceGroupRepository _deviceMainteabceGroupRepository;
    private readonly IDeviceMainteabceRepository _deviceMainteabceRepository;
    private readonly IDeviceMainteabceWorkOrderManager _deviceMainteabceWorkOrderManager;
    private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrderRepository;
    private readonly IProcessInstanceAppService _processInstanceAppService;
    private readonly IWorkflowDefinitionManager _workflowDefinitionManager;
    private readonly IPlanFlowableHelper _planFlowableHelper;

    public DeviceMainteabceGroupAppService(IDeviceMainteabceGroupRepository deviceMainteabceGroupRepository, IDeviceMainteabceRepository deviceMainteabceRepository, IDeviceMainteabceWorkOrderManager deviceMainteabceWorkOrderManager, IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrderRepository, IProcessInstanceAppService processInstanceAppService, IWorkflowDefinitionManager workflowDefinitionManager, IPlanFlowableHelper planFlowableHelper)
    {
        _deviceMainteabceGroupRepository = deviceMainteabceGroupRepository;
        _deviceMainteabceRepository = deviceMainteabceRepository;
        _deviceMainteabceWorkOrderManager = deviceMainteabceWorkOrderManager;
        _deviceMainteabceWorkOrderRepository = deviceMainteabceWorkOrderRepository;
        _processInstanceAppService = processInstanceAppService;
        _workflowDefinitionManager = workflowDefinitionManager;
        _planFlowableHelper = planFlowableHelper;
    }

    [Authorize("DeviceMainteabces.DeviceMainteabceGroup.Create")]
    public async Task<DeviceMainteabceGroupDto> CreateAsync(DeviceMainteabceGroupCreateDto input)
    {
        // Uniqueness is checked on the name only, across every group the repository can see, so
        // codes may repeat.
        var group = await _deviceMainteabceGroupRepository.FindAsync(x => x.Name == input.Name);
        if (group != null)
        {
            throw new UserFriendlyException($"名称为{input.Name}的分组已存在！");
        }

        group = new DeviceMainteabceGroup(GuidGenerator.Create(), input.Code, input.Name, input.OrganizationUnitId, CurrentTenant.Id);

        foreach (var deviceMainteabceId in input.DeviceMainteabceIds)
        {
            var deviceMainteabce = await _deviceMainteabceRepository.GetAsync(deviceMainteabceId);
            // An item that already belongs to a group is skipped without error, so the new group
            // can hold fewer items than were requested. An id that does not exist makes GetAsync
            // throw, which aborts the whole creation.
            if (deviceMainteabce.DeviceMainteabceGroupId == null)
            {
                deviceMainteabce.SetDeviceMainteabceGroup(group.Id, group.Name);
                group.DeviceMainteabces.Add(deviceMainteabce);
            }
        }

        // Items are saved with their new group id and name before the group itself is inserted,
        // and the audit helper receives the group with its collection already filled.
        await _deviceMainteabceRepository.UpdateManyAsync(group.DeviceMainteabces, autoSave: true);

        await _planFlowableHelper.TryAuditGroupAsync(group);

        group = await _deviceMainteabceGroupRepository.InsertAsync(group);
        return ObjectMapper.Map<DeviceMainteabceGroup, DeviceMainteabceGroupDto>(group);
    }

    [Authorize("DeviceMainteabces.DeviceMainteabceGroup.Delete")]
    public async Task DeleteAsync(Guid id)
    {
        // This call is made only for its side effect: it throws when no group has this id, so the
        // cleanup below runs only for an existing group.
        await _deviceMainteabceGroupRepository.GetAsync(id);

        var deviceMainteabces = await _deviceMainteabceRepository.GetListAsync(x => x.DeviceMainteabceGroupId.HasValue && x.DeviceMainteabceGroupId.Value == id);
        foreach (var deviceMainteabce in deviceMainteabces)
        {
            deviceMainteabce.SetDeviceMainteabceGroup(null, null);
            // Dropping IsDispatch means an item starts out undispatched if it later joins another
            // group. DispatchAsync relies on a missing IsDispatch property to keep a group at
            // Audited.
            deviceMainteabce.RemoveProperty("IsDispatch");
        }

        await _deviceMainteabceRepository.UpdateManyAsync(deviceMainteabces, autoSave: true);
        await _deviceMainteabceGroupRepository.DeleteAsync(id);
    }

    [Authorize("DeviceMainteabces.DeviceMainteabceGroup.Edit")]
    public async Task<DeviceMainteabceGroupDto> UpdateAsync(Guid id, DeviceMainteabceGroupUpdateDto input)
    {
        var group = await _deviceMainteabceGroupRepository.GetAsync(id);

        var sameNameGroup = await _deviceMainteabceGroupRepository.FindAsync(x => x.Name == input.Name);
        // A match on the group's own name is allowed, so saving a group with its name unchanged
        // does not fail.
        if (sameNameGroup != null && sameNameGroup.Id != group.Id)
        {
            throw new UserFriendlyException($"名称为{input.Name}的分组已存在！");
        }

        group.Name = input.Name;
        group.Code = input.Code;

        var deviceMainteabces = await _deviceMainteabceRepository.GetListAsync(x => x.DeviceMainteabceGroupId.HasValue && x.DeviceMainteabceGroupId.Value == id);
        // Every current member is detached first and reattached only if its id is still in the
        // input. Detached items stay in this list, so the save at the end also persists their
        // removal. Example: with members {A, B} and input {B, C}, A is cleared, B is set again,
        // and C is handled by the loop below.
        foreach (var deviceMainteabce in deviceMainteabces)
        {
            deviceMainteabce.SetDeviceMainteabceGroup(null, null);
            if (input.DeviceMainteabceIds.Contains(deviceMainteabce.Id))
            {
                deviceMainteabce.SetDeviceMainteabceGroup(group.Id, group.Name);
                group.DeviceMainteabces.Add(deviceMainteabce);
            }
        }

        // These are the requested ids that are not already members; each one is loaded, and
        // GetAsync throws if it is missing.
        var insertIds = input.DeviceMainteabceIds.Where(x => !deviceMainteabces.Select(d => d.Id).Contains(x)).ToList();
        foreach (var insertId in insertIds)
        {
            var deviceMainteabce = await _deviceMainteabceRepository.GetAsync(insertId);
            var groupId = deviceMainteabce.DeviceMainteabceGroupId;
            // Only ungrouped items join, so ids that belong to another group are ignored silently.
            // In the example, C joins if it has no group, and the list saved below is {A, B, C}.
            if (groupId == null)
            {
                deviceMainteabce.SetDeviceMainteabceGroup(group.Id, group.Name);
                deviceMainteabces.Add(deviceMainteabce);
                group.DeviceMainteabces.Add(deviceMainteabce);
            }
        }

        // Items are saved before the group, so the changed memberships are persisted even for
        // items that left.
        await _deviceMainteabceRepository.UpdateManyAsync(deviceMainteabces, autoSave: true);
        group = await _deviceMainteabceGroupRepository.UpdateAsync(group, autoSave: true);
        return ObjectMapper.Map<DeviceMainteabceGroup, DeviceMainteabceGroupDto>(group);
    }

    public async Task<DeviceMainteabceGroupDto> GetAsync(Guid id)
    {
        var group = await _deviceMainteabceGroupRepository.GetAsync(id);

        // Membership is read from the items' group ids, not from a collection stored on the group.
        var deviceMainteabces = await _deviceMainteabceRepository.GetListAsync(x => x.DeviceMainteabceGroupId.HasValue && x.DeviceMainteabceGroupId.Value == id);
        group.DeviceMainteabces.AddRange(deviceMainteabces);

        foreach (var deviceMainteabce in group.DeviceMainteabces)
        {
            // Only the first work order found for each item is used, and an item with none gets no
            // WorkOrderState property. Each item costs one query.
            var workOrder = await _deviceMainteabceWorkOrderRepository.FirstOrDefaultAsync(x => x.DeviceMainteabceId == deviceMainteabce.Id);
            if (workOrder != null)
            {
                deviceMainteabce.SetProperty("WorkOrderState", workOrder.State);
            }
        }

        return ObjectMapper.Map<DeviceMainteabceGroup, DeviceMainteabceGroupDto>(group);
    }

    public async Task<PagedResultDto<DeviceMainteabceGroupDto>> GetListAsync(GetDeviceMainteabceGroupListDto input)
    {
        List<Guid>? ids = null;
        var processDefinitionKey = "PlanMaintenanceManagement.PlanMaintenanceGroup.Result";
        if (input.State.HasValue)
        {
            // Only the WaitUpload state narrows by process instance. Here ids becomes the business
            // ids awaiting audit by the current user under this process key, while for any other
            // state, or no state, ids is passed on as null.
            if (input.State.Value == DeviceMainteabceGroupState.WaitUpload)
            {
                ids = await _processInstanceAppService.GetAuditingBusinessIdListAsync(new GetAuditingProcessInstanceListDto
                {
                    BusinessType = processDefinitionKey,
                    UserId = CurrentUser.GetId()
                });
            }
        }

        // Count and page take the same filter arguments, so the total describes the same set the
        // page is cut from.
        var totalCount = await _deviceMainteabceGroupRepository.GetCountAsync(input.Filter, input.OrganizationUnitId, input.State, ids);
        var groups = await _deviceMainteabceGroupRepository.GetListAsync(input.Filter, input.OrganizationUnitId, input.State, ids, input.Sorting, input.SkipCount, input.MaxResultCount);
        // Members and work-order states are loaded only for the groups on the returned page, with
        // one query per group and one per item, just as GetAsync does.
        foreach (var item in groups)
        {
            var deviceMainteabces = await _deviceMainteabceRepository.GetListAsync(x => x.DeviceMainteabceGroupId.HasValue && x.DeviceMainteabceGroupId.Value == item.Id);
            item.DeviceMainteabces.AddRange(deviceMainteabces);

            foreach (var deviceMainteabce in item.DeviceMainteabces)
            {
                var workOrder = await _deviceMainteabceWorkOrderRepository.FirstOrDefaultAsync(x => x.DeviceMainteabceId == deviceMainteabce.Id);
                if (workOrder != null)
                {
                    deviceMainteabce.SetProperty("WorkOrderState", workOrder.State);
                }
            }
        }

        return new PagedResultDto<DeviceMainteabceGroupDto>(
            totalCount,
            ObjectMapper.Map<List<DeviceMainteabceGroup>, List<DeviceMainteabceGroupDto>>(groups)
        );
    }

    [Authorize("DeviceMainteabces.DeviceMainteabceGroup.Dispatch")]
    public async Task DispatchAsync(EditTimesAndDispatchDto input)
    {
        var group = await _deviceMainteabceGroupRepository.GetAsync(input.DeviceMainteabceGroupId);
        // includeDetails loads the items with their details, and every lookup below searches only
        // this group's items.
        var deviceMainteabces = await _deviceMainteabceRepository.GetListAsync(x => x.DeviceMainteabceGroupId.HasValue && x.DeviceMainteabceGroupId.Value == group.Id, includeDetails: true);
        foreach (var deviceMainteabceIdWithTimes in input.DeviceMainteabceIdWithTimes)
        {
            // An id that is not in this group is refused as not found.
            var deviceMainteabce = deviceMainteabces.FirstOrDefault(x => x.Id == deviceMainteabceIdWithTimes.DeviceMainteabceId)
                ?? throw new EntityNotFoundException(typeof(DeviceMainteabce), deviceMainteabceIdWithTimes.DeviceMainteabceId);
            deviceMainteabce.SetTimes(deviceMainteabceIdWithTimes.BeginTime, deviceMainteabceIdWithTimes.EndTime);

            // An item that already has a work order only gets its task duration updated. No new
            // order is created, whatever IsDispatch says.
            var workOrder = await _deviceMainteabceWorkOrderRepository.FirstOrDefaultAsync(x => x.DeviceMainteabceId == deviceMainteabce!.Id);
            if (workOrder != null)
            {
                workOrder.SetTaskDuration(deviceMainteabceIdWithTimes.BeginTime, deviceMainteabceIdWithTimes.EndTime);
                await _deviceMainteabceWorkOrderRepository.UpdateAsync(workOrder, autoSave: true);
            }
            else
            {
                // Items that are not flagged for dispatch just have their new times saved.
                if (deviceMainteabceIdWithTimes.IsDispatch)
                {
                    // This compares enum order, so any state at or after Audited allows dispatch.
                    // A lower state throws before any work order is created for this item.
                    if (group.State < DeviceMainteabceGroupState.Audited)
                    {
                        throw new UserFriendlyException("请审核分组后再下发！");
                    }

                    // The item's Details collection is loaded before the manager builds the work
                    // order from the item.
                    await _deviceMainteabceRepository.EnsureCollectionLoadedAsync(deviceMainteabce, x => x.Details);
                    await _deviceMainteabceWorkOrderManager.CreateWorkOrderByDeviceReviewAsync(deviceMainteabce, WorkOrderState.Unreleased);
                    deviceMainteabce.SetProperty("IsDispatch", true);
                    // The group is marked Released as soon as one item is dispatched; the check
                    // after the loop may move it back.
                    group.SetAuditState(DeviceMainteabceGroupState.Released);
                }

                await _deviceMainteabceRepository.UpdateAsync(deviceMainteabce, autoSave: true);
            }
        }

        // Runs after the loop, so work orders issued above may already have moved the group to
        // Released. If any item in the group lacks the IsDispatch property, the group stays
        // Audited, so the rest can still be dispatched. A group is left at Released only when
        // every item has been dispatched.
        if (group.State >= DeviceMainteabceGroupState.Audited)
        {
            if (deviceMainteabces.Any(x => !x.HasProperty("IsDispatch")))
            {
                group.SetAuditState(DeviceMainteabceGroupState.Audited);
            }
        }

        await _deviceMainteabceGroupRepository.UpdateAsync(group, autoSave: true);
    }

    public async Task ReAuditAsync(Guid deviceMainteabceGroupId)
    {
        var group = await _deviceMainteabceGroupRepository.GetAsync(deviceMainteabceGroupId);
        // Only a rejected group may be resubmitted; any other state throws.
        if (group.State != DeviceMainteabceGroupState.Reject)
        {
            throw new UserFriendlyException("驳回的包才能重新审核！");
        }

        // The group is resubmitted through the same helper CreateAsync uses, and is saved after
        // the helper returns.
        await _planFlowableHelper.TryAuditGroupAsync(group);

        await _deviceMainteabceGroupRepository.UpdateAsync(group, autoSave: true);
    }
}
