using System;
using System.Threading.Tasks;
using Messaging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Jobs;

/// <summary>
/// Sends the 工单创建 message of a new work order to its executor, or to its organization unit while
/// it has none.
/// </summary>
public class WorkOrderNotificationJob:AsyncBackgroundJob<WorkOrderNotificationJobArgs>,ITransientDependency
{
    public ICurrentTenant CurrentTenant { get;  }
    private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrderRepository;
    private readonly IMessageSender _messageSender;
    public WorkOrderNotificationJob(ICurrentTenant currentTenant,IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrderRepository,IMessageSender messageSender)
    {
        CurrentTenant = currentTenant;
        _deviceMainteabceWorkOrderRepository = deviceMainteabceWorkOrderRepository;
        _messageSender = messageSender;
    }
    [UnitOfWork]
    public override async Task ExecuteAsync(WorkOrderNotificationJobArgs args)
    {
        // The args carry only the ids, so the order is reloaded in its own tenant.
        using var change = CurrentTenant.Change(args.TenantId);
        var workOrder = await _deviceMainteabceWorkOrderRepository.FindAsync(args.WorkOrderId);
        // A deleted order, or one with neither executor nor unit, has nobody to tell.
        var recipient = workOrder?.Executor ?? workOrder?.OrganizationUnitId;
        if (recipient != null)
        {
            await _messageSender.SendAsync(recipient.Value, "工单创建", $"工单编号：{workOrder.Code}，工单名称：{workOrder.WorkOrderName}");
        }
    }
}
