/*
 * Builds, edits, approves, publishes and queries device plans and the per-device rows inside them.
 * Creating a plan adds a row for each in-use, crucial asset that has a device code. Each row's
 * work-center value is read through a configured extra-property column. For integral plans,
 * product trees are walked to find the top device that each device is bound under. Update and
 * Publish check the plan's state first, and Create and Update hand the plan to the flowable helper
 * before saving when Auditing is requested. The query methods page plans or plan rows and then
 * fill in each row with one lookup per related record.
 */
using Jalrinix.AbpExtensions.Paging;
using Jalrinix.AssetManagement.AssetExtraPropertyConfigs;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.Basals.BaseDatas.Dtos;
using Jalrinix.Basals.Workflows;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.PlanFlowable;
using Jalrinix.DeviceManagement.DeviceReviews;
using Jalrinix.DeviceManagement.DeviceReviews.Dtos;
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.EquipmentManagement.Devices.Dtos;
using Jalrinix.ProductStructureManagement.ProductStructures;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.AssetManagement.AssetScraps.Dtos;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Users;
using DataPipeline.Application.Contracts.OrgaizationUnits;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans
{
    [RemoteService(false)]
    [Authorize]
    public class DeviceMainteabcePlanAppService : DeviceManagementAppService, IDeviceMainteabcePlanAppService
    {
        private readonly IDeviceMainteabcePlanRepository _deviceMainteabcePlanRepository;
        private readonly IDeviceMainteabcePlanDeviceRepository _deviceMainteabcePlanDeviceRepository;
        private readonly IDeviceReviewAppService _deviceReviewAppService;
        private readonly IDeviceReviewRepository _deviceReviewRepository;
        private readonly IProductTreeRepository _productTreeRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IAssetRepository _assetRepository;
        private readonly IAssetExtraPropertyRepository _assetExtraPropertyRepository;
        private readonly IAssetExtraPropertyConfigRepository _assetExtraPropertyConfigRepository;
        /// <summary>
        /// Used only by GetListAsync, to get the business ids of plans the current user is
        /// auditing.
        /// </summary>
        private readonly IProcessInstanceAppService _processInstanceAppService;
        private readonly IWorkflowDefinitionManager _workflowDefinitionManager;
        /// <summary>
        /// Used by both Create and Update when the input asks for the Auditing state, always before
        /// the plan is written.
        /// </summary>
        private readonly IPlanFlowableHelper _planFlowableHelper;
        public DeviceMainteabcePlanAppService(
            IDeviceMainteabcePlanRepository deviceMainteabcePlanRepository, 
            IDeviceMainteabcePlanDeviceRepository deviceMainteabcePlanDeviceRepository, 
            IDeviceReviewAppService deviceReviewAppService, 
            IDeviceReviewRepository deviceReviewRepository, 
            IProductTreeRepository productTreeRepository, 
            IDeviceRepository deviceRepository, 
            IAssetRepository assetRepository, 
            IAssetExtraPropertyRepository assetExtraPropertyRepository, 
            IAssetExtraPropertyConfigRepository assetExtraPropertyConfigRepository, 
            IProcessInstanceAppService processInstanceAppService, 
            IWorkflowDefinitionManager workflowDefinitionManager, 
            IPlanFlowableHelper planFlowableHelper) 
        {
            _deviceMainteabcePlanRepository = deviceMainteabcePlanRepository;
            _deviceMainteabcePlanDeviceRepository = deviceMainteabcePlanDeviceRepository;
            _deviceReviewAppService = deviceReviewAppService;
            _deviceReviewRepository = deviceReviewRepository;
            _productTreeRepository = productTreeRepository;
            _deviceRepository = deviceRepository;
            _assetRepository = assetRepository;
            _assetExtraPropertyRepository = assetExtraPropertyRepository;
            _assetExtraPropertyConfigRepository = assetExtraPropertyConfigRepository;
            _processInstanceAppService = processInstanceAppService;
            _workflowDefinitionManager = workflowDefinitionManager;
            _planFlowableHelper = planFlowableHelper;
        }
        /// <summary>
        /// Collects assets, extra properties, devices and product trees in four bulk queries, then
        /// builds every row in memory. Every selected asset ends up either as a row or as a
        /// UserFriendlyException. The insert happens last, so a check that throws leaves nothing
        /// written by this method.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceMainteabcePlan.Create")]
        public async Task<DeviceMainteabcePlanDto> CreateDeviceMainteabcePlanAsync(DeviceMainteabcePlanCreateDto input)
        {
            var plan = new DeviceMainteabcePlan(
                GuidGenerator.Create(),
                   input.Name,
                   input.BeginTime,
                   input.EndTime,
                   input.IsIntegralMaintenance,
                   input.PartlyMaintenanceRemark,
                   CurrentTenant.Id);

            // ColumnValue of the WorkCenter config names a property of AssetExtraProperty, which
            // is then read by reflection for each asset. If the config is missing or no property
            // has that name, every row gets an empty work center.
            var workCenterConfig = await _assetExtraPropertyConfigRepository.FindAsync(x => x.ColumnName == "WorkCenter");
            //资产的工作中心字段
            PropertyInfo? workCenterTypeProperty = null;
            if (workCenterConfig != null)
            {
                var type = typeof(AssetExtraProperty);
                var properties = type.GetProperties();
                workCenterTypeProperty = properties.FirstOrDefault(x => x.Name == workCenterConfig.ColumnValue);
            }
            // Only assets that are InUse, have a DeviceCode and are IsCrucial take part.
            var assetList = await _assetRepository.GetListAsync(x => x.Status == AssetStatus.InUse
                    && x.DeviceCode != null && x.IsCrucial == true);
            var assetIdList = assetList.Select(x => x.Id);
            // Bulk loads keep the per-asset loop free of queries. If an asset has several
            // extra-property rows or devices, FirstOrDefault in the loop takes the first one.
            var assetExList = await _assetExtraPropertyRepository.GetListAsync(x => assetIdList.Contains(x.AssetId));
            var deviceAllList = await _deviceRepository.GetListAsync(x => x.AssetId != null && assetIdList.Contains(x.AssetId.Value));
            // Trees are limited to those of devices linked to the selected assets. GetTopDeviceId
            // therefore can only find roots among these trees, and a root owned by any other
            // device is treated as missing.
            var productTrees = await _productTreeRepository.GetListAsync(x => x.DeviceId != null && deviceAllList.Select(d => d.Id).Contains(x.DeviceId.Value));
            foreach (var asset in assetList)
            {
                // The value becomes null instead of empty when the reflected property value is
                // null.
                string? workCenter = "";
                //获取工作中心对应值
                var assetEx = assetExList.FirstOrDefault(x => x.AssetId == asset.Id);
                if (workCenterTypeProperty != null && assetEx != null)
                {
                    workCenter = workCenterTypeProperty.GetValue(assetEx, null)?.ToString();
                }
                //资产对应的设备不存在
                var device = deviceAllList.FirstOrDefault(x => x.AssetId == asset.Id);
                // If this check is off, an asset with no device still gets a row, and that row has
                // a null device id.
                if (input.IsCheckDeviceExists)
                {
                    if (device == null)
                    {
                        throw new UserFriendlyException($"资产[{asset.Name}({asset.AssetCode})]对应的设备不存在！", logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
                    }
                }

                //不是整体维保/资产的设备为空/不创建明细
                if (input.IsIntegralMaintenance == false || device == null)
                {
                    // Rows added without binding pass true here. The bound row below passes false
                    // and adds the top device id and a remark.
                    plan.AddDevice(GuidGenerator.Create(), device?.Id, asset.Name, asset.DeviceCode,
                        asset.UsageOrganizationUnitId, asset.PlaceOfStorage, workCenter, true);
                }
                else if (input.IsIntegralMaintenance == true && device != null)
                {
                    //设备结构树有可能不存在
                    if (input.IsCheckDeviceTreeExists)
                    {
                        // A Level 1 node is the root of the device's own tree. The check therefore
                        // requires the device to have a tree of its own, not merely to appear
                        // inside another tree.
                        if (!productTrees.Any(x => x.DeviceId == device.Id && x.Level == 1))
                        {
                            throw new UserFriendlyException($"设备[{device.Name}({device.Code})]对应的结构树不存在！", logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
                        }
                    }
                    //完整路径code 2343.3242.3243.4341
                    List<Guid> topDeviceIds = GetTopDeviceId(productTrees, deviceAllList, device.Id);
                    //无父节点
                    if (topDeviceIds.IsNullOrEmpty())
                    {
                        plan.AddDevice(GuidGenerator.Create(), device.Id, asset.Name, asset.DeviceCode,
                                asset.UsageOrganizationUnitId, asset.PlaceOfStorage, workCenter, true);
                    }
                    else if (topDeviceIds.Count == 1)
                    {
                        var topDevice = deviceAllList.First(x => x.Id == topDeviceIds.First());
                        plan.AddDevice(GuidGenerator.Create(), device.Id, asset.Name, asset.DeviceCode,
                                asset.UsageOrganizationUnitId, asset.PlaceOfStorage, workCenter, false, topDevice.Id, "维保方案参见" + topDevice.Name + topDevice.Code);
                    }
                    else if (topDeviceIds.Count > 1)
                    {
                        // More than one distinct top device means the device is bound under
                        // several parents. The exception lists them joined by "-", and no plan is
                        // saved.
                        var topDevices = deviceAllList.Where(x => topDeviceIds.Contains(x.Id));
                        List<string> strings = new List<string>();
                        foreach (var topDevice in topDevices)
                        {
                            strings.Add($"[{topDevice.Name}({topDevice.Code})]");
                        }
                        throw new UserFriendlyException($"该设备[{device.Name}({device.Code})]被设备{strings.JoinAsString("-")}重复绑定", logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
                    }
                }
            }

            // The helper receives the plan before it is inserted, so any changes it makes to the
            // plan are saved with the insert.
            if(input.State == DeviceMainteabcePlanState.Auditing)
            {
               await _planFlowableHelper.TryAuditPlanAsync(plan);
            }

            // No autoSave is passed, so the write is flushed when the unit of work completes.
            await _deviceMainteabcePlanRepository.InsertAsync(plan);

            return ObjectMapper.Map<DeviceMainteabcePlan, DeviceMainteabcePlanDto>(plan);
        }

        /// <summary>
        /// Collects top devices through the recursive overload, then removes the starting device
        /// and duplicates.
        /// </summary>
        private List<Guid> GetTopDeviceId(List<ProductTree> trees, List<Device> devices, Guid deviceId)
        {
            var topIds = new List<Guid>();
            GetTopDeviceId(trees, devices, deviceId, topIds);
            // The starting device is removed, so an empty result means the device is not bound
            // under any other device; a top device reached more than once counts once.
            topIds.RemoveAll(x => x == deviceId);
            return topIds.Distinct().ToList();
        }
        /// <summary>
        /// Climbs from a device to the root of every tree that contains it, and repeats from each
        /// root's device. A device found inside no tree (apart from its own root) is added as a top
        /// device. For example, with D inside T and T inside R, the calls go D, then T, then R, and
        /// R is added.
        /// </summary>
        private void GetTopDeviceId(List<ProductTree> trees, List<Device> devices, Guid deviceId, List<Guid> topIds)
        {
            // Level 1 nodes are skipped, so a device's own tree root does not count as being bound
            // under something. Nodes with a null DeviceId never match.
            var nodes = trees.Where(x => x.DeviceId != null ? x.DeviceId.Value == deviceId && x.Level != 1 : false).ToList();
            // When the starting device itself has no such nodes, it is added here and then removed
            // by the wrapper, which leaves an empty list.
            if (nodes.IsNullOrEmpty())
            {
                topIds.Add(deviceId);
                return;
            }
            else
            {
                foreach (var node in nodes)
                {
                    // The root is found by the first dot-separated segment of the node's code. For
                    // example, a node coded "12.34.56" looks for a node coded "12" across all
                    // loaded trees.
                    var rootNode = trees.FirstOrDefault(x => x.Code == node.Code.Split('.').First());
                    if (rootNode != null)
                    {
                        // Recursion continues from the root's device, so nested bindings climb
                        // until a device with no non-root node is reached. The same top id can be
                        // added more than once when a device sits in several branches under one
                        // root; the caller's wrapper keeps it once.
                        GetTopDeviceId(trees, devices, rootNode.DeviceId.Value, topIds);
                    }
                    else
                    {
                        // The device named here is the one at the current level of the climb,
                        // which may be an intermediate parent rather than the device the climb
                        // started from.
                        var device = devices.First(x => x.Id == deviceId);
                        throw new UserFriendlyException($"设备[{device.Name}({device.Code})]无法整体维保，其父设备存在非在用或非关键的设备！", logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
                    }

                }
            }
        }

        /// <summary>
        /// autoSave: true flushes the delete at once. Unlike Update, no plan state is checked
        /// first.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceMainteabcePlan.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            await _deviceMainteabcePlanRepository.DeleteAsync(id, autoSave: true);
        }


        /// <summary>
        /// Only plans in Draft or AuditFail can be edited. Only the name and the time range change
        /// here, and the rows and the integral flag are kept as they were.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceMainteabcePlan.Edit")]
        public async Task<DeviceMainteabcePlanDto> UpdateAsync(Guid id, DeviceMainteabcePlanUpdateDto input)
        {
            var plan = await _deviceMainteabcePlanRepository.GetAsync(id);
            if (plan.State != DeviceMainteabcePlanState.Draft && plan.State != DeviceMainteabcePlanState.AuditFail)
            {
                throw new UserFriendlyException("该计划已不可修改！", logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
            }
            plan.Name = input.Name;
            plan.SetBeginTime(input.BeginTime);
            plan.SetEndTime(input.EndTime);

            // The state from the input is not written to the plan directly. It only decides
            // whether the helper is called before the update.
            if (input.State == DeviceMainteabcePlanState.Auditing)
            {
                await _planFlowableHelper.TryAuditPlanAsync(plan);
            }

            await _deviceMainteabcePlanRepository.UpdateAsync(plan);
            return ObjectMapper.Map<DeviceMainteabcePlan, DeviceMainteabcePlanDto>(plan);
        }

        /// <summary>
        /// The repository's GetAsync throws when no plan has this id.
        /// </summary>
        public async Task<DeviceMainteabcePlanDto> GetAsync(Guid id)
        {
            var deviceMainteabcePlan = await _deviceMainteabcePlanRepository.GetAsync(id);

            return ObjectMapper.Map<DeviceMainteabcePlan, DeviceMainteabcePlanDto>(deviceMainteabcePlan);
        }

        /// <summary>
        /// Count and page use the same filters, so the total matches the pages returned.
        /// </summary>
        public async Task<PagedResultDto<DeviceMainteabcePlanDto>> GetListAsync(GetListInput input)
        {
            List<Guid>? ids = null;
            // Business-type key passed to the process-instance lookup to select plan approvals.
            string processInstanceKey = "PlanMaintenanceManagement.MaintenancePlan.Result";
            if (input.State.HasValue)
            {
                // The id list is filled only when filtering by Auditing. For any other state, or
                // no state, ids stays null when passed to the repository.
                if (input.State.Value == DeviceMainteabcePlanState.Auditing)
                {
                    ids = await _processInstanceAppService.GetAuditingBusinessIdListAsync(new GetAuditingProcessInstanceListDto()
                    {
                        BusinessType = processInstanceKey,
                        UserId = CurrentUser.GetId(),
                    });
                }
            }
            var count = await _deviceMainteabcePlanRepository.GetCountAsync(
               input.Filter, input.BeginTime, input.EndTime, input.IsPublish, input.State, ids
            );

            var planList = await _deviceMainteabcePlanRepository
                .GetListAsync(input.Filter, input.BeginTime, input.EndTime, input.IsPublish,
                            input.State, ids,
                            input.Sorting, input.SkipCount, input.MaxResultCount);

            return new PagedResultDto<DeviceMainteabcePlanDto>(
                count, ObjectMapper.Map<List<DeviceMainteabcePlan>, List<DeviceMainteabcePlanDto>>(planList));
        }
        /// <summary>
        /// Maps a numeric audit result onto the plan state: 1 gives Approving, 2 gives AuditPass
        /// and publishes at once, and 3 gives AuditFail. Any other value leaves the state
        /// unchanged, but the plan is still updated and saved immediately.
        /// </summary>
        [Obsolete]
        public async Task AuditAsync(AuditDto input)
        {
            var plan = await _deviceMainteabcePlanRepository.GetAsync(input.BusinessId);
            switch (input.Result)
            {
                case 1:
                    plan.SetState(DeviceMainteabcePlanState.Approving);
                    break;
                case 2:
                    plan.SetState(DeviceMainteabcePlanState.AuditPass);
                    plan.Publish();
                    break;
                case 3:
                    plan.SetState(DeviceMainteabcePlanState.AuditFail);
                    break;
            }
            await _deviceMainteabcePlanRepository.UpdateAsync(plan, autoSave: true);
        }

        /// <summary>
        /// Publishing is allowed only from AuditPass. The obsolete AuditAsync publishes directly
        /// when result 2 arrives.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceMainteabcePlan.Publish")]
        public async Task PublishAsync(Guid id)
        {
            var plan = await _deviceMainteabcePlanRepository.GetAsync(id);
            if (plan.State != DeviceMainteabcePlanState.AuditPass)
            {
                throw new UserFriendlyException("请审核后再发布！", logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
            }
            plan.Publish();
            await _deviceMainteabcePlanRepository.UpdateAsync(plan);
        }

        [Authorize("DeviceMainteabces.DeviceMainteabcePlan.Edit")]
        public async Task<DeviceMainteabcePlanDeviceDto> UpdatePlanDeviceAsync(DeviceMainteabcePlanDeviceUpdateDto input)
        {
            var plan = await _deviceMainteabcePlanRepository.GetAsync(input.DeviceMainteabcePlanId);
            // The Devices collection must be loaded first. Both UpdateDevice and the row lookup
            // for the return value work against this in-memory collection.
            await _deviceMainteabcePlanRepository.EnsureCollectionLoadedAsync(plan, x => x.Devices);
            plan.UpdateDevice(input.DeviceId, input.DeviceName, input.DeviceCode, input.ManageOrganizationUnitId, input.PlaceOfStorage, input.WorkCenter, input.IsMainteabce, input.Remark);
            await _deviceMainteabcePlanRepository.UpdateAsync(plan);

            // The row returned is found by DeviceId after the update has been applied.
            return ObjectMapper.Map<DeviceMainteabcePlanDevice, DeviceMainteabcePlanDeviceDto>(
                plan.Devices.FirstOrDefault(x => x.DeviceId == input.DeviceId));
        }

        /// <summary>
        /// The filters run in the database. DeviceName matches as a substring, and the other fields
        /// match exactly. All matches are loaded and then paged in memory, so the total is the full
        /// match count. For example, with 45 matches, SkipCount 40 and MaxResultCount 10, five rows
        /// are returned and the total is 45.
        /// </summary>
        public async Task<PagedResultDto<DeviceMainteabcePlanDeviceDto>> GetPlanDevicesAsync(GetPlanDeviceListInput input)
        {
            var devices = await (await _deviceMainteabcePlanDeviceRepository.GetQueryableAsync())
                .Where(x => x.DeviceMainteabcePlanId == input.DeviceMainteabcePlanId)
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.DeviceName.Contains(input.Filter))
                .WhereIf(input.ManageOrganizationUnitId.HasValue, x => x.ManageOrganizationUnitId.HasValue 
                    && x.ManageOrganizationUnitId.Value == input.ManageOrganizationUnitId.Value)
                .WhereIf(!input.PlaceOfStorage.IsNullOrWhiteSpace(), x => x.PlaceOfStorage == input.PlaceOfStorage)
                .WhereIf(!input.WorkCenter.IsNullOrWhiteSpace(), x => x.WorkCenter == input.WorkCenter)
                .WhereIf(input.IsMainteabce.HasValue, x => x.IsMainteabce == input.IsMainteabce)
                .ToListAsync();
            var result = devices.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            return new PagedResultDto<DeviceMainteabcePlanDeviceDto>(devices.Count(), ObjectMapper.Map<List<DeviceMainteabcePlanDevice>, List<DeviceMainteabcePlanDeviceDto>>(result));
        }

        /// <summary>
        /// Uses the same filtering and in-memory paging as GetPlanDevicesAsync. Each returned row
        /// is then filled in one at a time with its review's maintenance record and a work order.
        /// </summary>
        public async Task<PagedResultDto<DeviceMainteabcePlanDeviceWithWorkOrderDetailDto>> GetPlanDevicesWithOrderDetailAsync(GetPlanDeviceListInput input)
        {
            var devices = await (await _deviceMainteabcePlanDeviceRepository.GetQueryableAsync())
                .Where(x => x.DeviceMainteabcePlanId == input.DeviceMainteabcePlanId)
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.DeviceName.Contains(input.Filter))
                .WhereIf(input.ManageOrganizationUnitId.HasValue, x => x.ManageOrganizationUnitId.HasValue
                   && x.ManageOrganizationUnitId.Value == input.ManageOrganizationUnitId.Value)
                .WhereIf(!input.PlaceOfStorage.IsNullOrWhiteSpace(), x => x.PlaceOfStorage == input.PlaceOfStorage)
                .WhereIf(!input.WorkCenter.IsNullOrWhiteSpace(), x => x.WorkCenter == input.WorkCenter)
                .WhereIf(input.IsMainteabce.HasValue, x => x.IsMainteabce == input.IsMainteabce)
                .ToListAsync();
            var finalDevices = devices.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var planDeviceWithWorkOrders = new List<DeviceMainteabcePlanDeviceWithWorkOrderDetailDto>();
            foreach (var planDevice in finalDevices)
            {
                DeviceMainteabcePlanDeviceWithWorkOrderDetailDto planDeviceWithWorkOrder = new()
                {
                    DeviceMainteabcePlanDevice = ObjectMapper.Map<DeviceMainteabcePlanDevice, DeviceMainteabcePlanDeviceDto>(planDevice)
                };
                // Rows without a review, or whose review has no DeviceMainteabceId, keep the extra
                // fields unset.
                if (planDevice.DeviceReviewId.HasValue)
                {
                    var deviceReview = await _deviceReviewRepository.GetAsync(planDevice.DeviceReviewId.Value);
                    if (deviceReview.DeviceMainteabceId.HasValue)
                    {
                        // These services are resolved lazily, only when a row needs them.
                        var deviceMainteabce = await LazyServiceProvider.LazyGetRequiredService<IDeviceMainteabceAppService>()
                            .GetAsync(deviceReview.DeviceMainteabceId.Value);
                        planDeviceWithWorkOrder.DeviceMainteabce = deviceMainteabce;
                        // Only the first work order found for the maintenance id is attached.
                        var workOrder = await LazyServiceProvider.LazyGetRequiredService<IDeviceMainteabceWorkOrderRepository>()
                            .FirstOrDefaultAsync(x => x.DeviceMainteabceId == deviceReview.DeviceMainteabceId.Value);
                        planDeviceWithWorkOrder.DeviceMainteabceWorkOrder = ObjectMapper.Map<DeviceMainteabceWorkOrder, DeviceMainteabceWorkOrderDto>(workOrder);
                    }
                }
                planDeviceWithWorkOrders.Add(planDeviceWithWorkOrder);
            }
            return new PagedResultDto<DeviceMainteabcePlanDeviceWithWorkOrderDetailDto>(
                    devices.Count(),
                    planDeviceWithWorkOrders
                );
        }

        /// <summary>
        /// Paging and filtering happen in the repository. For each row, the device with its asset,
        /// the plan and the review are fetched in turn, which gives up to three lookups per row.
        /// </summary>
        public async Task<PagedResultDto<DeviceMainteabcePlanDeviceWithDetailDto>> GetDeviceMainteabcePlanDeviceWithDetailAsync(GetPlanDeviceWithDetailListInput input)
        {
            var count = await _deviceMainteabcePlanDeviceRepository.GetCountAsync(input.PlanFilter, input.BeginTime, input.EndTime,
                input.PlanDeviceFilter, input.ManageOrganizationUnitId, input.PlaceOfStorage, input.WorkCenter, input.State);
            var planDevices = await _deviceMainteabcePlanDeviceRepository.GetListAsync(
                input.PlanFilter, input.BeginTime, input.EndTime, input.PlanDeviceFilter,
                input.ManageOrganizationUnitId, input.PlaceOfStorage, input.WorkCenter,
                input.State,
                input.Sorting, input.SkipCount, input.MaxResultCount);

            var planDeviceWithDetails = new List<DeviceMainteabcePlanDeviceWithDetailDto>();

            foreach (var planDevice in planDevices)
            {
                var planDeviceWithDetail = ObjectMapper.Map<DeviceMainteabcePlanDevice, DeviceMainteabcePlanDeviceWithDetailDto>(planDevice);

                if (planDevice.DeviceId.HasValue)
                {
                    var deviceWithAsset = await LazyServiceProvider.LazyGetRequiredService<IDeviceAppService>()
                        .GetDeviceWithAssetAsync(planDevice.DeviceId.Value);
                    planDeviceWithDetail.DeviceWithAsset = deviceWithAsset;
                }

                // FindAsync returns null instead of throwing when the plan is missing. The
                // frontend-friendly method below uses GetAsync, which throws in that case.
                var plan = await _deviceMainteabcePlanRepository.FindAsync(planDevice.DeviceMainteabcePlanId);
                planDeviceWithDetail.DeviceMainteabcePlan = ObjectMapper.Map<DeviceMainteabcePlan, DeviceMainteabcePlanDto>(plan);

                if (planDevice.DeviceReviewId.HasValue)
                {
                    var deviceReview = await _deviceReviewRepository.GetAsync(planDevice.DeviceReviewId.Value);
                    planDeviceWithDetail.DeviceReview = ObjectMapper.Map<DeviceReview, DeviceReviewDto>(deviceReview);
                }
                planDeviceWithDetails.Add(planDeviceWithDetail);
            }

            return new PagedResultDto<DeviceMainteabcePlanDeviceWithDetailDto>(count, planDeviceWithDetails);
        }

        /// <summary>
        /// Returns the same paged rows as GetDeviceMainteabcePlanDeviceWithDetailAsync, flattened
        /// with plan fields and display names. Each row can cost up to six lookups.
        /// </summary>
        public async Task<PagedResultDto<FrontendFriendlyDeviceMainteabcePlanDeviceDto>>
            GetFrontendFriendlyDeviceMainteabcePlanDeviceAsync(GetPlanDeviceWithDetailListInput input)
        {
            var count = await _deviceMainteabcePlanDeviceRepository.GetCountAsync(input.PlanFilter, input.BeginTime, input.EndTime, input.PlanDeviceFilter,
                input.ManageOrganizationUnitId, input.PlaceOfStorage, input.WorkCenter, input.State);
            var planDevices = await _deviceMainteabcePlanDeviceRepository.GetListAsync(
                input.PlanFilter, input.BeginTime, input.EndTime, input.PlanDeviceFilter,
                input.ManageOrganizationUnitId, input.PlaceOfStorage, input.WorkCenter,
                input.State,
                input.Sorting, input.SkipCount, input.MaxResultCount);

            // These two services are resolved once, before the loop, and reused for every row.
            var baseDataAppService = LazyServiceProvider.LazyGetRequiredService<IBaseDataAppService>();
            var organizationUnitLookupAppService = LazyServiceProvider.LazyGetRequiredService<IHdOrganizationUnitLookupAppService>();

            var result = new List<FrontendFriendlyDeviceMainteabcePlanDeviceDto>();
            foreach (var planDevice in planDevices)
            {
                var planDeviceDto = ObjectMapper.Map<DeviceMainteabcePlanDevice, FrontendFriendlyDeviceMainteabcePlanDeviceDto>(planDevice);
                if (planDevice.DeviceId != null)
                {
                    // Only the device's AssetId is copied across; the rest of the device is not
                    // used.
                    var device = await LazyServiceProvider.LazyGetRequiredService<IDeviceAppService>().GetAsync(planDevice.DeviceId.Value);
                    planDeviceDto.AssetId = device.AssetId;
                }
                if (planDevice.DeviceReviewId.HasValue)
                {
                    var deviceReview = await _deviceReviewRepository.GetAsync(planDevice.DeviceReviewId.Value);
                    planDeviceDto.DeviceReview = ObjectMapper.Map<DeviceReview, DeviceReviewDto>(deviceReview);
                }

                // Copies the plan's time range, integral flag and name onto every row.
                var plan = await _deviceMainteabcePlanRepository.GetAsync(planDevice.DeviceMainteabcePlanId);
                planDeviceDto.BeginTime = plan.BeginTime;
                planDeviceDto.EndTime = plan.EndTime;
                planDeviceDto.IsIntegralMaintenance = plan.IsIntegralMaintenance;
                planDeviceDto.DeviceMainteabcePlanName = plan.Name;

                if (planDevice.ManageOrganizationUnitId.HasValue)
                {
                    var org = await organizationUnitLookupAppService.GetAsync(planDevice.ManageOrganizationUnitId.Value);
                    planDeviceDto.ManageOrganizationUnitName = org.DisplayName;
                }
                // PlaceOfStorage is stored as a string. If it parses as a Guid, it is replaced by
                // that base-data record's Name. Otherwise the raw string is shown, so "Line A"
                // stays "Line A".
                planDeviceDto.PlaceOfStorageName = planDevice.PlaceOfStorage;
                if (!planDevice.PlaceOfStorage.IsNullOrWhiteSpace()
                    && Guid.TryParse(planDevice.PlaceOfStorage, out var placeOfStorageId))
                {
                    var placeOfStorage = await baseDataAppService.GetAsync(placeOfStorageId);
                    planDeviceDto.PlaceOfStorageName = placeOfStorage.Name;
                }
                // Resolved the same way as PlaceOfStorage: a Guid string becomes the base-data
                // name, and any other text is kept as it is.
                planDeviceDto.WorkCenterName = planDevice.WorkCenter;
                if (!planDevice.WorkCenter.IsNullOrWhiteSpace()
                    && Guid.TryParse(planDevice.WorkCenter, out var workCenterId))
                {
                    var workCenter = await baseDataAppService.GetAsync(workCenterId);
                    planDeviceDto.WorkCenterName = workCenter.Name;
                }

                result.Add(planDeviceDto);
            }

            return new PagedResultDto<FrontendFriendlyDeviceMainteabcePlanDeviceDto>(count, result);
        }
    }
}
