/*
 * Repositories for device reviews and their per-group results. Review lists and counts share one
 * filter, so they agree on the row set for the same arguments. The result repository looks up a
 * single result by its review and group, or loads all results of a review.
 */
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceReviews;

public class EfCoreDeviceReviewRepository : EfCoreRepository<DeviceReview, Guid>, IDeviceReviewRepository, ITransientDependency
{
    public EfCoreDeviceReviewRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    public async Task<long> GetCountAsync(string filter, Guid? deviceId, string organizationUnitName, string devicePosition,
        DeviceReviewState? state, DateTime? beginTime, DateTime? endTime)
        => await (await FilterAsync(filter, deviceId, organizationUnitName, devicePosition, state, beginTime, endTime)).LongCountAsync();

    /// <summary>
    /// The filter runs first. With includeDetails, DeviceReviewResults are loaded for each review
    /// before the sort, which defaults to newest creation first, and before paging.
    /// </summary>
    public async Task<List<DeviceReview>> GetListAsync(string filter, Guid? deviceId, string organizationUnitName, string devicePosition,
        DeviceReviewState? state, DateTime? beginTime, DateTime? endTime, bool includeDetails, string sorting, int skipCount, int maxResultCount)
    {
        var query = await FilterAsync(filter, deviceId, organizationUnitName, devicePosition, state, beginTime, endTime);
        if (includeDetails)
        {
            query = query.Include(x => x.DeviceReviewResults);
        }
        return await query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? "CreationTime desc" : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync();
    }

    /// <summary>
    /// Text arguments match by substring, so a blank or whitespace-only string adds no condition.
    /// beginTime and endTime both bound CreationTime inclusively, and either may be given alone.
    /// </summary>
    private async Task<IQueryable<DeviceReview>> FilterAsync(string filter, Guid? deviceId, string organizationUnitName, string devicePosition,
        DeviceReviewState? state, DateTime? beginTime, DateTime? endTime)
        => (await GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.DeviceName.Contains(filter) || x.DeviceCode.Contains(filter))
            .WhereIf(deviceId.HasValue, x => x.DeviceId == deviceId)
            .WhereIf(!string.IsNullOrWhiteSpace(organizationUnitName), x => x.DeviceOrganizationUnit.Contains(organizationUnitName))
            .WhereIf(!string.IsNullOrWhiteSpace(devicePosition), x => x.DevicePosition.Contains(devicePosition))
            .WhereIf(state.HasValue, x => x.State == state)
            .WhereIf(beginTime.HasValue, x => x.CreationTime >= beginTime)
            .WhereIf(endTime.HasValue, x => x.CreationTime <= endTime);
}

public class EfCoreDeviceReviewResultRepository : EfCoreRepository<DeviceReviewResult, Guid>, IDeviceReviewResultRepository, ITransientDependency
{
    public EfCoreDeviceReviewResultRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    /// <summary>
    /// A null groupId is compared as written, so it matches results whose GroupId is null rather
    /// than acting as a wildcard. Returns null when nothing matches.
    /// </summary>
    public Task<DeviceReviewResult> FindByGroupAsync(Guid deviceReviewId, string group, Guid? groupId)
        => FindAsync(x => x.DeviceReviewId == deviceReviewId && x.Group == group && x.GroupId == groupId);

    /// <summary>
    /// Returns all results of the review, unsorted.
    /// </summary>
    public Task<List<DeviceReviewResult>> GetListAllAsync(Guid deviceReviewId)
        => GetListAsync(x => x.DeviceReviewId == deviceReviewId);
}
