/*
 * Repositories for devices and device categories. The device repository adds nothing to the base
 * EF Core repository. The category repository counts and pages categories through one shared
 * filter on name text and parent.
 */
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.Devices;

public class EfCoreDeviceRepository : EfCoreRepository<Device, Guid>, IDeviceRepository, ITransientDependency
{
    public EfCoreDeviceRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }
}

public class EfCoreCategoryRepository : EfCoreRepository<DeviceCategory, Guid>, ICategoryRepository, ITransientDependency
{
    public EfCoreCategoryRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    public async Task<long> GetCountAsync(string filterText, Guid? parentId)
        => await (await FilterAsync(filterText, parentId)).LongCountAsync();

    /// <summary>
    /// Without a sorting string, categories are ordered by Name ascending. The arguments arrive as
    /// maxResultCount then skipCount, but are passed to PageBy in skip-then-take order.
    /// </summary>
    public async Task<List<DeviceCategory>> GetListAsync(string filterText, Guid? parentId, string sorting, int maxResultCount, int skipCount)
        => await (await FilterAsync(filterText, parentId))
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(DeviceCategory.Name) : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync();

    /// <summary>
    /// A null parentId adds no condition and returns categories under every parent, including
    /// top-level ones. It does not limit results to root categories.
    /// </summary>
    private async Task<IQueryable<DeviceCategory>> FilterAsync(string filterText, Guid? parentId)
        => (await GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Name.Contains(filterText))
            .WhereIf(parentId.HasValue, x => x.ParentId == parentId);
}
