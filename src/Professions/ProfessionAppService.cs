/*
 * Create, read, list, update and delete operations for professions, each returning a DTO built
 * through ObjectMapper. The class permission gates every call, and create, delete and update also
 * need their own permission. Create takes a fresh id and the current tenant. Update loads the
 * entity and renames it. The list returns one page of results together with a total count for the
 * same filter.
 */
using Jalrinix.DeviceManagement.Professions.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.Professions
{
    [Authorize("ProductTreeManagement.Profession")]
    public class ProfessionAppService : DeviceManagementAppService, IProfessionAppService
    {
        private readonly IProfessionRepository _professions;
        public ProfessionAppService(IProfessionRepository professions)
        {
            _professions = professions;
        }

        [Authorize("ProductTreeManagement.Profession.Create")]
        public async Task<ProfessionDto> CreateAsync(CreateProfessionDto input)
        {
            // The id comes from GuidGenerator and the tenant from CurrentTenant.Id, so the tenant
            // is null when the caller is the host.
            var model = new Profession(GuidGenerator.Create(),
                input.Name,
                CurrentTenant.Id);
            model = await _professions.InsertAsync(model);
            return MapTo(model);
        }

        [Authorize("ProductTreeManagement.Profession.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            await _professions.DeleteAsync(id);
        }
        /// <summary>
        /// Only the class-level permission applies here, so any caller allowed to see professions
        /// can read one by id.
        /// </summary>
        public async Task<ProfessionDto> GetAsync(Guid id)
        {
            var model = await _professions.GetAsync(id);
            return MapTo(model);
        }

        public async Task<PagedResultDto<ProfessionDto>> GetListAsync(GetProfessionInput input)
        {

            var list = await _professions.GetListAsync(input.Filter, input.SkipCount, input.MaxResultCount);

            // The total comes from a second query with the same filter, not from the page, so the
            // pager can show the full count while only MaxResultCount rows are returned.
            var totalCount = await _professions.GetCountAsync(input.Filter, 0, 1000);
            return new PagedResultDto<ProfessionDto>(totalCount, list.Select(t => MapTo(t)).ToList());
        }

        [Authorize("ProductTreeManagement.Profession.Edit")]
        public async Task<ProfessionDto> UpdateAsync(Guid id, CreateProfessionDto input)
        {
            var model = await _professions.GetAsync(id);
            model.SetName(input.Name);
            return MapTo(model);
        }

        private ProfessionDto MapTo(Profession model)
        {
            return ObjectMapper.Map<Profession, ProfessionDto>(model);
        }
    }
}
