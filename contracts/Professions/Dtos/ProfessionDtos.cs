/*
 * Holds the profession shapes: a read DTO with Id and Name, a create input with Name only, and a
 * paged list request with a filter and no sorting.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.Professions.Dtos;

public class ProfessionDto : EntityDto<Guid>
{
    public string Name { get; set; }
}

public class CreateProfessionDto
{
    public string Name { get; set; }
}

public class GetProfessionInput : PagedResultRequestDto
{
    public string Filter { get; set; }
}
