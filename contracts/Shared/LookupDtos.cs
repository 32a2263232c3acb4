/*
 * Shared request and option shapes: a generic key and display-text pair, and two paged requests
 * with a Filter. The two requests have identical members but are distinct types.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.Shared;

/// <summary>A lookup option: key and shown text.</summary>
public class LookupDto<TKey>
{
    public TKey Id { get; set; }
    public string DisplayName { get; set; }
}

public class LookupRequestDto : PagedResultRequestDto
{
    public string Filter { get; set; }
}

public class FilterPagedRequestDto : PagedResultRequestDto
{
    public string Filter { get; set; }
}
