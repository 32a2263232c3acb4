/*
 * Background job that mirrors a work order's state onto the matching device entry of its
 * maintenance package, then lets the package recompute its own state. It switches to the tenant in
 * the arguments, finds the order, takes its first device and looks that device up by DeviceId
 * among the package's devices; any exception is logged and swallowed, so the job itself finishes
 * normally.
 */
namespace Jalrinix.DeviceManagement.DeviceMainteabces.Packagess;

using System;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
//日常维保工作的状态同步
public class DeviceMainteabcePackageStateHandlerJob : AsyncBackgroundJob<DeviceMainteabcePackageStateHandlerJobArgs>, ITransientDependency
{
  private readonly IDeviceMainteabcePackageRepository _deviceMainteabcePackageRepository;
  /// <summary>
  /// Not set by the constructor; it must be assigned before ExecuteAsync runs.
  /// </summary>
  public ICurrentTenant CurrentTenant { get; set; }
  private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrderRepository;
  public DeviceMainteabcePackageStateHandlerJob(IDeviceMainteabcePackageRepository deviceMainteabcePackageRepository, IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrders)
  {

    _deviceMainteabcePackageRepository = deviceMainteabcePackageRepository;
    _deviceMainteabceWorkOrderRepository = deviceMainteabceWorkOrders;
  }
  [UnitOfWork]
  public override async Task ExecuteAsync(DeviceMainteabcePackageStateHandlerJobArgs args)
  {
    try
    {

      using (CurrentTenant.Change(args.TenantId))
      {
        

        Logger.LogWarning($"工单变化,同步任务包");
        var workOrder = await _deviceMainteabceWorkOrderRepository.FindAsync(args.WorkOrderId);
        if (workOrder == null)
        {
          Logger.LogWarning($"工单id{args.WorkOrderId}不存在！");
          return;
        }
        // Orders without a PackageId have no package to update, so the job stops here.
        if (workOrder.PackageId == null)
        {
          Logger.LogWarning($"工单没有关联任务包，可能是老数据！");
          return;
        }
        var device = workOrder.Devices.FirstOrDefault();
        // An empty Devices collection may only mean it was not loaded yet, so it is loaded and
        // read again.
        if (device == null)
        {
          await _deviceMainteabceWorkOrderRepository.EnsureCollectionLoadedAsync(workOrder,x=>x.Devices);
          device =  workOrder.Devices.FirstOrDefault();
        }

        var pkg = await _deviceMainteabcePackageRepository.GetAsync(workOrder.PackageId.Value);
        await _deviceMainteabcePackageRepository.EnsureCollectionLoadedAsync(pkg, x => x.Devices);

        var packageDevice = pkg.Devices.FirstOrDefault(x => x.DeviceId == device.DeviceId);
        if (packageDevice != null)
        {
          // Mapping: InProgress becomes Working, Completed stays Completed, Confirmed becomes
          // Finish; any other order state leaves the device entry unchanged.
          if (workOrder.State == WorkOrderState.InProgress)
          {
            packageDevice.SetState(DeviceMainteabcePackageState.Working);
          }
          if (workOrder.State == WorkOrderState.Completed)
          {
            packageDevice.SetState(DeviceMainteabcePackageState.Completed);
          }
          if (workOrder.State == WorkOrderState.Confirmed)
          {
            packageDevice.SetState(DeviceMainteabcePackageState.Finish);
          }
          // Runs after the device entry changes so the package state follows its devices.
          pkg.SyncState();
          Logger.LogWarning($"当前状态:{packageDevice.State}");
        }
        // The package is saved even when no device entry matched.
        await _deviceMainteabcePackageRepository.UpdateAsync(pkg);
      }

    }
    catch (Exception ex)
    {
      Logger.LogWarning($"同步任务包出错");
      Logger.LogException(ex);
    }

  }
}
public class DeviceMainteabcePackageStateHandlerJobArgs
{
  public Guid WorkOrderId { get; set; }
  public Guid? TenantId { get; set; }
}
