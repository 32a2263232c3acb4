/*
 * Input, output and query shapes for device failure logs. A log ties a device and a work order,
 * each by id and with its name and code as text, to a failure mode, reason, reason type and
 * measure. The output type inherits all of that and adds only Id and CreationTime. The query type
 * pages and sorts, and every one of its filters can be left null.
 */
using Jalrinix.DeviceManagement.FailureModes;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceFailures.Dtos;

public class CreateDeviceFailureLoggingDto
{
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public string DeviceCode { get; set; }
    public Guid OrderId { get; set; }
    public string OrderTitle { get; set; }
    public string OrderCode { get; set; }
    public string FailureModeName { get; set; }
    public string Description { get; set; }
    public string FailureReason { get; set; }
    public FailureReasonType ReasonType { get; set; }
    public string Measure { get; set; }
    public string FailureModeCode { get; set; }
    public string FailureCategory { get; set; }
}

public class DeviceFailureLoggingDto : CreateDeviceFailureLoggingDto
{
    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>IsNewFailure: logs without a failure-mode code; IsReviewed: logs whose fault review is done.</summary>
public class GetDeviceFailureLoggingInput : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? OrderId { get; set; }
    public FailureReasonType? ReasonType { get; set; }
    public string FailureCode { get; set; }
    public bool? IsNewFailure { get; set; }
    public DateTime? BeginTime { get; set; }
    public DateTime? EndTime { get; set; }
    public List<string> DeviceCodes { get; set; }
    public bool? IsReviewed { get; set; }
}

/// <summary>
/// Begin and End are plain DateTime, so unlike the paged query's time bounds they cannot be null;
/// an omitted value stays DateTime.MinValue.
/// </summary>
public class GetDeviceFailureLoggingRequestDto
{
    public Guid? DeviceId { get; set; }
    public DateTime Begin { get; set; }
    public DateTime End { get; set; }
}
