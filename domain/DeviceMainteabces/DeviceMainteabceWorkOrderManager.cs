/*
 * Builds maintenance work orders from a maintenance plan and reads back their checklist.
 * CreateWorkOrderByDeviceReviewAsync draws a code from the code generator and shapes the order
 * through NewWorkOrder. It then copies the plan's SOP list, fetched from the maintenance manager,
 * into a new list bound to the order, repeating every SOP item once per plan device. The list, its
 * items and the order are inserted in that sequence. The read methods find lists by the order's
 * full type name and its id as text, the same pair that creation writes.
 */
using System.Text.Json;
using Jalrinix.DeviceManagement.CodeGenerator;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Timing;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public interface IDeviceMainteabceWorkOrderManager
    {
        /// <summary>
        /// Creates the plan's work order in the given state, with the plan's devices and articles and a copy of its SOP items
        /// for each device: one list of the order ("SOP"), each item carrying its device as extra property "DeviceInfo" (JSON).
        /// The order takes the plan's period (its times, else its devices' times), moved to start at <paramref name="beginTime"/> if given.
        /// </summary>
        Task<DeviceMainteabceWorkOrder> CreateWorkOrderByDeviceReviewAsync(DeviceMainteabce mainteabce, WorkOrderState state,
            DateTime? beginTime = null);

        /// <summary>The order that <see cref="CreateWorkOrderByDeviceReviewAsync"/> makes of the plan (name, plan, devices, articles, times), not saved.</summary>
        DeviceMainteabceWorkOrder NewWorkOrder(DeviceMainteabce mainteabce, string code = null, DateTime? beginTime = null);

        /// <summary>The order's SOP items (by Sort) under its first list.</summary>
        Task<ListDataWithDetails> GetListDataAsync(Guid workOrderId);

        Task<ListDataWithDetails> GetListDataAsync(DeviceMainteabceWorkOrder workOrder);

        Task<List<ListDataItem>> GetListDataItemsAsync(Guid workOrderId);
    }

    public class DeviceMainteabceWorkOrderManager : IDeviceMainteabceWorkOrderManager, ITransientDependency
    {
        private readonly IDeviceMainteabceWorkOrderRepository _workOrderRepository;
        private readonly IDeviceMainteabceManager _deviceMainteabceManager;
        private readonly IDeviceManagementCodeGenerator _codeGenerator;
        private readonly IListDataRepository _listDataRepository;
        private readonly IListDataItemRepository _listDataItemRepository;
        private readonly IGuidGenerator _guidGenerator;
        private readonly IClock _clock;

        public DeviceMainteabceWorkOrderManager(IDeviceMainteabceWorkOrderRepository workOrderRepository,
            IDeviceMainteabceManager deviceMainteabceManager, IDeviceManagementCodeGenerator codeGenerator,
            IListDataRepository listDataRepository, IListDataItemRepository listDataItemRepository, IGuidGenerator guidGenerator,
            IClock clock)
        {
            _workOrderRepository = workOrderRepository;
            _deviceMainteabceManager = deviceMainteabceManager;
            _codeGenerator = codeGenerator;
            _listDataRepository = listDataRepository;
            _listDataItemRepository = listDataItemRepository;
            _guidGenerator = guidGenerator;
            _clock = clock;
        }

        public async Task<DeviceMainteabceWorkOrder> CreateWorkOrderByDeviceReviewAsync(DeviceMainteabce mainteabce,
            WorkOrderState state, DateTime? beginTime = null)
        {
            // Daily plans and all other types draw from separate code sequences; the conditional
            // runs only the chosen generator call.
            var code = mainteabce.Type == DeviceMainteabceType.Daily
                ? await _codeGenerator.CreateDailyWorkOrderCodeAsync()
                : await _codeGenerator.CreatePlanWorkOrderCodeAsync();
            var order = NewWorkOrder(mainteabce, code, beginTime);
            // NewWorkOrder sets no state, so the requested one is applied here before saving.
            order.SetState(state);

            var sops = await _deviceMainteabceManager.GetListDataAsync(mainteabce.Id);
            // If the plan has no SOP list, the copy is named after the plan and gets a null
            // description and a null source list id; the order's type name and id as text bind the
            // copy to the order.
            var list = new ListData(_guidGenerator.Create(), sops.List?.Name ?? mainteabce.Name, sops.List?.Description, true, "SOP",
                DeviceMainteabceWorkOrder.FullTypeName, order.Id.ToString(), sops.List?.Id, null, mainteabce.TenantId);
            var items = new List<ListDataItem>();
            // Devices are taken by descending Sort, and each device gets all SOP items in the
            // order the manager returned them: 2 devices and 3 items give 6 items sorted 1 to 6,
            // with the highest-Sort device first.
            foreach (var detail in mainteabce.Details.OrderByDescending(x => x.Sort))
            {
                foreach (var sop in sops.Items)
                {
                    var item = new ListDataItem(_guidGenerator.Create(), list.Id, sop.Name, sop.Group, sop.Description,
                        DeviceMainteabceWorkOrder.FullTypeName, order.Id.ToString(), items.Count + 1, mainteabce.TenantId);
                    // The same SOP text repeats for every device, so this JSON property is what
                    // tells the copies apart.
                    item.SetProperty("DeviceInfo", JsonSerializer.Serialize(detail.GetDeviceInfo()));
                    items.Add(item);
                }
            }

            // Inserts run list, then items, then order; the caller gets the order instance that
            // the repository insert returns.
            await _listDataRepository.InsertAsync(list);
            await _listDataItemRepository.InsertManyAsync(items);
            return await _workOrderRepository.InsertAsync(order);
        }

        public DeviceMainteabceWorkOrder NewWorkOrder(DeviceMainteabce mainteabce, string code = null, DateTime? beginTime = null)
        {
            // The plan's begin time wins; otherwise the earliest device begin is used, and with no
            // devices the current clock time.
            var planBegin = mainteabce.BeginTime ?? mainteabce.Details.Select(x => x.Begin).DefaultIfEmpty(_clock.Now).Min();
            // Likewise for the end: plan end, else the latest device end, else planBegin, which
            // gives a zero-length period.
            var planEnd = mainteabce.EndTime ?? mainteabce.Details.Select(x => x.End).DefaultIfEmpty(planBegin).Max();
            var begin = beginTime ?? planBegin;
            // The order keeps the plan's length but moves it to begin: a plan from day 1 08:00 to
            // day 3 08:00 with beginTime day 10 09:00 gives an order ending day 12 09:00.
            var end = begin + (planEnd - planBegin);
            // Code stays null when the caller passes none.
            var order = new DeviceMainteabceWorkOrder(_guidGenerator.Create(), mainteabce.Id, code, mainteabce.Name, begin, end,
                mainteabce.OrganizationUnitId, mainteabce.SystemTypeId, mainteabce.SystemTypeName, mainteabce.DeviceInstanceModelId,
                mainteabce.DeviceInstanceModelName, null, null, mainteabce.TenantId);
            // One order device per plan detail, built from the detail's copied id, code and name.
            order.Devices.AddRange(mainteabce.Details.Select(x => new DeviceMainteabceWorkOrderDevice(order.Id, x.DeviceId, x.DeviceCode, x.DeviceName)));
            order.Articles.AddRange(mainteabce.Articles.Select(x => new DeviceMainteabceWorkOrderArticle(order.Id, x.ArticleId, x.ArticleTitle)));
            return order;
        }

        public async Task<ListDataWithDetails> GetListDataAsync(Guid workOrderId)
        {
            // Lists are matched by the order's full type name and its id as a string.
            var lists = await _listDataRepository.GetListAsync(x => x.EntityTypeName == DeviceMainteabceWorkOrder.FullTypeName && x.EntityId == workOrderId.ToString());
            var listIds = lists.Select(x => x.Id).ToList();
            // Items of every matching list are gathered, not only the first list's.
            var items = await _listDataItemRepository.GetListAsync(x => listIds.Contains(x.ListDataId));
            // Only the first list is reported, while the items of all matched lists are merged and
            // sorted by Sort; with no list, List is null.
            return new ListDataWithDetails { List = lists.FirstOrDefault(), Items = items.OrderBy(x => x.Sort).ToList() };
        }

        public Task<ListDataWithDetails> GetListDataAsync(DeviceMainteabceWorkOrder workOrder) => GetListDataAsync(workOrder.Id);

        /// <summary>
        /// Returns the sorted items of the order's lists without the list header.
        /// </summary>
        public async Task<List<ListDataItem>> GetListDataItemsAsync(Guid workOrderId) => (await GetListDataAsync(workOrderId)).Items;
    }
}
