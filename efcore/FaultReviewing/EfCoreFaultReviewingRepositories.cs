/*
 * Repositories and mappings for device fault reviews and fault evaluations. The review filter is
 * written as plain Where clauses, each of which holds for every row when its argument is null. A
 * count and a page called with the same arguments therefore cover the same reviews. The mappings
 * load a review's RiskRank and FaultEvaluation, and an evaluation's executions, whenever these
 * entities are queried.
 */
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.FaultReviewing
{
    public class EfCoreDeviceFaultReviewRepository : EfCoreRepository<DeviceFaultReview, Guid>, IDeviceFaultReviewRepository, ITransientDependency
    {
        public EfCoreDeviceFaultReviewRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// All parameters default to null, so a call with no arguments counts every review.
        /// </summary>
        public async Task<long> GetCountAsync(string filter = null, Guid? deviceId = null, string entityId = null, string entityTypeName = null,
            string failureModeCode = null, Guid? manageOrganizationUnitId = null, string placeOfStorage = null, string orderCode = null,
            bool? isReviewed = null, bool? isAddedToFailureMode = null, DateTime? beginTime = null, DateTime? endTime = null,
            MeasureOutPutType? measureOutPutType = null, bool? isHasMeasureToReduceRisk = null)
            => await (await FilterAsync(filter, deviceId, entityId, entityTypeName, failureModeCode, manageOrganizationUnitId, placeOfStorage,
                orderCode, isReviewed, isAddedToFailureMode, beginTime, endTime, measureOutPutType, isHasMeasureToReduceRisk)).LongCountAsync();

        /// <summary>
        /// The default skipCount 0 and maxResultCount int.MaxValue return every matching review.
        /// Without a sorting string, the newest CreationTime comes first. Related data arrives
        /// through the auto-includes, not explicit Includes.
        /// </summary>
        public async Task<List<DeviceFaultReview>> GetListWithDetailsAsync(string filter = null, Guid? deviceId = null, string entityId = null,
            string entityTypeName = null, string failureModeCode = null, Guid? manageOrganizationUnitId = null, string placeOfStorage = null,
            string orderCode = null, bool? isReviewed = null, bool? isAddedToFailureMode = null, DateTime? beginTime = null,
            DateTime? endTime = null, MeasureOutPutType? measureOutPutType = null, bool? isHasMeasureToReduceRisk = null,
            string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue)
            => await (await FilterAsync(filter, deviceId, entityId, entityTypeName, failureModeCode, manageOrganizationUnitId, placeOfStorage,
                    orderCode, isReviewed, isAddedToFailureMode, beginTime, endTime, measureOutPutType, isHasMeasureToReduceRisk))
                .OrderBy(string.IsNullOrWhiteSpace(sorting) ? "CreationTime desc" : sorting)
                .Skip(skipCount).Take(maxResultCount).ToListAsync();

        /// <summary>
        /// Text arguments are skipped only when null or empty, so a whitespace-only value still
        /// filters by substring. A review with a null IsAddedToFailureMode counts as false. A
        /// review has a measure only when Measure is neither null nor empty. measureOutPutType is
        /// read through the FaultEvaluation navigation. beginTime and endTime bound CreationTime
        /// inclusively.
        /// </summary>
        private async Task<IQueryable<DeviceFaultReview>> FilterAsync(string filter, Guid? deviceId, string entityId, string entityTypeName,
            string failureModeCode, Guid? manageOrganizationUnitId, string placeOfStorage, string orderCode, bool? isReviewed,
            bool? isAddedToFailureMode, DateTime? beginTime, DateTime? endTime, MeasureOutPutType? measureOutPutType, bool? isHasMeasureToReduceRisk)
            => (await GetQueryableAsync())
                .Where(x => string.IsNullOrEmpty(filter) || x.DeviceName.Contains(filter) || x.DeviceCode.Contains(filter)
                            || x.OrderCode.Contains(filter) || x.OrderTitle.Contains(filter) || x.FailureModeName.Contains(filter)
                            || x.FailureReason.Contains(filter))
                .Where(x => deviceId == null || x.DeviceId == deviceId)
                .Where(x => entityId == null || x.EntityId == entityId)
                .Where(x => entityTypeName == null || x.EntityTypeName == entityTypeName)
                .Where(x => string.IsNullOrEmpty(failureModeCode) || x.FailureModeCode == failureModeCode)
                .Where(x => manageOrganizationUnitId == null || x.ManageOrganizationUnitId == manageOrganizationUnitId)
                .Where(x => string.IsNullOrEmpty(placeOfStorage) || x.PlaceOfStorage.Contains(placeOfStorage))
                .Where(x => string.IsNullOrEmpty(orderCode) || x.OrderCode.Contains(orderCode))
                .Where(x => isReviewed == null || x.IsReviewed == isReviewed)
                .Where(x => isAddedToFailureMode == null || (x.IsAddedToFailureMode ?? false) == isAddedToFailureMode)
                .Where(x => beginTime == null || x.CreationTime >= beginTime)
                .Where(x => endTime == null || x.CreationTime <= endTime)
                .Where(x => measureOutPutType == null || x.FaultEvaluation.MeasureOutPutType == measureOutPutType)
                .Where(x => isHasMeasureToReduceRisk == null || (x.Measure != null && x.Measure != "") == isHasMeasureToReduceRisk);
    }

    public class EfCoreFaultEvaluationRepository : EfCoreRepository<FaultEvaluation, Guid>, IFaultEvaluationRepository, ITransientDependency
    {
        public EfCoreFaultEvaluationRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }
    }

    public class DeviceFaultReviewConfiguration : IEntityTypeConfiguration<DeviceFaultReview>
    {
        /// <summary>
        /// Loading a review also loads its FaultEvaluation. Through FaultEvaluationConfiguration,
        /// that evaluation then loads its FaultEvaluationExecutions, so each review query carries
        /// this chain.
        /// </summary>
        public void Configure(EntityTypeBuilder<DeviceFaultReview> b)
        {
            b.Navigation(x => x.RiskRank).AutoInclude();
            b.Navigation(x => x.FaultEvaluation).AutoInclude();
        }
    }

    public class FaultEvaluationConfiguration : IEntityTypeConfiguration<FaultEvaluation>
    {
        public void Configure(EntityTypeBuilder<FaultEvaluation> b)
        {
            b.Navigation(x => x.FaultEvaluationExecutions).AutoInclude();
        }
    }
}
