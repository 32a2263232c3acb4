/*
 * Implements EF Core query repositories for DeviceMainteabce groups, plans, plan devices and
 * packages. Each repository has a private FilterAsync that builds a query from optional arguments,
 * adding a Where only for the arguments given. A count method and a page method share that filter,
 * so both see the same rows. The page methods sort by a dynamic ordering string parsed by
 * System.Linq.Dynamic.Core, with a default for each type, then skip and take. Packages are
 * filtered through their Mainteabce navigation and plan devices through their plan.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans;
using Jalrinix.DeviceManagement.DeviceMainteabces.Groups;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public class EfCoreDeviceMainteabceGroupRepository : EfCoreRepository<DeviceMainteabceGroup, Guid>, IDeviceMainteabceGroupRepository, ITransientDependency
    {
        public EfCoreDeviceMainteabceGroupRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// This counts with the same filter as GetListAsync, so a paged total agrees with the
        /// pages.
        /// </summary>
        public async Task<long> GetCountAsync(string filter, Guid? organizationUnitId, DeviceMainteabceGroupState? state, List<Guid> ids)
            => await (await FilterAsync(filter, organizationUnitId, state, ids)).LongCountAsync();

        /// <summary>
        /// Sorting defaults to CreationTime descending. A caller string such as "Name asc" is
        /// parsed at run time, so a property name that does not exist makes the query fail.
        /// </summary>
        public async Task<List<DeviceMainteabceGroup>> GetListAsync(string filter, Guid? organizationUnitId,
            DeviceMainteabceGroupState? state, List<Guid> ids, string sorting, int skipCount, int maxResultCount)
            => await (await FilterAsync(filter, organizationUnitId, state, ids))
                .OrderBy(sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : sorting).PageBy(skipCount, maxResultCount).ToListAsync();

        /// <summary>
        /// The text filter is a substring of Name or Code; the unit and state filters compare by
        /// equality. The id filter applies whenever ids is not null, so an empty list matches no
        /// group, while null applies no id filter.
        /// </summary>
        private async Task<IQueryable<DeviceMainteabceGroup>> FilterAsync(string filter, Guid? organizationUnitId,
            DeviceMainteabceGroupState? state, List<Guid> ids)
            => (await GetQueryableAsync())
                .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Name.Contains(filter) || x.Code.Contains(filter))
                .WhereIf(organizationUnitId.HasValue, x => x.OrganizationUnitId == organizationUnitId)
                .WhereIf(state.HasValue, x => x.State == state)
                .WhereIf(ids != null, x => ids.Contains(x.Id));
    }

    public class EfCoreDeviceMainteabcePlanRepository : EfCoreRepository<DeviceMainteabcePlan, Guid>, IDeviceMainteabcePlanRepository, ITransientDependency
    {
        public EfCoreDeviceMainteabcePlanRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// The count shares FilterAsync with GetListAsync, so totals and pages use identical
        /// conditions.
        /// </summary>
        public async Task<long> GetCountAsync(string filter, DateTime? beginTime, DateTime? endTime, bool? isPublish,
            DeviceMainteabcePlanState? state, List<Guid> ids)
            => await (await FilterAsync(filter, beginTime, endTime, isPublish, state, ids)).LongCountAsync();

        /// <summary>
        /// Sorting defaults to CreationTime descending; skipCount comes before maxResultCount in
        /// this signature.
        /// </summary>
        public async Task<List<DeviceMainteabcePlan>> GetListAsync(string filter, DateTime? beginTime, DateTime? endTime,
            bool? isPublish, DeviceMainteabcePlanState? state, List<Guid> ids, string sorting, int skipCount, int maxResultCount)
            => await (await FilterAsync(filter, beginTime, endTime, isPublish, state, ids))
                .OrderBy(sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : sorting).PageBy(skipCount, maxResultCount).ToListAsync();

        /// <summary>
        /// The period filter keeps plans that lie wholly inside the range: BeginTime at or after
        /// beginTime, and EndTime at or before endTime. Example: with a range from the 1st to the
        /// 31st of a month, a plan running from the 5th to the 20th stays, but one running from the
        /// 25th into the next month is dropped. An empty ids list matches nothing; null sets no id
        /// filter.
        /// </summary>
        private async Task<IQueryable<DeviceMainteabcePlan>> FilterAsync(string filter, DateTime? beginTime, DateTime? endTime,
            bool? isPublish, DeviceMainteabcePlanState? state, List<Guid> ids)
            => (await GetQueryableAsync())
                .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Name.Contains(filter))
                .WhereIf(beginTime.HasValue, x => x.BeginTime >= beginTime)
                .WhereIf(endTime.HasValue, x => x.EndTime <= endTime)
                .WhereIf(isPublish.HasValue, x => x.IsPublish == isPublish)
                .WhereIf(state.HasValue, x => x.State == state)
                .WhereIf(ids != null, x => ids.Contains(x.Id));
    }

    public class EfCoreDeviceMainteabcePlanDeviceRepository : EfCoreRepository<DeviceMainteabcePlanDevice, Guid>, IDeviceMainteabcePlanDeviceRepository, ITransientDependency
    {
        public EfCoreDeviceMainteabcePlanDeviceRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// Plan devices of a soft-deleted plan are left out by the first Where in FilterAsync. The
        /// name and period filters read the parent plan, while the device text, unit, storage
        /// place, work centre and state filters read the plan device itself.
        /// </summary>
        public async Task<long> GetCountAsync(string planFilter, DateTime? beginTime, DateTime? endTime, string planDeviceFilter,
            Guid? manageOrganizationUnitId, string placeOfStorage, string workCenter, DeviceMainteabcePlanDeviceState? state)
            => await (await FilterAsync(planFilter, beginTime, endTime, planDeviceFilter, manageOrganizationUnitId,
                placeOfStorage, workCenter, state)).LongCountAsync();

        /// <summary>
        /// The default order is DeviceCode ascending, unlike the group and plan lists, which put
        /// the newest first.
        /// </summary>
        public async Task<List<DeviceMainteabcePlanDevice>> GetListAsync(string planFilter, DateTime? beginTime, DateTime? endTime,
            string planDeviceFilter, Guid? manageOrganizationUnitId, string placeOfStorage, string workCenter,
            DeviceMainteabcePlanDeviceState? state, string sorting, int skipCount, int maxResultCount)
            => await (await FilterAsync(planFilter, beginTime, endTime, planDeviceFilter, manageOrganizationUnitId,
                    placeOfStorage, workCenter, state))
                .OrderBy(sorting.IsNullOrWhiteSpace() ? "DeviceCode" : sorting).PageBy(skipCount, maxResultCount).ToListAsync();

        /// <summary>Lines of the plans matching the plan filters (name, period) and the line filters.</summary>
        private async Task<IQueryable<DeviceMainteabcePlanDevice>> FilterAsync(string planFilter, DateTime? beginTime,
            DateTime? endTime, string planDeviceFilter, Guid? manageOrganizationUnitId, string placeOfStorage,
            string workCenter, DeviceMainteabcePlanDeviceState? state)
            => (await GetQueryableAsync()).Where(x => !x.DeviceMainteabcePlan.IsDeleted)
                .WhereIf(!planFilter.IsNullOrWhiteSpace(), x => x.DeviceMainteabcePlan.Name.Contains(planFilter))
                .WhereIf(beginTime.HasValue, x => x.DeviceMainteabcePlan.BeginTime >= beginTime)
                .WhereIf(endTime.HasValue, x => x.DeviceMainteabcePlan.EndTime <= endTime)
                .WhereIf(!planDeviceFilter.IsNullOrWhiteSpace(),
                    x => x.DeviceName.Contains(planDeviceFilter) || x.DeviceCode.Contains(planDeviceFilter))
                .WhereIf(manageOrganizationUnitId.HasValue, x => x.ManageOrganizationUnitId == manageOrganizationUnitId)
                .WhereIf(!placeOfStorage.IsNullOrWhiteSpace(), x => x.PlaceOfStorage == placeOfStorage)
                .WhereIf(!workCenter.IsNullOrWhiteSpace(), x => x.WorkCenter == workCenter)
                .WhereIf(state.HasValue, x => x.State == state);
    }

    public class EfCoreDeviceMainteabcePackageRepository : EfCoreRepository<DeviceMainteabcePackage, Guid>, IDeviceMainteabcePackageRepository, ITransientDependency
    {
        public EfCoreDeviceMainteabcePackageRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// With every argument null, no condition is added and the count covers all packages the
        /// base queryable returns.
        /// </summary>
        public async Task<long> GetCountAsync(string filter, DeviceMainteabcePackageState? state, Guid? organizationUnitId,
            Guid? systemTypeId, Guid? deviceInstanceModelId)
            => await (await FilterAsync(filter, state, organizationUnitId, systemTypeId, deviceInstanceModelId)).LongCountAsync();

        /// <summary>
        /// Packages default to BeginTime descending, so the package starting latest comes first;
        /// the state filter is the only one applied to the package's own column.
        /// </summary>
        public async Task<List<DeviceMainteabcePackage>> GetListAsync(string filter, DeviceMainteabcePackageState? state,
            Guid? organizationUnitId, Guid? systemTypeId, Guid? deviceInstanceModelId, string sorting, int skipCount,
            int maxResultCount)
            => await (await FilterAsync(filter, state, organizationUnitId, systemTypeId, deviceInstanceModelId))
                .OrderBy(sorting.IsNullOrWhiteSpace() ? "BeginTime desc" : sorting).PageBy(skipCount, maxResultCount).ToListAsync();

        /// <summary>The filter, unit, system type and model apply to the package's plan.</summary>
        private async Task<IQueryable<DeviceMainteabcePackage>> FilterAsync(string filter, DeviceMainteabcePackageState? state,
            Guid? organizationUnitId, Guid? systemTypeId, Guid? deviceInstanceModelId)
            => (await GetQueryableAsync())
                .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Mainteabce.Name.Contains(filter) || x.Mainteabce.Code.Contains(filter))
                .WhereIf(state.HasValue, x => x.State == state)
                .WhereIf(organizationUnitId.HasValue, x => x.Mainteabce.OrganizationUnitId == organizationUnitId)
                .WhereIf(systemTypeId.HasValue, x => x.Mainteabce.SystemTypeId == systemTypeId)
                .WhereIf(deviceInstanceModelId.HasValue, x => x.Mainteabce.DeviceInstanceModelId == deviceInstanceModelId);
    }
}
