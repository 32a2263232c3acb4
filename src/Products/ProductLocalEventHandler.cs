/*
 * Reacts to local entity events. When a Product is created with a template id, it queues two
 * background jobs for that product: one to build its product tree SOP from the template, and one
 * to create its failure modes. It also subscribes to ProductTree deletion events.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;

using Volo.Abp.Uow;


namespace Jalrinix.DeviceManagement.Products
{
     /// <summary>
     /// Registered as transient, so the container may build a new instance for each dispatch. The
     /// handler keeps no state beyond the injected job manager.
     /// </summary>
     public class ProductLocalEventHandler :
        ILocalEventHandler<Volo.Abp.Domain.Entities.Events.EntityCreatedEventData<Product>>,
        ILocalEventHandler<Volo.Abp.Domain.Entities.Events.EntityDeletedEventData<ProductTree>>,
        ITransientDependency
    {
        private readonly IBackgroundJobManager _backgroundJobManager;


        public ProductLocalEventHandler(IBackgroundJobManager backgroundJobManager)
        {
            _backgroundJobManager = backgroundJobManager;
        }

        [UnitOfWork]
        public virtual async Task HandleEventAsync(Volo.Abp.Domain.Entities.Events.EntityCreatedEventData<Product> eventData)
        {
            // A product without a template id queues neither job.
            if (eventData.Entity.ProductTemplateId.HasValue)
            {
                // Only ids and the tenant are queued, not the entity, so each job works from
                // whatever it loads when it runs.
                await _backgroundJobManager.EnqueueAsync(new CreateProductTreeSopJobArgs()
                {

                    TenantId = eventData.Entity.TenantId,
                    ProductTemplateId = eventData.Entity.ProductTemplateId.Value,
                    ProductId = eventData.Entity.Id

                });

                await _backgroundJobManager.EnqueueAsync(new Jalrinix.DeviceManagement.FailureModes.CreateFailureModeByProductJobArgs()
                {

                    ProductId=eventData.Entity.Id,
                    TenantId = eventData.Entity.TenantId,
                });

            }
        }

        [UnitOfWork]
        public virtual async Task HandleEventAsync(Volo.Abp.Domain.Entities.Events.EntityDeletedEventData<ProductTree> eventData)
        {
            await Task.CompletedTask;
        }
    }
}
