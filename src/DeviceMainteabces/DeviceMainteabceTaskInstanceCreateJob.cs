/*
 * Turns a maintenance work order or a maintenance task package into calendar task instances
 * through ITaskInstanceAppService. ExecuteAsync switches to the tenant named in the job args,
 * loads the entity and the navigation data the builders read, then picks one builder. A work order
 * becomes a single entry. A package becomes a parent entry plus one child entry per device group,
 * with each child pointing to the package id as its parent. Domain states are mapped to Pending,
 * Processing or Processed, and the raw state text and device counts go into ExtraProperties.
 */
using Jalrinix.Abp.Extensions;
using Jalrinix.AbpExtensions.Core.Extensions;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Jalrinix.DeviceManagement.Jobs;
using Jalrinix.TaskSchedule.TaskInstances;
using Jalrinix.TaskSchedule.TaskInstances.Dtos;
using Jalrinix.TaskSchedule.TaskInstances.Extras.TaskPackage;
using Jalrinix.TaskSchedule.TaskInstances.Extras.WorkOrder;
using Jalrinix.WorkList.Jobs;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public class DeviceMainteabceTaskInstanceCreateJob : AsyncBackgroundJob<DeviceMainteabceTaskInstanceCreateJobArgs>, ITransientDependency
    {
        private readonly ITaskInstanceAppService _taskInstanceAppService;
        private readonly Packagess.IDeviceMainteabcePackageRepository _deviceMainteabcePackageRepository;
        private readonly IDeviceMainteabceWorkOrderRepository _mainteabceWorkOrderRepository;
        /// <summary>
        /// Supplies the ids of package child entries. A fresh one is generated on every run, so a
        /// child's id differs between two runs for the same package.
        /// </summary>
        protected IGuidGenerator GuidGenerator { get; }

        /// <summary>
        /// ExecuteAsync uses this without a null check, so it must be set before the job runs.
        /// </summary>
        public ICurrentTenant CurrentTenant { get; set; }
        public DeviceMainteabceTaskInstanceCreateJob(
            IDeviceMainteabceWorkOrderRepository mainteabceWorkOrders,
            Packagess.IDeviceMainteabcePackageRepository deviceMainteabcePackageRepository,
            ITaskInstanceAppService taskInstanceAppService,
            IGuidGenerator guidGenerator)
        {
            _taskInstanceAppService = taskInstanceAppService;
            _mainteabceWorkOrderRepository = mainteabceWorkOrders;
            _deviceMainteabcePackageRepository = deviceMainteabcePackageRepository;
            GuidGenerator = guidGenerator;
        }
        /// <summary>
        /// All lookups, the delete and every CreateOrUpdateAsync call of one run share this unit of
        /// work.
        /// </summary>
        [UnitOfWork]
        public override async Task ExecuteAsync(DeviceMainteabceTaskInstanceCreateJobArgs args)
        {
            // Repositories and the app service below see the job's tenant; the previous tenant
            // comes back when the scope is disposed.
            using (CurrentTenant.Change(args.TenantId))
            {
                // A work order id wins: when both ids are set, PackageId is ignored.
                if (args.WorkOrderId.HasValue)
                {
                    var order = await _mainteabceWorkOrderRepository.FindAsync(args.WorkOrderId.Value);//执行单
                    if (order == null)
                    {
                        Logger.LogWarning($"工单{args.WorkOrderId}未找到");
                        return;
                    }
                    // The builder reads Id, Type, SystemTypeName and OrganizationUnitId from the
                    // maintenance, so the navigation must be loaded first.
                    await _mainteabceWorkOrderRepository.EnsurePropertyLoadedAsync(order, x => x.Mainteabce);
                    await CreateWorkOrderTaskAsync(order.Mainteabce, order);
                }
                else if (args.PackageId.HasValue)
                {
                    var package = await _deviceMainteabcePackageRepository.FindAsync(args.PackageId.Value);
                    if (package == null)
                    {
                        Logger.LogWarning($"任务包{args.PackageId}未找到");
                        return;
                    }
                    await _deviceMainteabcePackageRepository.EnsurePropertyLoadedAsync(package, x => x.Mainteabce);
                    // Devices feed the grouping and every count in CreatePackageTaskAsync; without
                    // this load those would run on an unloaded collection.
                    await _deviceMainteabcePackageRepository.EnsureCollectionLoadedAsync(package, x => x.Devices);
                    await CreatePackageTaskAsync(package.Mainteabce, package);
                }
                else
                {
                    Logger.LogWarning("创建日历任务job必须接收工单id或者任务包id");
                }
            }
        }
        private async Task CreatePackageTaskAsync(DeviceMainteabce dm, DeviceMainteabcePackage dmp)
        {
            // Every failure, such as a null OrganizationUnitId hitting the ! operator, is logged and
            // rethrown: the job fails, its unit of work saves nothing and the old entries stay.
            try
            {
                Logger.LogWarning("更新日历PM任务包数据");
                Logger.LogWarning(JsonConvert.SerializeObject(dmp));
                // Called with the package id before the parent entry is recreated under that same
                // id.
                await _taskInstanceAppService.DeleteAsync(dmp.Id);
                await _taskInstanceAppService.CreateOrUpdateAsync(new CreateTaskInstanceDto()
                {
                    SourceTaskId = dm.Id,
                    SourceParentTaskInstanceId = null,
                    SourceTaskInstanceId = dmp.Id,
                    SourceType = dm.Type == DeviceMainteabceType.工单 ? TaskInstanceType.DeviceMainteabce : TaskInstanceType.WorkOrder,
                    Title = dm.Name + $" ({dmp.BeginTime.ToString("yyyy-MM-dd")}~{dmp.EndTime.ToString("yyyy-MM-dd")})",
                    Group = dm.SystemTypeName,
                    StartTime = dmp.BeginTime,
                    EndTime = dmp.EndTime,
                    Remarks = dm.Name ?? "",
                    Status = GetPackageState(dmp.State),
                    ExtraProperties = new Dictionary<string, string>()
                    {
                     { "Type" , "TaskPackage"  },
                     {"State",dmp.State.GetDescription() },
                     {"WorkListId",null},
                     {"Executor","" },
                     {"TotalCount" , dmp.Devices.Count().ToString()},
                     {"ProcessedCount" , dmp.Devices.Count(x=>x.State==Packages.DeviceMainteabcePackageState.离开设备||x.State==Packages.DeviceMainteabcePackageState.完成).ToString()},
                     {"ProcessingCount" , dmp.Devices.Count(x=>x.State==Packages.DeviceMainteabcePackageState.进入设备).ToString()},
                     {"PendingCount" , dmp.Devices.Count(x=>x.State==Packages.DeviceMainteabcePackageState.生成任务).ToString()},
                    },
                    OrganizationUnitIds = new List<Guid>() { dm.OrganizationUnitId!.Value },
                });
                // Devices with the same Group value share one child entry.
                var deviceGroups = dmp.Devices.GroupBy(x => x.Group).ToList();
                foreach (var deviceGroup in deviceGroups)
                {
                    // GroupBy never yields an empty group, so first is never null. Only its Begin
                    // and End set the child's time span; the other devices' times are ignored.
                    var first = deviceGroup.FirstOrDefault();
                    await _taskInstanceAppService.CreateOrUpdateAsync(new CreateTaskInstanceDto()
                    {
                        SourceTaskId = dm.Id,
                        SourceParentTaskInstanceId = dmp.Id,
                        SourceTaskInstanceId = GuidGenerator.Create(),
                        SourceType = dm.Type == DeviceMainteabceType.工单 ? TaskInstanceType.DeviceMainteabce : TaskInstanceType.WorkOrder,
                        Title = dmp.Mainteabce.Name,
                        Group = dm.SystemTypeName,
                        StartTime = first.Begin,
                        EndTime = first.End,
                        Remarks = dm.Name ?? "",
                        Status = GetPackageGroupState(deviceGroup.ToList()),
                        ExtraProperties = new Dictionary<string, string>()
                    {
                     { "Type" , "TaskPackage"  },
                     {"State",GetPackageGroupState(deviceGroup.ToList()).GetDescription() },
                     {"WorkListId",null},
                     {"Executor","" },
                     {"TotalCount" , deviceGroup.Count().ToString()},
                     {"ProcessedCount" , deviceGroup.Count(x=>x.State==Packages.DeviceMainteabcePackageState.离开设备||x.State==Packages.DeviceMainteabcePackageState.完成).ToString()},
                     {"ProcessingCount" , deviceGroup.Count(x=>x.State==Packages.DeviceMainteabcePackageState.进入设备).ToString()},
                     {"PendingCount" , deviceGroup.Count(x=>x.State==Packages.DeviceMainteabcePackageState.生成任务).ToString()},
                    },
                        OrganizationUnitIds = new List<Guid>() { dm.OrganizationUnitId!.Value },

                    });
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("创建维保任务日历数据失败!");
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// The checks run in order. If every device is 生成任务 or 未生成, the result is Pending.
        /// Otherwise any 进入设备 gives Processing, and anything else gives Processed. For example, 完成
        /// with 未生成 gives Processed, and 进入设备 with 未生成 gives Processing. An empty list gives
        /// Pending, since All is true on no items.
        /// </summary>
        private TaskInstanceStatusEnum GetPackageGroupState(List<DeviceMainteabcePackageDevice> devices)
        {
            if (devices.All(x => x.State == DeviceMainteabcePackageState.生成任务 || x.State == DeviceMainteabcePackageState.未生成))
            {
                return TaskInstanceStatusEnum.Pending;
            }
            if (devices.Any(x => x.State == DeviceMainteabcePackageState.进入设备))
            {
                return TaskInstanceStatusEnum.Processing;
            }
            return TaskInstanceStatusEnum.Processed;
        }
        /// <summary>
        /// Maps the package's own state for the parent entry. The two waiting states map to
        /// Pending, 进入设备 maps to Processing, and the two finished states map to Processed. Any
        /// other value falls back to Pending.
        /// </summary>
        private TaskInstanceStatusEnum GetPackageState(DeviceMainteabcePackageState state)
        {
            switch (state)
            {
                case DeviceMainteabcePackageState.未生成:
                case DeviceMainteabcePackageState.生成任务:
                    return TaskInstanceStatusEnum.Pending;
                case DeviceMainteabcePackageState.进入设备:
                    return TaskInstanceStatusEnum.Processing;
                case DeviceMainteabcePackageState.离开设备:
                case DeviceMainteabcePackageState.完成:
                    return TaskInstanceStatusEnum.Processed;
                default:
                    return TaskInstanceStatusEnum.Pending;
            }
        }
        /// <summary>
        /// Builds one entry under the work order's own id, so a rerun for the same order targets
        /// the same id. Here the catch only logs and does not rethrow: the job still completes and
        /// nothing signals the failure except the log.
        /// </summary>
        private async Task CreateWorkOrderTaskAsync(DeviceMainteabce dm, DeviceMainteabceWorkOrder order)
        {
            try
            {
                Logger.LogDebug("开始创建日历任务实例");
                Logger.LogDebug("时间信息1："+order.BeginTime.ToString());
                Logger.LogDebug("时间信息2："+order.EndTime.ToString());
                await _taskInstanceAppService.CreateOrUpdateAsync(new CreateTaskInstanceDto()
                {
                    SourceTaskId = dm.Id,
                    SourceParentTaskInstanceId = null,
                    SourceTaskInstanceId = order.Id,
                    SourceType = dm.Type == DeviceMainteabceType.工单 ? TaskInstanceType.DeviceMainteabce : TaskInstanceType.WorkOrder,
                    Title = order.WorkOrderName,
                    Group = dm.SystemTypeName,
                    StartTime = order.BeginTime,
                    EndTime = order.EndTime,
                    Remarks = order.WorkOrderName ?? "",
                    Status = GetWorkOrderState(order.State),
                    ExtraProperties = new Dictionary<string, string>()
                    {
                     { "Type" , "WorkOrder"  },
                     { "State", order.State.GetDescription() },
                     { "WorkListId", order.GetProperty("WorkListId")?.ToString() },
                     { "Executor" , order.ExecutorName },
                     { "TotalCount","0" },
                     {"ProcessedCount" ,"0" },
                     { "ProcessingCount" ,"0" },
                     {"PendingCount" ,"0"},
                    },
                    OrganizationUnitIds = new List<Guid>() { dm.OrganizationUnitId!.Value },
                    UserIds = order.Executor.HasValue ? new List<Guid>() { order.Executor.Value } : new List<Guid>(),

                });
            }
            catch (Exception ex)
            {
                Logger.LogWarning("创建维保任务日历数据失败!");
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Only 执行中 maps to Processing. 核签中, 已签发 and 关工单中 map to Processed. All planning, waiting
        /// and not-yet-signed states, and any unlisted value, map to Pending.
        /// </summary>
        private TaskInstanceStatusEnum GetWorkOrderState(WorkOrderState state)
        {
            switch (state)
            {
                case WorkOrderState.待计划:
                    return TaskInstanceStatusEnum.Pending;
                case WorkOrderState.待下发:
                    return TaskInstanceStatusEnum.Pending;
                case WorkOrderState.执行未签发:
                case WorkOrderState.核签未签发:
                    return TaskInstanceStatusEnum.Pending;
                case WorkOrderState.关工单未签发:
                    return TaskInstanceStatusEnum.Pending;
                case WorkOrderState.待执行:
                    return TaskInstanceStatusEnum.Pending;
                case WorkOrderState.执行中:
                    return TaskInstanceStatusEnum.Processing;
                case WorkOrderState.核签中:
                case WorkOrderState.已签发:
                case WorkOrderState.关工单中:
                    return TaskInstanceStatusEnum.Processed;
                default:
                    return TaskInstanceStatusEnum.Pending;
            }
        }
    }
}
