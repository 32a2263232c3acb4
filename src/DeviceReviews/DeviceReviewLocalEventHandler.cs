/*
 * Reacts to a published device review by queueing a background job that turns it into maintenance
 * work, unless the review is a draft. The job arguments carry the review id and its tenant, plus
 * the first organization unit of the review's creator when a creator is recorded.
 */
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.Users;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceReviews
{
    public class DeviceReviewLocalEventHandler : ILocalEventHandler<DeviceReviewPublishEventData>, ITransientDependency
    {

        private readonly IBackgroundJobManager _backgroundJobManager;
        private readonly IHdUserAppService _userAppService;

        public ILogger<DeviceReviewLocalEventHandler> Logger { get; set; }

        public DeviceReviewLocalEventHandler(IHdUserAppService hdUserAppService,IBackgroundJobManager backgroundJobManager)
        {
            _userAppService = hdUserAppService;
            _backgroundJobManager = backgroundJobManager;
        }

        /// <summary>
        /// Virtual so that ABP's unit-of-work interception can wrap the call, which puts the
        /// organization lookup inside that unit of work.
        /// </summary>
        [UnitOfWork]
        public virtual async Task HandleEventAsync(DeviceReviewPublishEventData eventData)
        {
            if (!eventData.Entity.IsDraft)
            {
                
                Logger.LogInformation($"处理设备回顾{eventData.Entity.Id}的发布事件！");
                var args = new DeviceReviewToMainteabceJobArgs
                {
                    DeviceReviewId = eventData.Entity.Id,
                    TenantId = eventData.Entity.TenantId
                };

                // With no creator, or a creator who belongs to no organization unit,
                // DefaultOrganizationUnitId stays null and the job receives no default.
                if (eventData.Entity.CreatorId.HasValue)
                {
                    var organization = (await _userAppService.GetOrganizationUnitsAsync(eventData.Entity.CreatorId.Value, false))
                        .FirstOrDefault();

                    args.DefaultOrganizationUnitId = organization?.Id;
                }
                await _backgroundJobManager.EnqueueAsync(args);


                Logger.LogInformation($"处理设备回顾{eventData.Entity.Id}的后台任务已发布！");
            }

        }
    }
}
