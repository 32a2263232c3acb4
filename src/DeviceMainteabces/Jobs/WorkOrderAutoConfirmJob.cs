/*
 * Background job that, within the tenant given in its arguments, moves a device maintenance work
 * order from Waiting straight to AuditAccessed.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Jobs;

public class WorkOrderAutoConfirmJob:AsyncBackgroundJob<WorkOrderAutoConfirmJobArgs>,ITransientDependency
{
    public ICurrentTenant CurrentTenant { get;  }
    private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrderRepository;
    public WorkOrderAutoConfirmJob(ICurrentTenant currentTenant,IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrderRepository)
    {
        CurrentTenant = currentTenant;
        _deviceMainteabceWorkOrderRepository = deviceMainteabceWorkOrderRepository;
    }
    [UnitOfWork]
    public override async Task ExecuteAsync(WorkOrderAutoConfirmJobArgs args)
    {
        using var change = CurrentTenant.Change(args.TenantId);
        var workOrder = await _deviceMainteabceWorkOrderRepository.FindAsync(args.WorkOrderId);
        // An order that is gone or no longer Waiting is left alone, so running the job late or
        // twice changes nothing.
        if (workOrder!=null && workOrder.State == WorkOrderState.Waiting)
        {
            //自动确认
            workOrder.SetState(WorkOrderState.AuditAccessed);
            await _deviceMainteabceWorkOrderRepository.UpdateAsync(workOrder, true);
        }
    }
}
/// <summary>
/// Arguments: the order to confirm and the tenant it belongs to; a null TenantId means the host
/// side.
/// </summary>
public class WorkOrderAutoConfirmJobArgs
{
    public Guid WorkOrderId { get; set; }
    public Guid? TenantId { get; set; }
}
