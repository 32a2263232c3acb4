/*
 * Declares the query contracts for device reviews and their results, plus the contract that
 * DeviceReviewManager implements.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.DeviceReviews
{
    /// <summary>Filter: device name or code contains it; begin/end bound CreationTime.</summary>
    public interface IDeviceReviewRepository : IRepository<DeviceReview, Guid>
    {
        /// <summary>
        /// Takes the same filters as GetListAsync, so a page and its total agree when both get the
        /// same arguments.
        /// </summary>
        Task<long> GetCountAsync(string filter, Guid? deviceId, string organizationUnitName, string devicePosition,
            DeviceReviewState? state, DateTime? beginTime, DateTime? endTime);

        Task<List<DeviceReview>> GetListAsync(string filter, Guid? deviceId, string organizationUnitName, string devicePosition,
            DeviceReviewState? state, DateTime? beginTime, DateTime? endTime, bool includeDetails, string sorting, int skipCount, int maxResultCount);
    }

    public interface IDeviceReviewResultRepository : IRepository<DeviceReviewResult, Guid>
    {
        /// <summary>
        /// Looks up one result of a review by its group name and group id.
        /// </summary>
        Task<DeviceReviewResult> FindByGroupAsync(Guid deviceReviewId, string group, Guid? groupId);

        /// <summary>
        /// Unpaged. DeviceReviewManager uses it to collect every result of a review.
        /// </summary>
        Task<List<DeviceReviewResult>> GetListAllAsync(Guid deviceReviewId);
    }

    public interface IDeviceReviewManager
    {
        /// <summary>True when a result's SOP list of the review holds items.</summary>
        Task<bool> IsMainteabceableAsync(Guid deviceReviewId);
    }
}
