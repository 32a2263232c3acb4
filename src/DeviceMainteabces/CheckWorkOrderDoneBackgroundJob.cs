using System;
using System.Threading.Tasks;
using Jalrinix.DeviceManagement.DeviceMainteabces.Workers;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>
    /// The manual trigger of one work order's result flow: in the order's tenant it does what a
    /// tick of the result synchronizer does for each order.
    /// </summary>
    public class CheckWorkOrderDoneBackgroundJob : AsyncBackgroundJob<CheckWorkOrderDoneBackgroundJobArgs>, ITransientDependency
    {
        private readonly WorkOrderResultSynchronizer _workOrderResultSynchronizer;
        private readonly IServiceProvider _serviceProvider;

        public ICurrentTenant CurrentTenant { get; set; }
        public CheckWorkOrderDoneBackgroundJob(WorkOrderResultSynchronizer workOrderResultSynchronizer, IServiceProvider serviceProvider)
        {
            _workOrderResultSynchronizer = workOrderResultSynchronizer;
            _serviceProvider = serviceProvider;
        }
        [UnitOfWork]
        public override async Task ExecuteAsync(CheckWorkOrderDoneBackgroundJobArgs args)
        {
            using (CurrentTenant.Change(args.TenantId))
            {
                await _workOrderResultSynchronizer.SyncWorkOrdersAsync(_serviceProvider, args.WorkOrderId);
            }
        }
    }
}
