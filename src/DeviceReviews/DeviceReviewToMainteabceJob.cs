/*
 * Background job that switches to the tenant named in its arguments and asks the review manager
 * whether the review can yield maintenance. If it can, the maintenance manager creates it with the
 * given default organization unit. A review that fails the check is logged with a warning, and the
 * job ends without error.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceReviews
{
    public class DeviceReviewToMainteabceJob: AsyncBackgroundJob<DeviceReviewToMainteabceJobArgs>, ITransientDependency
    {

        public ICurrentTenant CurrentTenant { get; set; }
        private readonly IDeviceReviewManager _deviceReviewManager;
        private readonly IDeviceMainteabceManager _deviceMainteabceManager;

        public DeviceReviewToMainteabceJob(IDeviceReviewManager deviceReviewManager, IDeviceMainteabceManager deviceMainteabceManager)
        {
            _deviceReviewManager = deviceReviewManager;
            _deviceMainteabceManager = deviceMainteabceManager;
        }

        [UnitOfWork]
        public override async Task ExecuteAsync(DeviceReviewToMainteabceJobArgs args)
        {
            // The job runs outside any request, so the tenant must be set here for both manager
            // calls. Disposing the scope restores the previous tenant.
            using (CurrentTenant.Change(args.TenantId))
            {
                var ismainteabceable = await _deviceReviewManager.IsMainteabceableAsync(args.DeviceReviewId);

                if (!ismainteabceable)
                {
                    Logger.LogWarning($"[DeviceReviewToMainteabceJob] 没有结果指定sop：{args.DeviceReviewId}");

                    return;
                }
                
                Logger.LogInformation("设备回顾生成维保方案后台作业开始！");
                await _deviceMainteabceManager.CreateDeviceMainteabceByDeviceReviewAsync(args.DeviceReviewId,args.DefaultOrganizationUnitId);

                Logger.LogInformation("设备回顾生成维保方案后台作业结束！");
            }
        }
    }
}
