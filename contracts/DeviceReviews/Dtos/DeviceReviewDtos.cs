/*
 * Defines the DTOs of device reviews: the read form of a review with its results and each result's
 * SOP items and accessories, the inputs to create, page and submit reviews, and the history query.
 * A submission is a tree: SubmitDeviceReviewDto holds results, each result holds SOP, to-do and
 * fault-review items, and those items hold accessories and, for SOP and to-do items, attachments.
 */
using Jalrinix.DeviceManagement.DeviceAccessories;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceReviews.Dtos;

public class DeviceReviewDto : EntityDto<Guid>
{
    /// <summary>
    /// The device's name, code, position and unit travel as plain strings next to DeviceId.
    /// </summary>
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public string DeviceCode { get; set; }
    public string DevicePosition { get; set; }
    public string DeviceOrganizationUnit { get; set; }
    public DeviceReviewState State { get; set; }
    public bool IsDraft { get; set; }
    public DateTime BeginTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Nullable, so a review need not be tied to a DeviceMainteabce.
    /// </summary>
    public Guid? DeviceMainteabceId { get; set; }
    public DateTime CreationTime { get; set; }
    /// <summary>
    /// No initializer, so this is null unless filled.
    /// </summary>
    public List<DeviceReviewResultDto> DeviceReviewResults { get; set; }
}

/// <summary>
/// A result names its group by text with an optional GroupId and DeviceId, and gives its rank only
/// as RiskRankName, with no rank id.
/// </summary>
public class DeviceReviewResultDto : EntityDto<Guid>
{
    public Guid DeviceReviewId { get; set; }
    public string Group { get; set; }
    public Guid? GroupId { get; set; }
    public Guid? DeviceId { get; set; }
    public string DeviceName { get; set; }
    public string RiskRankName { get; set; }
    public List<DeviceReviewResultListDataItemDto> ListItems { get; set; }
}

/// <summary>An item of a result's SOP list with its tools.</summary>
public class DeviceReviewResultListDataItemDto
{
    public ListDataItemDto ListDataItem { get; set; }
    public List<DeviceAccessoryDto> Accessories { get; set; }
}

/// <summary>
/// Like the two DTOs after it, carries only the Id inherited from EntityDto&lt;Guid&gt;.
/// </summary>
public class DeviceReviewUserDto : EntityDto<Guid>
{
}

public class DeviceReviewScopeDto : EntityDto<Guid>
{
}

public class DeviceReviewAuditLoggingDto : EntityDto<Guid>
{
}

/// <summary>
/// The input of CreateAsync: DeviceId plus the same text fields DeviceReviewDto holds, with no
/// times or results.
/// </summary>
public class CreateDeviceReviewDto
{
    public string DeviceCode { get; set; }
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public string DeviceOrganizationUnit { get; set; }
    public string DevicePosition { get; set; }
}

public class GetDeviceReviewInput : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// The query of GetListAsync; each criterion is optional, and the unit is given by name, not by
    /// id.
    /// </summary>
    public string Filter { get; set; }
    public Guid? DeviceId { get; set; }
    public string OrganizationUnitName { get; set; }
    public string DevicePosition { get; set; }
    public DeviceReviewState? State { get; set; }
    public DateTime? BeginTime { get; set; }
    public DateTime? EndTime { get; set; }
}

/// <summary>The review with its results, and the maintenance record made from it with its first work order.</summary>
public class DeviceReviewWithDetailsDto
{
    public DeviceReviewDto DeviceReview { get; set; }
    public DeviceMainteabceDto DeviceMainteabce { get; set; }
    public DeviceMainteabceWorkOrderDto DeviceMainteabceWorkOrder { get; set; }
}

public class SubmitDeviceReviewDto
{
    /// <summary>
    /// The input of SubmitAsync; ReviewFileTokens is one string for the whole review, while each
    /// attachment below carries its own FileToken.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// No initializer, unlike the lists inside each result, so it is null if omitted.
    /// </summary>
    public List<SubmitDeviceReviewResultDto> Results { get; set; }
    public bool SaveAsDraft { get; set; }
    public DateTime BeginTime { get; set; }
    public DateTime EndTime { get; set; }
    public string ReviewFileTokens { get; set; }
}

/// <summary>The result of one part/system; Grading is the risk rank's name.</summary>
public class SubmitDeviceReviewResultDto
{
    public string Group { get; set; }
    public Guid? GroupId { get; set; }
    public Guid? DeviceId { get; set; }
    public string DeviceName { get; set; }
    public string Grading { get; set; }
    /// <summary>
    /// These start empty, so an omitted kind of item is an empty list, not null.
    /// </summary>
    public List<SubmitDeviceReviewSopItemDto> ListItems { get; set; } = new();
    public List<SubmitDeviceReviewTodoItemDto> TodoItems { get; set; } = new();
    public List<SubmitDeviceReviewFaultReviewItemDto> FaultReviewItems { get; set; } = new();
}

public class SubmitDeviceReviewSopItemDto
{
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsUserDefine { get; set; }
    public int Sort { get; set; }
    public Guid? CompanyListDataItemId { get; set; }
    /// <summary>
    /// No initializer, unlike DeviceAccessories, so it can arrive as null.
    /// </summary>
    public List<SubmitDeviceReviewAttachmentDto> Attachments { get; set; }
    public List<SubmitDeviceReviewAccessoryDto> DeviceAccessories { get; set; } = new();
}

public class SubmitDeviceReviewTodoItemDto
{
    /// <summary>
    /// A plain Guid, so an omitted id becomes Guid.Empty.
    /// </summary>
    public Guid TodoItemId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public List<SubmitDeviceReviewAttachmentDto> Attachments { get; set; }
    public List<SubmitDeviceReviewAccessoryDto> DeviceAccessories { get; set; } = new();
}

public class SubmitDeviceReviewFaultReviewItemDto
{
    public Guid DeviceFaultReviewId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public List<SubmitDeviceReviewAccessoryDto> DeviceAccessories { get; set; } = new();
}

public class SubmitDeviceReviewAttachmentDto
{
    public string FileToken { get; set; }
    public string FileName { get; set; }
    public string FileType { get; set; }
    public long FileSize { get; set; }
    public int SortNum { get; set; }
}

public class SubmitDeviceReviewAccessoryDto
{
    public string Name { get; set; }
    public string Code { get; set; }
    public string Specification { get; set; }
    /// <summary>
    /// Decimal keeps fractional amounts exact; for example, 0.1 stays exactly 0.1 where a double
    /// would drift.
    /// </summary>
    public decimal Count { get; set; }
    public string Unit { get; set; }
}

/// <summary>
/// The input of HistoriesAsync on IDeviceReviewLookupAppService; Begin and End are not nullable, so
/// an omitted bound becomes DateTime.MinValue.
/// </summary>
public class GetDeviceReviewHistoryRequestDto
{
    public Guid DeviceId { get; set; }
    public DateTime Begin { get; set; }
    public DateTime End { get; set; }
}
