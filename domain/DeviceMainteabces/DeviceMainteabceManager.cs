/*
 * Performs operations on maintenance records that reach beyond one aggregate: reading a record's
 * SOP items from the work-list data, deleting a record only when no work order refers to it, and
 * building a non-plan record from a device review. The review repositories and the Guid generator
 * are public properties rather than constructor parameters, and they must be filled before
 * CreateDeviceMainteabceByDeviceReviewAsync runs.
 */
using Jalrinix.DeviceManagement.DeviceReviews;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public interface IDeviceMainteabceManager
    {
        /// <summary>The plan's SOP items (by Sort) under the list of its first item; no list when it has none.</summary>
        Task<ListDataWithDetails> GetListDataAsync(Guid deviceMainteabceId);

        /// <summary>Refuses a plan that already has work orders.</summary>
        Task DeleteAsync(Guid id);

        /// <summary>A non-plan record for the review's device executing the SOP items of its results' lists; links record and review both ways.</summary>
        Task<DeviceMainteabce> CreateDeviceMainteabceByDeviceReviewAsync(Guid deviceReviewId, Guid? defaultOrganizationUnitId);
    }

    public class DeviceMainteabceManager : IDeviceMainteabceManager, ITransientDependency
    {
        private readonly IDeviceMainteabceRepository _deviceMainteabceRepository;
        private readonly IDeviceMainteabceWorkOrderRepository _workOrderRepository;
        private readonly IListDataRepository _listDataRepository;
        private readonly IListDataItemRepository _listDataItemRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public DeviceMainteabceManager(IDeviceMainteabceRepository deviceMainteabceRepository,
            IDeviceMainteabceWorkOrderRepository workOrderRepository, IListDataRepository listDataRepository,
            IListDataItemRepository listDataItemRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _deviceMainteabceRepository = deviceMainteabceRepository;
            _workOrderRepository = workOrderRepository;
            _listDataRepository = listDataRepository;
            _listDataItemRepository = listDataItemRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// Needs an active unit of work, since Current is used directly; with no SOP entries the
        /// item query matches nothing, so the result has no list and an empty item list.
        /// </summary>
        public async Task<ListDataWithDetails> GetListDataAsync(Guid deviceMainteabceId)
        {
            // The plan may have been inserted or changed in this unit of work: save so that the queries see it.
            await _unitOfWorkManager.Current.SaveChangesAsync();
            var mainteabce = await _deviceMainteabceRepository.GetAsync(deviceMainteabceId);
            var itemIds = mainteabce.Sops.Select(x => x.SopListItemId).ToList();
            var items = await _listDataItemRepository.GetListAsync(x => itemIds.Contains(x.Id));
            // Takes the list id of the first SOP entry in the collection's order; entries under
            // other lists do not change which list is returned.
            var listId = mainteabce.Sops.Select(x => (Guid?)x.SopListId).FirstOrDefault();
            return new ListDataWithDetails
            {
                List = listId.HasValue ? await _listDataRepository.FindAsync(listId.Value) : null,
                Items = items.OrderBy(x => x.Sort).ToList()
            };
        }

        public async Task DeleteAsync(Guid id)
        {
            if (await _workOrderRepository.AnyAsync(x => x.DeviceMainteabceId == id))
            {
                throw new UserFriendlyException("该任务已生成工单，不能删除");
            }

            await _deviceMainteabceRepository.DeleteAsync(id);
        }

        /// <summary>
        /// Filled by property injection rather than the constructor, and used only by
        /// CreateDeviceMainteabceByDeviceReviewAsync.
        /// </summary>
        public IDeviceReviewRepository DeviceReviewRepository { get; set; }
        public IDeviceReviewResultRepository DeviceReviewResultRepository { get; set; }
        public IGuidGenerator GuidGenerator { get; set; }

        public async Task<DeviceMainteabce> CreateDeviceMainteabceByDeviceReviewAsync(Guid deviceReviewId, Guid? defaultOrganizationUnitId)
        {
            var review = await DeviceReviewRepository.GetAsync(deviceReviewId);
            // The new record has no code, cycle 0, type NonPlan, no times, system or model data,
            // and a name built from the review's device name; it takes the review's tenant.
            var mainteabce = new DeviceMainteabce(GuidGenerator.Create(), null, review.DeviceName + "设备回顾维保", 0,
                defaultOrganizationUnitId, DeviceMainteabceType.NonPlan, null, null, null, null, null, null, null, review.TenantId);
            foreach (var result in await DeviceReviewResultRepository.GetListAllAsync(deviceReviewId))
            {
                // Looks up the list a review result owns by the result's entity type name and
                // entity id; a result with no list gives null.
                var list = await _listDataRepository.FindAsync(x => x.EntityTypeName == DeviceReviewResult.EntityTypeName && x.EntityId == result.GetEntityId());
                // Keeps only items whose entity type name is the review-result type, or that same
                // name with ".UserDefine" appended.
                var items = list == null ? new List<ListDataItem>() : await _listDataItemRepository.GetListAsync(x => x.ListDataId == list.Id
                    && (x.EntityTypeName == DeviceReviewResult.EntityTypeName || x.EntityTypeName == DeviceReviewResult.EntityTypeName + ".UserDefine"));
                // list.Id is read only inside the ForEach lambda, so a result with no list adds
                // nothing; an item shared between results is added once because AddSop skips
                // repeated item ids.
                items.OrderBy(x => x.Sort).ToList().ForEach(x => mainteabce.AddSop(list.Id, x.Id));
            }
            // Adds one device row, for the review's device, spanning the review's begin and end
            // times with no group and sort 0.
            mainteabce.AddDetail(new DeviceMainteabceDetail(GuidGenerator.Create(), review.DeviceId, mainteabce.Id, review.DeviceName,
                review.DeviceCode, review.DevicePosition, review.DeviceOrganizationUnit, review.BeginTime, review.EndTime, null, 0, review.TenantId));
            mainteabce.DeviceReviewId = review.Id;
            review.DeviceMainteabceId = mainteabce.Id;
            // Both ids are generated before either save, so the review is updated first with the
            // new record's id and the record is inserted and returned last.
            await DeviceReviewRepository.UpdateAsync(review);
            return await _deviceMainteabceRepository.InsertAsync(mainteabce);
        }
    }
}
