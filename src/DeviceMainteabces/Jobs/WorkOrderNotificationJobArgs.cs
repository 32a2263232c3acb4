using System;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Jobs;

/// <summary>
/// 工单通知作业参数
/// </summary>
public class WorkOrderNotificationJobArgs
{
    /// <summary>
    /// 工单Id
    /// </summary>
    public Guid WorkOrderId { get; set; }

    /// <summary>
    /// 租户Id
    /// </summary>
    public Guid? TenantId { get; set; }
}
