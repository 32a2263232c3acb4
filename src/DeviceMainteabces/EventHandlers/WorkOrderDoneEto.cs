/*
 * Event raised once every list item of a maintenance work order has a result, carrying the order
 * id and tenant.
 */
using System;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.EventHandlers
{
    /// <summary>
    /// 工单完成事件
    /// </summary>
    [EventName("Jalrinix.DeviceManagement.WorkOrder.Done")]
    public class WorkOrderDoneEto : IMultiTenant
    {
        public Guid WorkOrderId { get; set; }

        public Guid? TenantId { get; set; }
    }
}
