/*
 * Contract for creating, updating, deleting and reading professions. Update reuses
 * CreateProfessionDto, so the editable fields are exactly the create fields, and lists page by
 * skip, max count and filter.
 */
using Jalrinix.DeviceManagement.Professions.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.Professions;

public interface IProfessionAppService : IApplicationService
{
    Task<ProfessionDto> CreateAsync(CreateProfessionDto input);

    Task<ProfessionDto> UpdateAsync(Guid id, CreateProfessionDto input);

    Task DeleteAsync(Guid id);

    Task<ProfessionDto> GetAsync(Guid id);

    Task<PagedResultDto<ProfessionDto>> GetListAsync(GetProfessionInput input);
}
