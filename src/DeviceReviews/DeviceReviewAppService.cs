using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.DeviceAccessories;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans;
using Jalrinix.DeviceManagement.DeviceReviews.Dtos;
using Jalrinix.DeviceManagement.FaultReviewing;
using Jalrinix.DeviceManagement.RiskRanks;
using Jalrinix.ProductStructureManagement.ProductStructures;
using Jalrinix.ProductStructureManagement.ProductStructures.Dtos;
using Jalrinix.Todo.Items;
using Jalrinix.Utility.Date;
using Jalrinix.WorkList.ListDefine;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceReviews
{
    /// <summary>
    /// Every action needs this base policy. Create, delete and cancel actions also need their own
    /// policies. GetListAsync, GetAsync, UpdateReviewTimesAsync, GetResultAsync, GetListItemsAsync
    /// and SubmitStateAsync rely on this policy alone.
    /// </summary>
    [Authorize("DeviceMainteabces.DeviceReview")]
    public class DeviceReviewAppService : DeviceManagementAppService, IDeviceReviewAppService
    {
        private readonly IRiskRankManager _riskRankManager;
        private readonly IDeviceReviewRepository _deviceReviewRepository;
        private readonly IDeviceReviewResultRepository _deviceReviewResultRepository;
        private readonly IRiskRankRepository _riskRankRepository;
        private readonly IListDataRepository _listDataRepository;
        private readonly IListDataItemRepository _listDataItemRepository;
        private readonly IDeviceAccessoryRepository _deviceAccessoryRepository;
        private readonly IAttachmentManager _attachmentManager;
        private readonly IListDataManager _listDataManager;
        private readonly IDeviceAccessoryManager _deviceAccessoryManager;
        private readonly IDeviceReviewManager _deviceReviewManager;
        private readonly IProductTreeAppService _productTreeAppService;
        private readonly IDeviceMainteabcePlanDeviceRepository _deviceMainteabcePlanDeviceRepository;

        public DeviceReviewAppService(
            IDeviceReviewRepository deviceReviewRepository,
            IDeviceReviewResultRepository deviceReviewResultRepository,
            IRiskRankRepository riskRanks,
            IListDataRepository listDataRepository,
            IListDataItemRepository listDataItemRepository,
            IDeviceAccessoryRepository deviceAccessoryRepository,
            IRiskRankManager riskRankManager,
            IAttachmentManager attachmentManager,
            IListDataManager listDataManager,
            IDeviceAccessoryManager deviceAccessoryManager,
            IDeviceReviewManager deviceReviewManager,
            IProductTreeAppService productTreeAppService,
            IDeviceMainteabcePlanDeviceRepository deviceMainteabcePlanDeviceRepository
            )
        {
            _deviceReviewRepository = deviceReviewRepository;
            _deviceReviewResultRepository = deviceReviewResultRepository;
            _listDataRepository = listDataRepository;
            _listDataItemRepository = listDataItemRepository;
            _deviceAccessoryRepository = deviceAccessoryRepository;
            _riskRankRepository = riskRanks;
            _riskRankManager = riskRankManager;
            _attachmentManager = attachmentManager;
            _listDataManager = listDataManager;
            _deviceAccessoryManager = deviceAccessoryManager;
            _deviceReviewManager = deviceReviewManager;
            _productTreeAppService = productTreeAppService;
            _deviceMainteabcePlanDeviceRepository = deviceMainteabcePlanDeviceRepository;
        }

        /// <summary>
        /// Creates a review from a maintenance plan device and links the two. The review copies the
        /// plan device's code, name, storage place and managing organization unit id (converted to
        /// a string). The plan device then records the review id and moves to the Check state.
        /// GetAsync fails when planDeviceId is unknown.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceReview.Create")]
        public async Task<DeviceReviewDto> CreateDeviceReviewByPlanDeviceAsync(Guid planDeviceId)
        {
            var planDevice = await _deviceMainteabcePlanDeviceRepository.GetAsync(planDeviceId);
            // CreateAsync runs first so that its product-tree check can reject the device before
            // the plan device changes. If it throws, the plan device keeps its current review link
            // and state.
            var deviceReview = await CreateAsync(new CreateDeviceReviewDto()
            {
                DeviceCode = planDevice.DeviceCode,
                DeviceId = (Guid)planDevice.DeviceId,
                DeviceName = planDevice.DeviceName,
                DeviceOrganizationUnit = planDevice.ManageOrganizationUnitId.ToString(),
                DevicePosition = planDevice.PlaceOfStorage,
            });
            planDevice.SetReview(deviceReview.Id);
            planDevice.SetState(DeviceMainteabcePlanDeviceState.Check);
            // The plan device is saved only after the review exists, because SetReview needs the
            // new review's id.
            await _deviceMainteabcePlanDeviceRepository.UpdateAsync(planDevice);
            return deviceReview;
        }

        /// <summary>
        /// Creates a Draft review for the current tenant with a new id. The device must already
        /// have a product tree of type ProductType.设备. When GetTreeByProductTypeAsync returns null,
        /// a warning-level UserFriendlyException naming the device code stops the creation before
        /// anything is inserted.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceReview.Create")]
        public async Task<DeviceReviewDto> CreateAsync(CreateDeviceReviewDto input)
        {
            //判断设备是否有树
            var tree = await _productTreeAppService.GetTreeByProductTypeAsync(
                Jalrinix.ProductStructureManagement.ProductStructures.ProductType.设备,
                input.DeviceId,
                false,
                false);
            if (tree is null)
            {
                throw new UserFriendlyException(L["DeviceReviewNoTreeErrorMessage", input.DeviceCode], null, null, null, LogLevel.Warning);
            }

            var deviceReview = new DeviceReview(
                GuidGenerator.Create(),
                input.DeviceId,
                input.DeviceName,
                input.DeviceCode,
                input.DevicePosition,
                input.DeviceOrganizationUnit,
                DeviceReviewState.Draft,
                CurrentTenant.Id
            );
            // Sets the default validity window, from 365 days before DateTime.Now.Begin() up to
            // DateTime.Now.End(). SubmitAsync and UpdateReviewTimesAsync later replace it with
            // bounds the caller supplies.
            deviceReview.SetReviewTime(DateTime.Now.Begin() - TimeSpan.FromDays(365), DateTime.Now.End());
            deviceReview = await _deviceReviewRepository.InsertAsync(deviceReview);
            return MapTo(deviceReview);
        }

        /// <summary>
        /// Builds a paged listing. The count and the page come from two separate queries with the
        /// same filters. TotalCount therefore covers every match, while the list holds at most
        /// MaxResultCount rows after skipping SkipCount, ordered by Sorting. The extra true
        /// argument goes only to the list query.
        /// </summary>
        public async Task<PagedResultDto<DeviceReviewDto>> GetListAsync(GetDeviceReviewInput input)
        {
            var count = await _deviceReviewRepository.GetCountAsync(
                input.Filter,
                input.DeviceId,
                input.OrganizationUnitName,
                input.DevicePosition,
                input.State,
                input.BeginTime,
                input.EndTime
            );
            var entities = await _deviceReviewRepository.GetListAsync(
                input.Filter,
                input.DeviceId,
                input.OrganizationUnitName,
                input.DevicePosition,
                input.State,
                input.BeginTime,
                input.EndTime,
                true,
                input.Sorting,
                input.SkipCount,
                input.MaxResultCount
            );
            return new PagedResultDto<DeviceReviewDto>(
               count,
               entities.Select(t => MapTo(t)).ToList()
            );
        }

        /// <summary>
        /// Builds the detail view. It holds the review, its results with their list items (through
        /// GetResultAsync) and, when a maintenance record points back at this review through
        /// DeviceReviewId, that record and its work order. FindAsync lets a missing id turn into a
        /// warning-level UserFriendlyException instead of a not-found error.
        /// </summary>
        public async Task<DeviceReviewWithDetailsDto> GetAsync(Guid id)
        {
            var deviceReviewWithDetails = new DeviceReviewWithDetailsDto();

            var deviceReview = await _deviceReviewRepository.FindAsync(id);
            if (deviceReview == null)
            {
                throw new UserFriendlyException(L["DeviceReviewNotFound"], null, null, null, LogLevel.Warning);
            }

            var deviceReviewDto = MapTo(deviceReview);
            var deviceReviewResultDtos = await GetResultAsync(id);
            deviceReviewDto.DeviceReviewResults = deviceReviewResultDtos.Items.ToList();

            deviceReviewWithDetails.DeviceReview = deviceReviewDto;

            // The maintenance repository is resolved lazily. FirstOrDefaultAsync takes the first
            // record whose DeviceReviewId equals this review's id.
            var deviceMainteabce = await LazyServiceProvider.LazyGetRequiredService<IDeviceMainteabceRepository>()
                .FirstOrDefaultAsync(x => x.DeviceReviewId.HasValue && x.DeviceReviewId.Value == id);
            if (deviceMainteabce != null)
            {
                var workflowInstanceId = deviceMainteabce.GetWorkFlowInstanceId();

                deviceReviewWithDetails.DeviceMainteabce = ObjectMapper.Map<DeviceMainteabce, DeviceMainteabces.Dtos.DeviceMainteabceDto>(deviceMainteabce);

                // The work order is looked up by the maintenance record's id, again taking the
                // first match.
                var workOrder = await LazyServiceProvider.LazyGetRequiredService<IDeviceMainteabceWorkOrderRepository>()
                    .FirstOrDefaultAsync(x => x.DeviceMainteabceId == deviceMainteabce.Id);
                deviceReviewWithDetails.DeviceMainteabceWorkOrder = ObjectMapper.Map<DeviceMainteabceWorkOrder, DeviceMainteabces.Dtos.DeviceMainteabceWorkOrderDto>
                    (workOrder);
            }


            return deviceReviewWithDetails;
        }

        /// <summary>
        /// The one mapping from entity to DTO, used by every method here that returns a
        /// DeviceReviewDto.
        /// </summary>
        private DeviceReviewDto MapTo(DeviceReview model)
        {
            return ObjectMapper.Map<DeviceReview, DeviceReviewDto>(model);
        }

        /// <summary>
        /// A review can be deleted only after it has been cancelled. Any other state, Draft and
        /// Effective included, is rejected with a UserFriendlyException. GetAsync fails for an
        /// unknown id before the state check runs.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceReview.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            var deviceReview = await _deviceReviewRepository.GetAsync(id);
            if (deviceReview.State != DeviceReviewState.Cancellation)
            {
                throw new UserFriendlyException(L["OnlyAllowDeleteCancelled"]);
            }

            await _deviceReviewRepository.DeleteAsync(deviceReview);
        }

        /// <summary>
        /// Applies no state check of its own before SetState. It then releases the plan device that
        /// pointed at this review, if there is one. The plan device goes back to NotStarted with no
        /// review id, so CreateDeviceReviewByPlanDeviceAsync can be called for it again.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceReview.Cancellation")]
        public async Task<DeviceReviewDto> CancellationAsync(Guid id)
        {
            var deviceReview = await _deviceReviewRepository.GetAsync(id);
            deviceReview.SetState(DeviceReviewState.Cancellation);
            deviceReview = await _deviceReviewRepository.UpdateAsync(deviceReview);

            var planDevice = await _deviceMainteabcePlanDeviceRepository.FindAsync(x => x.DeviceReviewId.HasValue && x.DeviceReviewId.Value == deviceReview.Id);
            if (planDevice is not null)
            {
                planDevice.SetState(DeviceMainteabcePlanDeviceState.NotStarted);
                planDevice.SetReview(null);
                await _deviceMainteabcePlanDeviceRepository.UpdateAsync(planDevice);
            }
            return MapTo(deviceReview);
        }



        /// <summary>
        /// Saves the user's graded results for a review inside one unit of work and then decides
        /// publication. For each result it does four things: it creates or updates the
        /// DeviceReviewResult keyed by review, Group and GroupId; it makes sure that result owns a
        /// ListData; it updates the three kinds of list items against the input; and it deletes the
        /// items whose names are no longer submitted. After the loop, SaveAsDraft skips publishing.
        /// Otherwise, whether any SOP items were sent decides the outcome. The review window is
        /// replaced on every call.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceReview.Create")]
        [UnitOfWork]
        public async Task<DeviceReviewDto> SubmitAsync(SubmitDeviceReviewDto input)
        {
            var deviceReview = await _deviceReviewRepository.FindAsync(input.Id);
            if (deviceReview == null)
            {
                throw new UserFriendlyException(L["DeviceReviewNotFound"], null, null, null, LogLevel.Warning);
            }

            // A null or empty Results list is refused before anything is written.
            if (input.Results.IsNullOrEmpty())
            {
                throw new UserFriendlyException("请提交结果", null, null, null, LogLevel.Warning);
            }

            foreach (var result in input.Results)
            {
                // Group is required because it keys the result lookup and labels the ListData and
                // every item created for it. It is checked inside the loop, one result at a time.
                if (string.IsNullOrEmpty(result.Group))
                {
                    throw new UserFriendlyException("必须指定部件/系统", null, null, null, LogLevel.Warning);
                }

                //次级Entity
                var reviewResult = await _deviceReviewResultRepository.FindByGroupAsync(deviceReview.Id, result.Group, result.GroupId);
                // For an existing result only Grading changes. DeviceId and DeviceName from the
                // input are used only when a new result is created.
                if (reviewResult != null)
                {
                    reviewResult.SetGrading(result.Grading);
                    await _deviceReviewResultRepository.UpdateAsync(reviewResult);
                }
                else
                {
                    reviewResult = new DeviceReviewResult(
                        GuidGenerator.Create(),
                        deviceReview.Id,
                        result.Group,
                        result.GroupId,
                        result.DeviceId,
                        result.DeviceName,
                        result.Grading,
                        CurrentTenant.Id);
                    await _deviceReviewResultRepository.InsertAsync(reviewResult);
                }

                //获取设备维保SOP清单
                var listData = await _listDataManager.FindAsync(DeviceReviewResult.EntityTypeName,
                    reviewResult.GetEntityId());


                // Each result gets a ListData keyed by DeviceReviewResult.EntityTypeName and the
                // result's entity id. It is created with the literal type SOP the first time none
                // is found, and reused after that. GetDeviceReviewResultListItems later looks it
                // up by the same key.
                if (listData == null)
                {
                    listData = await _listDataRepository.InsertAsync(new ListData(GuidGenerator.Create(),
                        reviewResult.Group,
                        "设备回顾结果sop清单",
                        true,
                        "SOP",
                        DeviceReviewResult.EntityTypeName,
                        reviewResult.GetEntityId(),
                        default,
                        default,
                        CurrentTenant.Id));
                }

                // Collects the removed items of all three kinds for this result. They are deleted
                // together at the end of the iteration, after the inserts and updates.
                var deleteItems = new List<ListDataItem>();

                var listDataItems = await _listDataItemRepository.GetListAsync(x => x.ListDataId == listData.Id);

                //SOP
                var sopListDataItems = listDataItems.Where(x =>
                    x.EntityTypeName == DeviceReviewResult.EntityTypeName ||
                    x.EntityTypeName == DeviceReviewResult.EntityTypeName + ".UserDefine")
                    .Where(x => x.EntityId == reviewResult.GetEntityId())
                    .ToList();
                //找出移除了的项
                deleteItems.AddRange(sopListDataItems.Where(x => !(result.ListItems?.Select(s => s.Name).Contains(x.Name) ?? false)));

                // Each submitted SOP item is matched to a stored one by Name. A new item gets the
                // .UserDefine entity type when IsUserDefine is set. An existing item keeps its
                // stored entity type even if the flag has changed. companyListDataItemId is
                // written as an extra property in both branches.
                if (!result.ListItems.IsNullOrEmpty())
                {
                    foreach (var createListItemDto in result.ListItems)
                    {
                        var listDataItem = sopListDataItems.FirstOrDefault(x =>
                        x.Name == createListItemDto.Name
                        && x.EntityId == reviewResult.GetEntityId());
                        if (listDataItem == null)
                        {
                            listDataItem = new ListDataItem(GuidGenerator.Create(),
                         listData.Id,
                         createListItemDto.Name,
                         result.Group,
                         createListItemDto.Description,
                         createListItemDto.IsUserDefine ?
                             DeviceReviewResult.EntityTypeName + ".UserDefine" : DeviceReviewResult.EntityTypeName,
                         reviewResult.GetEntityId(),
                         createListItemDto.Sort,
                         CurrentTenant.Id);
                            listDataItem.SetProperty("companyListDataItemId", createListItemDto.CompanyListDataItemId);
                            await _listDataItemRepository.InsertAsync(listDataItem);
                        }
                        else
                        {
                            listDataItem.Group = result.Group;
                            listDataItem.Name = createListItemDto.Name;
                            listDataItem.Description = createListItemDto.Description;
                            listDataItem.Sort = createListItemDto.Sort;
                            listDataItem.SetProperty("companyListDataItemId", createListItemDto.CompanyListDataItemId);
                            await _listDataItemRepository.UpdateAsync(listDataItem);
                        }

                        //附件
                        var attachments = await _listDataManager.GetAttachmentsAsync(listDataItem);
                        // Attachments are matched by FileToken. Stored tokens missing from the
                        // input are removed. Input tokens not yet stored are linked as new
                        // Attachment records. Tokens present in both stay as they are, and the
                        // input's name, size and sort number are not applied to them. Example:
                        // stored t1 and t2, input t2 and t3 gives t1 removed and t3 linked. A null
                        // or empty input removes every attachment.
                        if (!createListItemDto.Attachments.IsNullOrEmpty())
                        {
                            //移除不需要的附件
                            var removeAttachmentTokens = attachments.Where(x =>
                                    !createListItemDto.Attachments.Select(i => i.FileToken)
                                        .Contains(x.FileToken))
                                .Select(x => x.FileToken)
                                .ToArray();

                            await _listDataManager.RemoveAttachmentAsync(listDataItem, removeAttachmentTokens);

                            //保存新附件
                            foreach (var attachmentDto in createListItemDto.Attachments)
                            {
                                if (!attachments.Any(x => x.FileToken == attachmentDto.FileToken))
                                {
                                    var attachment = new Attachment(GuidGenerator.Create(),
                                        attachmentDto.FileToken,
                                        attachmentDto.FileName,
                                        attachmentDto.FileType,
                                        attachmentDto.FileSize,
                                        attachmentDto.SortNum,
                                        CurrentTenant.Id);
                                    attachment = await _listDataManager.LinkAttachmentToItemAsync(listDataItem, attachment);
                                }
                            }
                        }
                        else
                        {
                            await _listDataManager.RemoveAttachmentAsync(listDataItem, attachments.Select(x => x.FileToken).ToArray());
                        }

                        //附件工具
                        var accessories = await _deviceAccessoryManager.GetListAsync(
                            ListDataItem.FullTypeName,
                            listDataItem.GetEntityId()
                        );
                        // Accessories are not matched up. All accessories stored under this item's
                        // entity id are deleted, and the input list is recreated with new ids, so
                        // accessory ids change on every submit.
                        await _deviceAccessoryRepository.DeleteManyAsync(accessories);
                        foreach (var createDeviceAccessory in createListItemDto.DeviceAccessories)
                        {
                            var deviceAccessory = new DeviceAccessory(
                                GuidGenerator.Create(),
                                createDeviceAccessory.Name,
                                createDeviceAccessory.Code,
                                createDeviceAccessory.Specification,
                                createDeviceAccessory.Count,
                                createDeviceAccessory.Unit,
                                ListDataItem.FullTypeName,
                                listDataItem.GetEntityId(),
                                CurrentTenant.Id
                            );
                            await _deviceAccessoryManager.CreateAsync(deviceAccessory);
                        }
                    }
                }


                //代办
                var todoListDataItems = listDataItems.Where(x =>
                   x.EntityTypeName == typeof(TodoItem).FullName)
                    .ToList();
                //找出移除了的项
                deleteItems.AddRange(todoListDataItems.Where(x => !(result.TodoItems?.Select(s => s.Title).Contains(x.Name) ?? false)));

                if (!result.TodoItems.IsNullOrEmpty())
                {
                    var todoItemRepository = LazyServiceProvider.LazyGetRequiredService<ITodoItemRepository>();
                    foreach (var todoItem in result.TodoItems)
                    {
                        var todoItemE = await todoItemRepository.GetAsync(todoItem.TodoItemId);

                        var listDataItem = todoListDataItems.FirstOrDefault(x =>
                        x.Name == todoItem.Title
                        && x.EntityId == todoItem.TodoItemId.ToString());
                        if (listDataItem == null)
                        {
                            listDataItem = new ListDataItem(GuidGenerator.Create(),
                         listData.Id,
                         todoItem.Title,
                         result.Group,
                         todoItem.Description,
                         typeof(TodoItem).FullName,
                         todoItemE.Id.ToString(),
                         0,
                         CurrentTenant.Id);
                            await _listDataItemRepository.InsertAsync(listDataItem);
                        }

                        else
                        {
                            listDataItem.Group = result.Group;
                            listDataItem.Name = todoItem.Title;
                            listDataItem.Description = todoItem.Description;
                            listDataItem.Sort = 0;
                            await _listDataItemRepository.UpdateAsync(listDataItem);
                        }

                        //附件
                        var attachments = await _listDataManager.GetAttachmentsAsync(listDataItem);
                        // Uses the same FileToken matching as SOP attachments: missing tokens are
                        // removed, new ones linked, shared ones untouched, and everything is
                        // removed when the input list is empty.
                        if (!todoItem.Attachments.IsNullOrEmpty())
                        {
                            //移除不需要的附件
                            var removeAttachmentTokens = attachments.Where(x =>
                                    !todoItem.Attachments.Select(i => i.FileToken)
                                        .Contains(x.FileToken))
                                .Select(x => x.FileToken)
                                .ToArray();

                            await _listDataManager.RemoveAttachmentAsync(listDataItem, removeAttachmentTokens);

                            //保存新附件
                            foreach (var attachmentDto in todoItem.Attachments)
                            {
                                if (!attachments.Any(x => x.FileToken == attachmentDto.FileToken))
                                {
                                    var attachment = new Attachment(GuidGenerator.Create(),
                                        attachmentDto.FileToken,
                                        attachmentDto.FileName,
                                        attachmentDto.FileType,
                                        attachmentDto.FileSize,
                                        attachmentDto.SortNum,
                                        CurrentTenant.Id);
                                    attachment = await _listDataManager.LinkAttachmentToItemAsync(listDataItem, attachment);



                                }
                            }
                        }
                        else
                        {
                            await _listDataManager.RemoveAttachmentAsync(listDataItem, attachments.Select(x => x.FileToken).ToArray());
                        }

                        //附件工具
                        var accessories = await _deviceAccessoryManager.GetListAsync(
                            ListDataItem.FullTypeName,
                            listDataItem.GetEntityId()
                        );
                        // Rebuilds the accessories the same way as for SOP items: delete
                        // everything stored under the item's entity id, then create the input list
                        // again.
                        await _deviceAccessoryRepository.DeleteManyAsync(accessories);
                        foreach (var createDeviceAccessory in todoItem.DeviceAccessories)
                        {
                            var deviceAccessory = new DeviceAccessory(
                                GuidGenerator.Create(),
                                createDeviceAccessory.Name,
                                createDeviceAccessory.Code,
                                createDeviceAccessory.Specification,
                                createDeviceAccessory.Count,
                                createDeviceAccessory.Unit,
                                ListDataItem.FullTypeName,
                                listDataItem.GetEntityId(),
                                CurrentTenant.Id
                            );
                            await _deviceAccessoryManager.CreateAsync(deviceAccessory);
                        }

                        todoItemE.SetState(TodoItemState.完成);
                        await todoItemRepository.UpdateAsync(todoItemE);
                    }
                }

                //故障复查
                var faultReviewListDataItems = listDataItems.Where(x =>
                    x.EntityTypeName == typeof(DeviceFaultReview).FullName)
                    .ToList();
                //找出移除了的项
                deleteItems.AddRange(faultReviewListDataItems.Where(x => !(result.FaultReviewItems?.Select(s => s.Title).Contains(x.Name) ?? false)));

                // Fault reviews are matched by Title together with the fault review id stored as
                // EntityId. Their Sort is 0, and they carry accessories but no attachments. Stored
                // ones whose Name is missing from FaultReviewItems titles were marked for deletion
                // above, and all of them when the list is null.
                if (!result.FaultReviewItems.IsNullOrEmpty())
                {
                    var deviceFaultReviewRepository =
                        LazyServiceProvider.LazyGetRequiredService<IDeviceFaultReviewRepository>();
                    foreach (var faultReviewItem in result.FaultReviewItems)
                    {
                        // GetAsync fails for an unknown DeviceFaultReviewId, which stops the
                        // submit.
                        var deviceFaultReview = await deviceFaultReviewRepository.GetAsync(
                            faultReviewItem.DeviceFaultReviewId);

                        var listDataItem = faultReviewListDataItems.FirstOrDefault(x =>
                        x.Name == faultReviewItem.Title
                        && x.EntityId == deviceFaultReview!.Id.ToString());
                        if (listDataItem == null)
                        {
                            listDataItem = new ListDataItem(GuidGenerator.Create(),
                         listData.Id,
                         faultReviewItem.Title,
                         result.Group,
                         faultReviewItem.Description,
                         typeof(DeviceFaultReview).FullName,
                         deviceFaultReview.Id.ToString(),
                         0,
                         CurrentTenant.Id);
                            await _listDataItemRepository.InsertAsync(listDataItem);
                        }

                        else
                        {
                            listDataItem.Group = result.Group;
                            listDataItem.Name = faultReviewItem.Title;
                            listDataItem.Description = faultReviewItem.Description;
                            listDataItem.Sort = 0;
                            await _listDataItemRepository.UpdateAsync(listDataItem);
                        }
                         
                        //附件工具
                        var accessories = await _deviceAccessoryManager.GetListAsync(
                            ListDataItem.FullTypeName,
                            listDataItem.GetEntityId()
                        );
                        await _deviceAccessoryRepository.DeleteManyAsync(accessories);
                        foreach (var createDeviceAccessory in faultReviewItem.DeviceAccessories)
                        {
                            var deviceAccessory = new DeviceAccessory(
                                GuidGenerator.Create(),
                                createDeviceAccessory.Name,
                                createDeviceAccessory.Code,
                                createDeviceAccessory.Specification,
                                createDeviceAccessory.Count,
                                createDeviceAccessory.Unit,
                                ListDataItem.FullTypeName,
                                listDataItem.GetEntityId(),
                                CurrentTenant.Id
                            );
                            await _deviceAccessoryManager.CreateAsync(deviceAccessory);
                        }

                        (deviceFaultReview.FaultEvaluation.FaultEvaluationExecutions.FirstOrDefault(x => x.EntityId == deviceFaultReview.DeviceId)
                            ?? throw new UserFriendlyException("该记录不属于该设备", null, null, null, LogLevel.Warning))
                            .Update(null, null, CorrespondOrderStatus.Completed, null);
                        // Before this save, the fault evaluation execution whose EntityId equals
                        // the fault review's DeviceId is set to CorrespondOrderStatus.Completed.
                        // If no execution matches, a warning-level UserFriendlyException stops the
                        // submit after this item's list entry and accessories have already been
                        // written in the unit of work.
                        await deviceFaultReviewRepository.UpdateAsync(deviceFaultReview);
                    }
                }

                // Removals for all three kinds run last for this result, once the inserts and
                // updates are done.
                await _listDataItemRepository.DeleteManyAsync(deleteItems);
            }

            // Drafts skip this step. Otherwise the decision depends on SOP items across all
            // results, with a null list counting as empty. With none at all, the review is
            // published with Publish(), becomes Effective, and its linked plan device is set to
            // Finish. With one or more, Publish(true) is called and the state is left as it is.
            // Example: two results with 0 and 3 SOP items take the Publish(true) branch.
            if (!input.SaveAsDraft)//草稿保存不需要发布 
            {
                if (!input.Results.SelectMany(x => x.ListItems ?? new List<SubmitDeviceReviewSopItemDto>()).Any())//发布
                {
                    deviceReview.Publish();
                    deviceReview.SetState(DeviceReviewState.Effective);
                    // GetAsync with a predicate fails when no plan device's DeviceReviewId matches
                    // this review.
                    var planDevice = await _deviceMainteabcePlanDeviceRepository.GetAsync(x => x.DeviceReviewId == input.Id);

                    planDevice.SetState(DeviceMainteabcePlanDeviceState.Finish);
                }
                else//不发布
                {
                    deviceReview.Publish(true);
                }
            }
            // Runs on every submit, draft or not. Both input bounds pass through Begin() and
            // End(), as in UpdateReviewTimesAsync.
            deviceReview.SetReviewTime(input.BeginTime.Begin(), input.EndTime.End());
            // A blank value leaves the previously stored ReviewFileTokens property unchanged
            // instead of clearing it.
            if (!string.IsNullOrWhiteSpace(input.ReviewFileTokens))
            {
                deviceReview.SetProperty("ReviewFileTokens", input.ReviewFileTokens);
            }
            deviceReview = await _deviceReviewRepository.UpdateAsync(deviceReview);

            return MapTo(deviceReview);
        }

        /// <summary>
        ///  更新设备回顾的有效期时间
        /// </summary>
        public async Task<DeviceReviewDto> UpdateReviewTimesAsync(Guid id, DateTime beginTime, DateTime endTime)
        {
            // Works on a review in any state. The bounds are passed through Begin() and End() and
            // stored as given.
            var deviceReview = await _deviceReviewRepository.FindAsync(id);
            if (deviceReview == null)
            {
                throw new UserFriendlyException(L["DeviceReviewNotFound"], null, null, null, LogLevel.Warning);
            }

            deviceReview.SetReviewTime(beginTime.Begin(), endTime.End());
            deviceReview = await _deviceReviewRepository.UpdateAsync(deviceReview);
            return MapTo(deviceReview);
        }

        /// <summary>
        /// Loads every result of the review and attaches its list items. This makes one
        /// GetDeviceReviewResultListItems call per result, and that method in turn queries
        /// attachments and accessories per item.
        /// </summary>
        public async Task<ListResultDto<DeviceReviewResultDto>> GetResultAsync(Guid id)
        {
            var resultDtos = new List<DeviceReviewResultDto>();
            var results = await _deviceReviewResultRepository.GetListAllAsync(id);
            foreach (var reviewResult in results)
            {
                var resultDto = ObjectMapper.Map<DeviceReviewResult, DeviceReviewResultDto>(reviewResult);

                resultDto.ListItems = await GetDeviceReviewResultListItems(reviewResult);
                resultDtos.Add(resultDto);
            }


            return new ListResultDto<DeviceReviewResultDto>(resultDtos);
        }

        /// <summary>
        /// Returns the same per-result listing for a single result id. GetAsync fails for an
        /// unknown id.
        /// </summary>
        public async Task<ListResultDto<DeviceReviewResultListDataItemDto>> GetListItemsAsync(Guid resultId)
        {
            var deviceReviewResult = await _deviceReviewResultRepository.GetAsync(resultId);
            return new ListResultDto<DeviceReviewResultListDataItemDto>(await GetDeviceReviewResultListItems(deviceReviewResult));
        }

        private async Task<List<DeviceReviewResultListDataItemDto>> GetDeviceReviewResultListItems(DeviceReviewResult reviewResult)
        {
            var items = new List<DeviceReviewResultListDataItemDto>();

            var listData = await _listDataRepository.FindAsync(x =>
                x.EntityTypeName == DeviceReviewResult.EntityTypeName &&
                x.EntityId == reviewResult.GetEntityId());
            if (listData != null)
            {
                // Materialized with ToDynamicListAsync from System.Linq.Dynamic.Core. No ordering
                // is applied, so items come back in the order the query returns them.
                var listDataItems = await (await _listDataItemRepository.GetQueryableAsync()).Where(x => x.ListDataId == listData.Id) 
                    .ToDynamicListAsync<ListDataItem>();
                var listDataItemDtos = ObjectMapper.Map<List<ListDataItem>, List<ListDataItemDto>>(listDataItems);

                foreach (var listDataItem in listDataItems)
                {
                    // Each DTO is found again by Id so it can be enriched alongside the entity it
                    // was mapped from.
                    var listDataItemDto = listDataItemDtos.FirstOrDefault(x => x.Id == listDataItem.Id);

                    var attachments = await _listDataManager.GetAttachmentsAsync(listDataItem);
                    listDataItemDto.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);

                    // Accessories are looked up under ListDataItem.FullTypeName and the item's
                    // entity id, the same key SubmitAsync uses when it recreates them.
                    var accessories = await _deviceAccessoryManager.GetListAsync(
                        ListDataItem.FullTypeName,
                        listDataItem.GetEntityId()
                    );

                    var resultItem = new DeviceReviewResultListDataItemDto()
                    {
                        ListDataItem = listDataItemDto,
                        Accessories = ObjectMapper.Map<List<DeviceAccessory>, List<DeviceAccessoryDto>>(accessories)
                    };

                    items.Add(resultItem);
                }
            }
            return items;
        }

        /// <summary>
        /// 提交草稿状态的设备回顾方案
        /// </summary>
        public async Task SubmitStateAsync(Guid id)
        {
            var deviceReview = await _deviceReviewRepository.FindAsync(id);
            if (deviceReview == null)
            {
                throw new UserFriendlyException(L["DeviceReviewNotFound"], null, null, null, LogLevel.Warning);
            }
            // Both IsDraft and State equal to Draft must hold; a review meeting only one of them
            // is refused.
            if (!deviceReview.IsDraft || deviceReview.State != DeviceReviewState.Draft)
            {
                throw new UserFriendlyException("维保方案必须是草稿状态", null, null, null, LogLevel.Warning);
            }

            //is mainteabce able check
            if (!await _deviceReviewManager.IsMainteabceableAsync(id))
            {
                // Reached when IsMainteabceableAsync returns false. The review then follows the
                // same path as a SubmitAsync with no SOP items: Publish(), Effective, and the
                // linked plan device set to Finish. Otherwise Publish(true) is called. Here the
                // review manager makes the decision instead of the submitted items.
                deviceReview.Publish();
                deviceReview.SetState(DeviceReviewState.Effective);

                // GetAsync with a predicate fails when no plan device is linked to this review.
                var planDevice = await _deviceMainteabcePlanDeviceRepository.GetAsync(x => x.DeviceReviewId == deviceReview.Id);

                planDevice.SetState(DeviceMainteabcePlanDeviceState.Finish);
            }
            else
            {
                deviceReview.Publish(true);
            }
            // Saves the review in both branches.
            await _deviceReviewRepository.UpdateAsync(deviceReview);

        }
    }
}
