/*
 * Handles the local event raised when a DeviceMainteabceWorkOrder entity is created, by queueing a
 * background job whose args carry the new order's tenant id and id. The handler runs inside a unit
 * of work. Any exception from queueing is logged and not rethrown, and the logger stays a no-op
 * unless one is set through the public Logger property.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Jobs;

public class WorkOrderCreatedLocalEventHandler :
    ILocalEventHandler<EntityCreatedEventData<DeviceMainteabceWorkOrder>>,
    ITransientDependency
{
    public ILogger<WorkOrderCreatedLocalEventHandler> Logger { get; set; }

    private readonly IBackgroundJobManager _backgroundJobManager;


    public WorkOrderCreatedLocalEventHandler(IBackgroundJobManager backgroundJobManager)
    {
        // Starting from the null logger means the Logger calls below never hit a null, even when
        // nothing sets the property.
        Logger = NullLogger<WorkOrderCreatedLocalEventHandler>.Instance;
        _backgroundJobManager = backgroundJobManager;
    }

    [UnitOfWork]
    public virtual async Task HandleEventAsync(EntityCreatedEventData<DeviceMainteabceWorkOrder> eventData)
    {
        try
        {
            Logger.LogInformation("创建<工单创建>消息后台作业");

            // Only the tenant id and the work order id go into the job args, not the entity
            // itself.
            await _backgroundJobManager.EnqueueAsync(
                new WorkOrderNotificationJobArgs
                {
                    TenantId = eventData.Entity.TenantId,
                    WorkOrderId = eventData.Entity.Id
                }
            );
        }
        catch (Exception exception)
        {
            // Because the exception is only logged, a failed enqueue leaves no job behind and
            // nothing is rethrown to the code that raised the event.
            Logger.LogException(exception);
        }
    }
}
