/*
 * A periodic worker scans all tenants for packages waiting to be packaged and enqueues one
 * package-state job per work order in those packages. It reads the packages with the tenant filter
 * off, then switches the current tenant to each package's tenant before loading that package's
 * work orders. The jobs use the same args type as the work order change handler, spaced out by
 * growing delays.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Packagess
{
    /// <summary>
    /// Runs on a timer in its own service scope; repositories and the job manager come from the
    /// worker context's scope on each run.
    /// </summary>
    public class PackageStateSynchronizer :AsyncPeriodicBackgroundWorkerBase
    {
        protected IDataFilter<IMultiTenant> MultiTenantDataFilter { get; set; }
        public ICurrentTenant CurrentTenant { get; set; }
        public PackageStateSynchronizer(
            IDataFilter<IMultiTenant> dataFilter,
          
            AbpAsyncTimer timer,
            IServiceScopeFactory serviceScopeFactory) : base(timer, serviceScopeFactory)
        {
            MultiTenantDataFilter = dataFilter;
            // The period is in milliseconds: 23 × 60 × 60 × 1000 = 82,800,000.
            Timer.Period = 23 * 60 * 60 * 1000; //23 hours
            // A first scan runs at startup instead of after the first full period.
            Timer.RunOnStart = true;
        }

        [UnitOfWork]
        protected async override Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
        {
            try
            {
                Logger.LogDebug("检测任务包状态");

                var packageRepository= workerContext.ServiceProvider
                        .GetRequiredService<IDeviceMainteabcePackageRepository>();

                var workOrderRepository= workerContext.ServiceProvider
                        .GetRequiredService<IDeviceMainteabceWorkOrderRepository>();

                var backgroundJobManager = workerContext.ServiceProvider
                        .GetRequiredService<IBackgroundJobManager>();

                // Stays empty if no package is waiting, so the loop below does nothing.
                var packages= new List<DeviceMainteabcePackage>();
               
                //跨租户查询待打包状态的任务包
                using (MultiTenantDataFilter.Disable())
                {
                    // With the filter disabled, this query returns waiting packages from every
                    // tenant; the filter is back on once the block ends.
                    packages = await (await packageRepository.GetQueryableAsync()).Where(x=> x.State == PackageState.WaitPackage).ToDynamicListAsync<DeviceMainteabcePackage>();
                }

                // Each package is handled in its own tenant, so the work order query below only
                // sees rows of that tenant.
                foreach (var item in packages)
                {
                    //更改上下文租户
                    using (CurrentTenant.Change(item.TenantId))
                    {
                        //获取任务包下的工单
                        var workOrders = await (await workOrderRepository.GetQueryableAsync()).Where(x=>x.PackageId.HasValue&&x.PackageId.Value==item.Id).ToListAsync();

                        // A package with no work orders enqueues nothing.
                        if (workOrders.IsNullOrEmpty()) 
                            continue;
                        else
                        {
                            //生成orderJobArgs队列中迸发执行
                            //触发打包状态事件
                            int delay = 1;
                            // The delay resets for each package; for three work orders the jobs
                            // start after 11, 21 and 31 seconds.
                            foreach (var workOrder in workOrders)
                            {
                                delay += 10;

                                await backgroundJobManager.
                                    EnqueueAsync(
                                    new DeviceMainteabcePackageStateHandlerJobArgs { WorkOrderId = workOrder.Id, TenantId = workOrder.TenantId },
                                       BackgroundJobPriority.Normal,
                                         TimeSpan.FromSeconds(delay)
                                    );
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception ends this run, so later packages are not processed until the next
                // period; the error is only logged.
                Logger.LogException(ex);
            }
        }
    }
}
