/*
 * Serves Profession rows from EF Core: a name substring filter applies when the filter is not
 * blank, then rows are ordered by name and paged, and both public methods share that one query.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.Professions;

public class EfCoreProfessionRepository : EfCoreRepository<Profession, Guid>, IProfessionRepository, ITransientDependency
{
    public EfCoreProfessionRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    public async Task<List<Profession>> GetListAsync(string filter, int skipCount, int maxResultCount)
        => await (await GetPageAsync(filter, skipCount, maxResultCount)).ToListAsync();

    public async Task<long> GetCountAsync(string filter, int skipCount, int maxResultCount)
        => await (await GetPageAsync(filter, skipCount, maxResultCount)).LongCountAsync();

    private async Task<IQueryable<Profession>> GetPageAsync(string filter, int skipCount, int maxResultCount)
        => (await GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.Name.Contains(filter))
            .OrderBy(x => x.Name)
            .PageBy(skipCount, maxResultCount);
}
