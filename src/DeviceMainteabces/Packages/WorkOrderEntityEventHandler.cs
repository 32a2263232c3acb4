/*
 * Whenever a maintenance work order entity changes, this handler logs the event and enqueues a
 * package-state background job for that work order. The job args carry only the work order id and
 * tenant id, so the job works from those ids rather than from the entity in the event.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Packages
{
    /// <summary>
    /// A transient local-event handler for the entity-changed event of work orders, which ABP
    /// raises on create, update and delete.
    /// </summary>
    public class WorkOrderEntityEventHandler : ILocalEventHandler<EntityChangedEventData<DeviceMainteabceWorkOrder>>, ITransientDependency
    {
        public ILogger<WorkOrderEntityEventHandler> Logger { get; set; }
        private readonly IBackgroundJobManager _backgroundJobManager;
        public WorkOrderEntityEventHandler(IBackgroundJobManager backgroundJobManager)
        {
            // Starts with the null logger so logging calls never fail; a real logger can be
            // assigned through the public property.
            Logger = NullLogger<WorkOrderEntityEventHandler>.Instance;
            _backgroundJobManager = backgroundJobManager;
        }

        /// <summary>
        /// The unit-of-work scope wraps the enqueue call, so the job record is saved when the unit
        /// of work completes.
        /// </summary>
        [UnitOfWork]
        public virtual async Task HandleEventAsync(EntityChangedEventData<DeviceMainteabceWorkOrder> eventData)
        {
            Logger.LogInformation("PM实体数据变化处理程序：WorkOrderEntityEventHandler.HandleEventAsync。");
            // The whole event payload is serialized, including the entity, so this log line grows
            // with the work order's size.
            Logger.LogInformation("eventData数据：" + JsonConvert.SerializeObject(eventData));

         //生成jobArgs队列中迸发执行
         //触发打包状态事件
          await _backgroundJobManager.
              EnqueueAsync(
              new DeviceMainteabcePackageStateHandlerJobArgs { WorkOrderId = eventData.Entity.Id,TenantId=eventData.Entity.TenantId},
                 BackgroundJobPriority.Normal,
                  TimeSpan.FromSeconds(5)
              );

        }
    }
}
