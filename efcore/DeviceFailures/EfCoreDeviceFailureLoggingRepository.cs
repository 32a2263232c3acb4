/*
 * Answers filtered lists and counts of device failure records. Both public methods build the same
 * query through Filter, so a count matches the rows that the same arguments page through. The list
 * then sorts by a dynamic ordering string, newest first by default, and takes a page. Filter adds
 * a condition only for each argument that is given.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.DeviceManagement.FailureModes;
using Jalrinix.DeviceManagement.FaultReviewing;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceFailures;

public class EfCoreDeviceFailureLoggingRepository : EfCoreRepository<DeviceFailureLogging, Guid>, IDeviceFailureLoggingRepository, ITransientDependency
{
    public EfCoreDeviceFailureLoggingRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    /// <summary>
    /// The sorting string is parsed by System.Linq.Dynamic.Core, e.g. "DeviceCode asc". The
    /// defaults of int.MaxValue rows from offset 0 return every match.
    /// </summary>
    public Task<List<DeviceFailureLogging>> GetListAsync(string filter = null, Guid? deviceId = null, Guid? orderId = null, FailureReasonType? reasonType = null,
        string failureCode = null, bool? isNewFailure = null, DateTime? beginTime = null, DateTime? endTime = null, List<string> deviceCodes = null,
        bool? isReviewed = null, string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0)
        => Filter(filter, deviceId, orderId, reasonType, failureCode, isNewFailure, beginTime, endTime, deviceCodes, isReviewed)
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? "CreationTime desc" : sorting).PageBy(skipCount, maxResultCount).ToListAsync();

    public Task<long> GetCountAsync(string filter = null, Guid? deviceId = null, Guid? orderId = null, FailureReasonType? reasonType = null,
        string failureCode = null, bool? isNewFailure = null, DateTime? beginTime = null, DateTime? endTime = null, List<string> deviceCodes = null,
        bool? isReviewed = null)
        => Filter(filter, deviceId, orderId, reasonType, failureCode, isNewFailure, beginTime, endTime, deviceCodes, isReviewed).LongCountAsync();

    /// <summary>
    /// The text filter looks for a substring in the device name or code, the order code or title,
    /// the failure mode name, or the reason. isNewFailure true keeps records with a null or empty
    /// failure mode code, and false keeps those that have one. The time range includes both ends.
    /// An empty device code list sets no filter. isReviewed true keeps records whose order and
    /// device have a review marked reviewed, and false keeps the rest.
    /// </summary>
    private IQueryable<DeviceFailureLogging> Filter(string filter, Guid? deviceId, Guid? orderId, FailureReasonType? reasonType, string failureCode,
        bool? isNewFailure, DateTime? beginTime, DateTime? endTime, List<string> deviceCodes, bool? isReviewed)
        => DbSet.WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.DeviceName.Contains(filter) || x.DeviceCode.Contains(filter) || x.OrderCode.Contains(filter)
                || x.OrderTitle.Contains(filter) || x.FailureModeName.Contains(filter) || x.FailureReason.Contains(filter))
            .WhereIf(deviceId != null, x => x.DeviceId == deviceId)
            .WhereIf(orderId != null, x => x.OrderId == orderId)
            .WhereIf(reasonType != null, x => x.ReasonType == reasonType)
            .WhereIf(!string.IsNullOrEmpty(failureCode), x => x.FailureModeCode == failureCode)
            .WhereIf(isNewFailure != null, x => (x.FailureModeCode == null || x.FailureModeCode == "") == isNewFailure)
            .WhereIf(beginTime != null, x => x.CreationTime >= beginTime)
            .WhereIf(endTime != null, x => x.CreationTime <= endTime)
            .WhereIf(deviceCodes != null && deviceCodes.Count > 0, x => deviceCodes.Contains(x.DeviceCode))
            .WhereIf(isReviewed != null, x => DbContext.Set<DeviceFaultReview>().Any(r => r.OrderId == x.OrderId && r.DeviceId == x.DeviceId && r.IsReviewed) == isReviewed);
}
