/*
 * Records one device failure as handled by a work order, copying the device's and the order's id,
 * name and code into the record so it reads on its own, along with the failure mode, cause, reason
 * type and measure taken. The record belongs to a tenant and keeps its creation audit. The
 * constructor fixes the tenant and then sets every other field through Update, which later edits
 * also call, while SetFailureModeCode changes just the code and leaves the rest. The repository
 * interface adds filtered, paged listing and a matching count.
 */
using Jalrinix.DeviceManagement.FailureModes;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceFailures;

/// <summary>设备故障记录: the failure that a work order of a device dealt with.</summary>
public class DeviceFailureLogging : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid DeviceId { get; protected set; }
    public virtual string DeviceName { get; protected set; }
    public virtual string DeviceCode { get; protected set; }
    public virtual Guid OrderId { get; protected set; }
    public virtual string OrderTitle { get; protected set; }
    public virtual string OrderCode { get; protected set; }
    public virtual string FailureModeName { get; protected set; }
    public virtual string Description { get; protected set; }
    public virtual string FailureReason { get; protected set; }
    public virtual FailureReasonType ReasonType { get; protected set; }
    public virtual string Measure { get; protected set; }
    /// <summary>The code of the failure mode in the library; empty while the failure is new to it.</summary>
    public virtual string FailureModeCode { get; protected set; }
    public virtual string FailureCategory { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }

    protected DeviceFailureLogging()
    {
    }

    public DeviceFailureLogging(Guid id, Guid deviceId, string deviceName, string deviceCode, Guid orderId, string orderTitle, string orderCode,
        string failureModeName, string description, string failureReason, FailureReasonType reasonType, string measure, string failureModeCode,
        string failureCategory, Guid? tenantId) : base(id)
    {
        // TenantId is set only here; Update has no tenant parameter, so edits keep the record in
        // the tenant it was created for.
        TenantId = tenantId;
        Update(deviceId, deviceName, deviceCode, orderId, orderTitle, orderCode, failureModeName, description, failureReason, reasonType, measure,
            failureModeCode, failureCategory);
    }

    /// <summary>
    /// Overwrites every field except the id, tenant and audit data in one call, so callers pass the
    /// current values for any field they mean to keep.
    /// </summary>
    public virtual void Update(Guid deviceId, string deviceName, string deviceCode, Guid orderId, string orderTitle, string orderCode,
        string failureModeName, string description, string failureReason, FailureReasonType reasonType, string measure, string failureModeCode,
        string failureCategory)
    {
        DeviceId = deviceId;
        DeviceName = deviceName;
        DeviceCode = deviceCode;
        OrderId = orderId;
        OrderTitle = orderTitle;
        OrderCode = orderCode;
        FailureModeName = failureModeName;
        Description = description;
        FailureReason = failureReason;
        ReasonType = reasonType;
        Measure = measure;
        FailureModeCode = failureModeCode;
        FailureCategory = failureCategory;
    }

    public virtual void SetFailureModeCode(string failureModeCode) => FailureModeCode = failureModeCode;
}

public interface IDeviceFailureLoggingRepository : IRepository<DeviceFailureLogging, Guid>
{
    /// <summary>isNewFailure: the log has no failure-mode code yet; isReviewed: the fault review of its order and device is done.</summary>
    Task<List<DeviceFailureLogging>> GetListAsync(string filter = null, Guid? deviceId = null, Guid? orderId = null, FailureReasonType? reasonType = null,
        string failureCode = null, bool? isNewFailure = null, DateTime? beginTime = null, DateTime? endTime = null, List<string> deviceCodes = null,
        bool? isReviewed = null, string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);

    /// <summary>
    /// Takes the same filters as GetListAsync but no sorting or paging, so a page and its total can
    /// be read with one set of arguments.
    /// </summary>
    Task<long> GetCountAsync(string filter = null, Guid? deviceId = null, Guid? orderId = null, FailureReasonType? reasonType = null,
        string failureCode = null, bool? isNewFailure = null, DateTime? beginTime = null, DateTime? endTime = null, List<string> deviceCodes = null,
        bool? isReviewed = null);
}
