using Jalrinix.WorkList.ListDefine;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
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

        public async Task<ListDataWithDetails> GetListDataAsync(Guid deviceMainteabceId)
        {
            // The plan may have been inserted or changed in this unit of work: save so that the queries see it.
            await _unitOfWorkManager.Current.SaveChangesAsync();
            var mainteabce = await _deviceMainteabceRepository.GetAsync(deviceMainteabceId);
            var itemIds = mainteabce.Sops.Select(x => x.SopListItemId).ToList();
            var items = await _listDataItemRepository.GetListAsync(x => itemIds.Contains(x.Id));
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
    }
}
