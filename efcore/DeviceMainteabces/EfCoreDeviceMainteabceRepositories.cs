/*
 * Repositories for DeviceMainteabce entities, their detail rows, the work orders tied to them and
 * the results recorded on those orders. Each list and count method starts from a query built by
 * its class's private FilterAsync, so a count and a page called with the same arguments cover the
 * same rows. Filters are added only for supplied arguments through WhereIf. String sort
 * expressions are parsed by System.Linq.Dynamic.Core and default to newest creation time first.
 * PageBy skips and then takes. The work-order repository also derives its dashboard counts from
 * that same filter.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.DeviceManagement.Audits;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public class EfCoreDeviceMainteabceRepository : EfCoreRepository<DeviceMainteabce, Guid>, IDeviceMainteabceRepository, ITransientDependency
    {
        public EfCoreDeviceMainteabceRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// Runs the shared filter and counts with LongCountAsync, so it matches the row set that
        /// GetListAsync pages over for the same arguments.
        /// </summary>
        public async Task<long> GetCountAsync(string filter, Guid? organizationUnitId, Guid? systemTypeId, Guid? deviceInstanceModelId,
            DeviceMainteabceType? type, AuditState? auditState, List<Guid> ids, bool? hasGroupId, Guid? groupId,
            string devicePosition, string deviceOrganizationUnit)
        {
            return await (await FilterAsync(filter, organizationUnitId, systemTypeId, deviceInstanceModelId, type, auditState, ids,
                hasGroupId, groupId, devicePosition, deviceOrganizationUnit)).LongCountAsync();
        }

        /// <summary>
        /// A null or whitespace sorting becomes "CreationTime desc". Any other value is parsed as a
        /// dynamic expression such as "Name asc". Paging runs after sorting, so skipCount 20 and
        /// maxResultCount 10 return rows 21 to 30 of the sorted set.
        /// </summary>
        public async Task<List<DeviceMainteabce>> GetListAsync(string filter, Guid? organizationUnitId, Guid? systemTypeId,
            Guid? deviceInstanceModelId, DeviceMainteabceType? type, AuditState? auditState, List<Guid> ids, bool? hasGroupId,
            Guid? groupId, string devicePosition, string deviceOrganizationUnit, string sorting, int maxResultCount,
            int skipCount)
        {
            return await (await FilterAsync(filter, organizationUnitId, systemTypeId, deviceInstanceModelId, type, auditState, ids,
                    hasGroupId, groupId, devicePosition, deviceOrganizationUnit))
                .OrderBy(sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : sorting)
                .PageBy(skipCount, maxResultCount).ToListAsync();
        }

        /// <summary>
        /// Passes null for ids, so no id restriction applies, and applies no paging, so every row
        /// that matches the other filters is returned in one list.
        /// </summary>
        public async Task<List<DeviceMainteabce>> GetListAllAsync(string filter, Guid? organizationUnitId, Guid? systemTypeId,
            Guid? deviceInstanceModelId, DeviceMainteabceType? type, AuditState? auditState, bool? hasGroupId = null,
            Guid? groupId = null, string devicePosition = null, string deviceOrganizationUnit = null, string sorting = null)
        {
            return await (await FilterAsync(filter, organizationUnitId, systemTypeId, deviceInstanceModelId, type, auditState, null,
                    hasGroupId, groupId, devicePosition, deviceOrganizationUnit))
                .OrderBy(sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : sorting).ToListAsync();
        }

        /// <summary>
        /// Null or whitespace strings and null values add no condition. A non-null ids list always
        /// filters, so an empty list matches no row. hasGroupId true keeps only rows with a group
        /// id, and false keeps only rows without one. devicePosition and deviceOrganizationUnit
        /// match a row when any one of its Details contains the text.
        /// </summary>
        private async Task<IQueryable<DeviceMainteabce>> FilterAsync(string filter, Guid? organizationUnitId, Guid? systemTypeId,
            Guid? deviceInstanceModelId, DeviceMainteabceType? type, AuditState? auditState, List<Guid> ids, bool? hasGroupId,
            Guid? groupId, string devicePosition, string deviceOrganizationUnit)
        {
            return (await GetQueryableAsync())
                .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Name.Contains(filter) || x.Code.Contains(filter))
                .WhereIf(organizationUnitId.HasValue, x => x.OrganizationUnitId == organizationUnitId)
                .WhereIf(systemTypeId.HasValue, x => x.SystemTypeId == systemTypeId)
                .WhereIf(deviceInstanceModelId.HasValue, x => x.DeviceInstanceModelId == deviceInstanceModelId)
                .WhereIf(type.HasValue, x => x.Type == type)
                .WhereIf(auditState.HasValue, x => x.AuditState == auditState)
                .WhereIf(ids != null, x => ids.Contains(x.Id))
                .WhereIf(hasGroupId.HasValue, x => x.DeviceMainteabceGroupId.HasValue == hasGroupId)
                .WhereIf(groupId.HasValue, x => x.DeviceMainteabceGroupId == groupId)
                .WhereIf(!devicePosition.IsNullOrWhiteSpace(), x => x.Details.Any(d => d.DevicePosition.Contains(devicePosition)))
                .WhereIf(!deviceOrganizationUnit.IsNullOrWhiteSpace(),
                    x => x.Details.Any(d => d.DeviceOrganizationUnit.Contains(deviceOrganizationUnit)));
        }
    }

    public class EfCoreDeviceMainteabceDetailRepository : EfCoreRepository<DeviceMainteabceDetail, Guid>, IDeviceMainteabceDetailRepository, ITransientDependency
    {
        public EfCoreDeviceMainteabceDetailRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// Counts over the same parent-scoped filter that GetListAsync pages over.
        /// </summary>
        public async Task<long> GetCountAsync(Guid deviceMainteabceId, string filter)
            => await (await FilterAsync(deviceMainteabceId, filter)).LongCountAsync();

        /// <summary>
        /// Sorts by Sort descending, so the detail with the highest Sort comes first, and paging
        /// counts from there.
        /// </summary>
        public async Task<List<DeviceMainteabceDetail>> GetListAsync(Guid deviceMainteabceId, string filter, int skipCount, int maxResultCount)
            => await (await FilterAsync(deviceMainteabceId, filter)).OrderByDescending(x => x.Sort)
                .PageBy(skipCount, maxResultCount).ToListAsync();

        /// <summary>
        /// The parent id condition is unconditional, so rows are never read across parents. The
        /// optional text matches either DeviceName or DeviceCode.
        /// </summary>
        private async Task<IQueryable<DeviceMainteabceDetail>> FilterAsync(Guid deviceMainteabceId, string filter)
            => (await GetQueryableAsync()).Where(x => x.DeviceMainteabceId == deviceMainteabceId)
                .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.DeviceName.Contains(filter) || x.DeviceCode.Contains(filter));
    }

    public class EfCoreDeviceMainteabceWorkOrderRepository : EfCoreRepository<DeviceMainteabceWorkOrder, Guid>, IDeviceMainteabceWorkOrderRepository, ITransientDependency
    {
        public EfCoreDeviceMainteabceWorkOrderRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        public async Task<long> GetCountAsync(string filter, WorkOrderState[] states, DeviceMainteabceType? type,
            List<Guid> organizationUnitIds, Guid? executor, Guid? systemTypeId, Guid? deviceInstanceModelId, Guid? deviceId,
            DateTime? begin, DateTime? end, bool? isDeferred, List<Guid> ids)
        {
            return await (await FilterAsync(filter, states, type, organizationUnitIds, executor, systemTypeId,
                deviceInstanceModelId, deviceId, begin, end, isDeferred, ids)).LongCountAsync();
        }

        /// <summary>
        /// The filter is built before any Include is added. With includeDetails each order carries
        /// its Articles and AuditRecords; without it, those collections are not loaded by this
        /// query.
        /// </summary>
        public async Task<List<DeviceMainteabceWorkOrder>> GetListAsync(string filter, WorkOrderState[] states,
            DeviceMainteabceType? type, List<Guid> organizationUnitIds, Guid? executor, Guid? systemTypeId,
            Guid? deviceInstanceModelId, Guid? deviceId, DateTime? begin, DateTime? end, bool? isDeferred, List<Guid> ids,
            string sorting, int skipCount, int maxResultCount, bool includeDetails = false)
        {
            var query = await FilterAsync(filter, states, type, organizationUnitIds, executor, systemTypeId,
                deviceInstanceModelId, deviceId, begin, end, isDeferred, ids);
            if (includeDetails)
            {
                query = query.Include(x => x.Articles).Include(x => x.AuditRecords);
            }
            return await query.OrderBy(sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : sorting)
                .PageBy(skipCount, maxResultCount).ToListAsync();
        }

        /// <summary>
        /// Returns every order of the package with its AuditRecords, unsorted and unpaged.
        /// </summary>
        public async Task<List<DeviceMainteabceWorkOrder>> GetListByPackageAsync(Guid packageId)
            => await (await GetQueryableAsync()).Include(x => x.AuditRecords).Where(x => x.PackageId == packageId).ToListAsync();

        /// <summary>Counts the orders of the period: all, finished (real end set), overdue, and those executed by the user.</summary>
        public async Task<WorkOrderStatisticsData> StatisticsAsync(Guid userId, string filter, DeviceMainteabceType? type,
            List<Guid> organizationUnitIds, Guid? systemTypeId, Guid? deviceInstanceModelId, DateTime begin, DateTime end)
        {
            // Both begin and end are supplied, so only orders whose BeginTime lies within that
            // range, ends included, are counted. States, executor, device, isDeferred and ids are
            // passed as null and restrict nothing.
            var query = await FilterAsync(filter, null, type, organizationUnitIds, null, systemTypeId, deviceInstanceModelId,
                null, begin, end, null, null);
            // Captured once so the Deferred count judges open orders against a single instant.
            var now = DateTime.Now;
            // Each CountAsync is its own database query, so the figures come from four separate
            // queries.
            var total = await query.CountAsync();
            var completed = await query.CountAsync(x => x.RealEndTime != null);
            // Uncompleted is derived rather than queried. Deferred treats an open order as ending
            // now: with EndTime 10:00 and now 11:00, an open order is counted, and one finished at
            // 09:30 is not. Mine counts only orders inside the same filtered period.
            return new WorkOrderStatisticsData
            {
                Total = total,
                Completed = completed,
                Uncompleted = total - completed,
                Deferred = await query.CountAsync(x => (x.RealEndTime ?? now) > x.EndTime),
                Mine = await query.CountAsync(x => x.Executor == userId)
            };
        }

        /// <summary>A deferred order ended, or is still open, after its planned end.</summary>
        private async Task<IQueryable<DeviceMainteabceWorkOrder>> FilterAsync(string filter, WorkOrderState[] states,
            DeviceMainteabceType? type, List<Guid> organizationUnitIds, Guid? executor, Guid? systemTypeId,
            Guid? deviceInstanceModelId, Guid? deviceId, DateTime? begin, DateTime? end, bool? isDeferred, List<Guid> ids)
        {
            // Read once per call and sent into the query as a value, so the isDeferred test
            // compares open orders against the time of this call.
            var now = DateTime.Now;
            // A null or empty states array and a null or empty organizationUnitIds list add no
            // condition. Once units are given, orders with no OrganizationUnitId are excluded.
            // Type is checked through the Mainteabce navigation, and deviceId matches when any
            // linked device has that id. Both begin and end bound BeginTime. isDeferred false
            // keeps orders finished by EndTime, or still open with EndTime not yet passed. A
            // non-null empty ids list matches nothing.
            return (await GetQueryableAsync())
                .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Code.Contains(filter) || x.WorkOrderName.Contains(filter))
                .WhereIf(states is { Length: > 0 }, x => states.Contains(x.State))
                .WhereIf(type.HasValue, x => x.Mainteabce.Type == type)
                .WhereIf(organizationUnitIds is { Count: > 0 },
                    x => x.OrganizationUnitId.HasValue && organizationUnitIds.Contains(x.OrganizationUnitId.Value))
                .WhereIf(executor.HasValue, x => x.Executor == executor)
                .WhereIf(systemTypeId.HasValue, x => x.SystemTypeId == systemTypeId)
                .WhereIf(deviceInstanceModelId.HasValue, x => x.DeviceInstanceModelId == deviceInstanceModelId)
                .WhereIf(deviceId.HasValue, x => x.Devices.Any(d => d.DeviceId == deviceId))
                .WhereIf(begin.HasValue, x => x.BeginTime >= begin)
                .WhereIf(end.HasValue, x => x.BeginTime <= end)
                .WhereIf(isDeferred.HasValue, x => ((x.RealEndTime ?? now) > x.EndTime) == isDeferred)
                .WhereIf(ids != null, x => ids.Contains(x.Id));
        }
    }

    public class EfCoreDeviceMainteabceWorkOrderResultRepository : EfCoreRepository<DeviceMainteabceWorkOrderResult, Guid>, IDeviceMainteabceWorkOrderResultRepository, ITransientDependency
    {
        public EfCoreDeviceMainteabceWorkOrderResultRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// Returns the order's results oldest first by CreationTime.
        /// </summary>
        public async Task<List<DeviceMainteabceWorkOrderResult>> GetListAsync(Guid workOrderId)
            => await (await GetQueryableAsync()).Where(x => x.WorkOrderId == workOrderId).OrderBy(x => x.CreationTime).ToListAsync();

        /// <summary>
        /// Returns every result of the order whose AuditState is anything other than AuditAccessed,
        /// in no set order.
        /// </summary>
        public async Task<List<DeviceMainteabceWorkOrderResult>> GetPendingAsync(Guid workOrderId)
            => await (await GetQueryableAsync())
                .Where(x => x.WorkOrderId == workOrderId && x.AuditState != AuditState.AuditAccessed).ToListAsync();
    }
}
