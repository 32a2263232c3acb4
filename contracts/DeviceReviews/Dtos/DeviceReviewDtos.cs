using Jalrinix.DeviceManagement.DeviceAccessories;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceReviews.Dtos;

public class DeviceReviewDto : EntityDto<Guid>
{
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public string DeviceCode { get; set; }
    public string DevicePosition { get; set; }
    public string DeviceOrganizationUnit { get; set; }
    public DeviceReviewState State { get; set; }
    public bool IsDraft { get; set; }
    public DateTime BeginTime { get; set; }
    public DateTime EndTime { get; set; }
    public Guid? DeviceMainteabceId { get; set; }
    public DateTime CreationTime { get; set; }
    public List<DeviceReviewResultDto> DeviceReviewResults { get; set; }
}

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

public class DeviceReviewUserDto : EntityDto<Guid>
{
}

public class DeviceReviewScopeDto : EntityDto<Guid>
{
}

public class DeviceReviewAuditLoggingDto : EntityDto<Guid>
{
}
