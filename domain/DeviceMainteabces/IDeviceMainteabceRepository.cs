/*
 * Declares the repository queries for maintenance plans, their device details, their work orders
 * and the results of those orders. Each filtered query takes nullable arguments for optional
 * criteria. List queries add sorting and paging, and the count variants take the same criteria.
 * GetListAllAsync returns matches without paging.
 */
using Jalrinix.DeviceManagement.Audits;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public interface IDeviceMainteabceRepository : IRepository<DeviceMainteabce, Guid>
    {
        Task<long> GetCountAsync(string filter, Guid? organizationUnitId, Guid? systemTypeId, Guid? deviceInstanceModelId,
            DeviceMainteabceType? type, AuditState? auditState, List<Guid> ids, bool? hasGroupId, Guid? groupId,
            string devicePosition, string deviceOrganizationUnit);

        /// <summary>
        /// Paging here takes maxResultCount before skipCount, the reverse of the work order, detail
        /// and group repositories.
        /// </summary>
        Task<List<DeviceMainteabce>> GetListAsync(string filter, Guid? organizationUnitId, Guid? systemTypeId,
            Guid? deviceInstanceModelId, DeviceMainteabceType? type, AuditState? auditState, List<Guid> ids, bool? hasGroupId,
            Guid? groupId, string devicePosition, string deviceOrganizationUnit, string sorting, int maxResultCount,
            int skipCount);

        Task<List<DeviceMainteabce>> GetListAllAsync(string filter, Guid? organizationUnitId, Guid? systemTypeId,
            Guid? deviceInstanceModelId, DeviceMainteabceType? type, AuditState? auditState, bool? hasGroupId = null,
            Guid? groupId = null, string devicePosition = null, string deviceOrganizationUnit = null, string sorting = null);
    }

    public interface IDeviceMainteabceDetailRepository : IRepository<DeviceMainteabceDetail, Guid>
    {
        Task<long> GetCountAsync(Guid deviceMainteabceId, string filter);

        Task<List<DeviceMainteabceDetail>> GetListAsync(Guid deviceMainteabceId, string filter, int skipCount, int maxResultCount);
    }

    public interface IDeviceMainteabceWorkOrderRepository : IRepository<DeviceMainteabceWorkOrder, Guid>
    {
        /// <summary>
        /// states is an array, so one query can match several work order states at once.
        /// </summary>
        Task<long> GetCountAsync(string filter, WorkOrderState[] states, DeviceMainteabceType? type,
            List<Guid> organizationUnitIds, Guid? executor, Guid? systemTypeId, Guid? deviceInstanceModelId, Guid? deviceId,
            DateTime? begin, DateTime? end, bool? isDeferred, List<Guid> ids);

        /// <summary>
        /// Takes skipCount before maxResultCount, plus an includeDetails flag that defaults to
        /// false.
        /// </summary>
        Task<List<DeviceMainteabceWorkOrder>> GetListAsync(string filter, WorkOrderState[] states, DeviceMainteabceType? type,
            List<Guid> organizationUnitIds, Guid? executor, Guid? systemTypeId, Guid? deviceInstanceModelId, Guid? deviceId,
            DateTime? begin, DateTime? end, bool? isDeferred, List<Guid> ids, string sorting, int skipCount,
            int maxResultCount, bool includeDetails = false);

        Task<List<DeviceMainteabceWorkOrder>> GetListByPackageAsync(Guid packageId);

        /// <summary>
        /// begin and end are required here, unlike the optional range of the list queries.
        /// </summary>
        Task<WorkOrderStatisticsData> StatisticsAsync(Guid userId, string filter, DeviceMainteabceType? type,
            List<Guid> organizationUnitIds, Guid? systemTypeId, Guid? deviceInstanceModelId, DateTime begin, DateTime end);
    }

    public interface IDeviceMainteabceWorkOrderResultRepository : IRepository<DeviceMainteabceWorkOrderResult, Guid>
    {
        Task<List<DeviceMainteabceWorkOrderResult>> GetListAsync(Guid workOrderId);

        /// <summary>The results of the order that a redo sends back for execution (all but audit-passed ones).</summary>
        Task<List<DeviceMainteabceWorkOrderResult>> GetPendingAsync(Guid workOrderId);
    }
}
