/*
 * Manages planned maintenance work orders: creating them from a maintenance plan, editing times
 * and states, listing them with preset filters, and dispatching or grabbing them. CreateAsync
 * copies each plan detail's SOP list data and list items onto the new order. GenerateWorkList
 * later reads those copies back to build the executor's work list. Both SendWorkOrdersAsync and
 * GrabAsync set an executor, move the order to WaitStart, call GenerateWorkList and store the
 * returned work list id on the order. ReDoAsync parses that stored id, so it only works on orders
 * that were dispatched or grabbed first.
 */
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.WorkList.Works;
using Jalrinix.AbpExtensions.Users.Extensions;
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.Basals.Workflows;
using Jalrinix.DeviceManagement.Audits;
using Jalrinix.DeviceManagement.CodeGenerator;
using Jalrinix.DeviceManagement.DeviceAccessories;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabceWorkOrders;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Jalrinix.Utility.Date;
using Jalrinix.WorkList.ListDefine;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.SettingManagement;
using Volo.Abp.Users;

namespace Jalrinix.DeviceManagement.DeviceMainteabces {
    /// <summary>
    /// 设备维保工单应用服务
    /// </summary>
    [Authorize("DeviceMainteabces.DeviceMainteabceWorkOrder")]
    public class DeviceMainteabceWorkOrderAppService : DeviceManagementAppService, IDeviceMainteabceWorkOrderAppService {
        private readonly IWorkListManagementAppService _workListManagementAppService;
        private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrderRepository;
        private readonly IDeviceMainteabceWorkOrderResultRepository _deviceMainteabceWorkOrderResults;
        private readonly IDeviceMainteabceRepository _deviceMainteabceRepository;
        private readonly WorkList.ListDefine.IListDataItemRepository _listDataItemRepository;
        private readonly WorkList.ListDefine.IListDataRepository _listDataRepository;
        private readonly AttachmentManagement.Attachments.IAttachmentAppService _attachmentAppService;
        private readonly IDeviceMainteabceWorkOrderManager _deviceMainteabceWorkOrderManager;
        private readonly IDeviceManagementCodeGenerator _deviceManagementCodeGenerator;
        private readonly IHdUserAppService _userAppService;
        private readonly IDeviceMainteabceWorkOrderResultManager _deviceMainteabceWorkOrderResultManager;
        /// <summary>
        /// Has a public setter rather than a constructor parameter. GenerateWorkList uses it to
        /// parse each item's DeviceInfo JSON and to build DataId, so it must be set before any
        /// dispatch or grab.
        /// </summary>
        public EntityTypeHelper EntityTypeHelper { get; set; }
        private readonly IDeviceAccessoryManager _deviceAccessoryManager;
        private readonly IBackgroundJobManager _backgroundJobManager;
        private readonly IProcessInstanceAppService _processInstanceAppService;
        private readonly IWorkflowDefinitionManager _workflowDefinitionManager;
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitLookupAppService;
        private readonly IDataFilter<ISoftDelete> _dataFilter;
        private readonly ISettingManager _settingManager;
        public DeviceMainteabceWorkOrderAppService(
            IWorkListManagementAppService workListManagementAppService,
            IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrderRepository,
            IDeviceMainteabceRepository deviceMainteabceRepository,
            WorkList.ListDefine.IListDataItemRepository listDataItemRepository,
            WorkList.ListDefine.IListDataRepository listDataRepository,
            AttachmentManagement.Attachments.IAttachmentAppService attachmentAppService,
            IDeviceMainteabceWorkOrderManager deviceMainteabceWorkOrderManager
            , IDeviceMainteabceWorkOrderResultRepository deviceMainteabceWorkOrderResults,
            IDeviceManagementCodeGenerator deviceManagementCodeGenerator,
            IHdUserAppService hdUserAppService,
            IDeviceMainteabceWorkOrderResultManager deviceMainteabceWorkOrderResultManager,
            IProcessInstanceAppService processInstanceAppService,
            IDataFilter<ISoftDelete> dataFilter,
            IDeviceAccessoryManager deviceAccessoryManager,
            ISettingManager settingManager,
            IWorkflowDefinitionManager workflowDefinitionManager,
            IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService,
            IBackgroundJobManager backgroundJobManager) {
            _workListManagementAppService = workListManagementAppService;
            _deviceMainteabceWorkOrderRepository = deviceMainteabceWorkOrderRepository;
            _deviceMainteabceRepository = deviceMainteabceRepository;
            _listDataItemRepository = listDataItemRepository;
            _listDataRepository = listDataRepository;
            _attachmentAppService = attachmentAppService;
            _deviceMainteabceWorkOrderManager = deviceMainteabceWorkOrderManager;
            _deviceMainteabceWorkOrderResults = deviceMainteabceWorkOrderResults;
            _deviceManagementCodeGenerator = deviceManagementCodeGenerator;
            _userAppService = hdUserAppService;
            _deviceMainteabceWorkOrderResultManager = deviceMainteabceWorkOrderResultManager;
            _dataFilter = dataFilter;
            _deviceAccessoryManager = deviceAccessoryManager;
            _settingManager = settingManager;
            _processInstanceAppService = processInstanceAppService;
            _workflowDefinitionManager = workflowDefinitionManager;
            _hdOrganizationUnitLookupAppService = hdOrganizationUnitLookupAppService;
            _backgroundJobManager = backgroundJobManager;
        }

        /// <summary>
        /// Shared by every method that returns a single order, so they all give the same DTO shape.
        /// </summary>
        private DeviceMainteabceWorkOrderDto MapTo(DeviceMainteabceWorkOrder model) {
            return ObjectMapper.Map<DeviceMainteabceWorkOrder, DeviceMainteabceWorkOrderDto>(model);
        }

        [Authorize("DeviceMainteabces.DeviceMainteabceWorkOrder.Create")]
        public async Task<DeviceMainteabceWorkOrderDto> CreateAsync(CreateDeviceMainteabceWorkOrderDto input) {
            // The plan must exist because the header copies its organization unit, system type and
            // device model. The name joins the input device name, the suffix "的计划性维保-" and the
            // clock time in yyyy.MM.dd HH:mm:ss. For example, "Pump A" becomes "Pump A的计划性维保-"
            // followed by that timestamp.
            var mainteabce = await _deviceMainteabceRepository.FindAsync(input.DeviceMainteabceId) ??
                throw new UserFriendlyException(L["MainteabceNotFound"]);

            //准备工单头表数据
            var workOrder = new DeviceMainteabceWorkOrder(GuidGenerator.Create()
                , input.DeviceMainteabceId, await _deviceManagementCodeGenerator.CreatePlanWorkOrderCodeAsync()
                , input.DeviceName + "的计划性维保-" + Clock.Now.ToString("yyyy.MM.dd HH:mm:ss"), input.StartTime, input.EndTime
                , mainteabce.OrganizationUnitId, mainteabce.SystemTypeId, mainteabce.SystemTypeName, mainteabce.DeviceInstanceModelId, mainteabce.DeviceInstanceModelName
                , null, null, CurrentTenant.Id
                );

            //准备工单附件
            var workOrderAttachments = new List<WorkList.ListDefine.ListData>();
            // Copies from every plan detail are collected here so that they can be saved with two
            // batch inserts after the loop.
            var workOrderListItems = new List<WorkList.ListDefine.ListDataItem>();
            // For each plan detail, the list data found by the business name "SOP", the detail's
            // full type name and the detail id are copied. A plan with no details, or details with
            // no such data, gives two empty batches.
            foreach (var detail in mainteabce.Details) {
                var workOrderItem = await _listDataRepository.GetListByBusinessAsync("SOP",
                    DeviceMainteabceDetail.FullTypeName,
                    detail.Id.ToString());
                foreach (var workOrderAttachment in workOrderItem) {
                    // The new id is created before the copy because the copied items below must
                    // point at this new list data, not at the source.
                    var id = GuidGenerator.Create();
                    // The copy keeps the name, description, release flag and business name.
                    // Ownership moves to the work order type and id, which is how GetListDataAsync
                    // finds it later.
                    workOrderAttachments.Add(new WorkList.ListDefine.ListData(
                        id,
                        workOrderAttachment.Name,
                        workOrderAttachment.Description,
                        workOrderAttachment.IsRelease,
                        workOrderAttachment.BusinessName,
                        DeviceMainteabceWorkOrder.FullTypeName,
                        workOrder.Id.ToString(),
                        null,
                        null,
                        CurrentTenant.Id));
                    // The source items are read by the source list data id, then re-parented to
                    // the new id.
                    var orderAttachmentContents = await _listDataItemRepository.GetListAsync(workOrderAttachment.Id);
                    foreach (var orderAttachmentContent in orderAttachmentContents) {
                        // Each item gets a fresh id and the work order as its owner. Its name,
                        // group and description come from the source item.
                        workOrderListItems.Add(new WorkList.ListDefine.ListDataItem(
                            GuidGenerator.Create(),
                            id,
                            orderAttachmentContent.Name,
                            orderAttachmentContent.Group,
                            orderAttachmentContent.Description,
                            DeviceMainteabceWorkOrder.FullTypeName,
                            workOrder.Id.ToString(), 0, CurrentTenant.Id)
                        );
                    }
                }
            }

            //准备附件
            await _listDataRepository.InsertManyAsync(workOrderAttachments);
            // Both list batches are inserted before the order row itself.
            await _listDataItemRepository.InsertManyAsync(workOrderListItems);

            // InsertAsync returns the stored entity, and that entity is what gets mapped.
            workOrder = await _deviceMainteabceWorkOrderRepository.InsertAsync(workOrder);

            return MapTo(workOrder);
        }

        /// <summary>
        /// Removes only the order through the repository. This method does not touch the list data
        /// and items copied in CreateAsync.
        /// </summary>
        [Authorize("DeviceMainteabces.DeviceMainteabceWorkOrder.Delete")]
        public async Task DeleteAsync(Guid id) {
            await _deviceMainteabceWorkOrderRepository.DeleteAsync(id);
        }

        [Authorize("DeviceMainteabces.DeviceMainteabceWorkOrder.Edit")]
        public async Task<DeviceMainteabceWorkOrderDto> UpdateAsync(Guid id, UpdateDeviceMainteabceWorkOrderDto input) {
            // GetAsync throws if no order has this id, unlike the FindAsync-and-throw pattern used
            // elsewhere.
            var workOrder = await _deviceMainteabceWorkOrderRepository.GetAsync(id);
            // The audit state goes back to WaitEdit and the action state to Normal only when the
            // begin time, end time or remark actually changed. For example, resubmitting the same
            // times and remark leaves both states as they were.
            if (workOrder.BeginTime != input.BeginTime || workOrder.EndTime != input.EndTime || workOrder.Remark != input.Remark) {
                workOrder.SetAuditState(AuditState.WaitEdit);
                workOrder.SetActionState(WorkOrderActionState.Normal);
            }
            // The new values are written whether or not anything changed.
            workOrder.SetTaskDuration(input.BeginTime, input.EndTime);
            workOrder.SetRemark(input.Remark);
            workOrder = await _deviceMainteabceWorkOrderRepository.UpdateAsync(workOrder);
            return MapTo(workOrder);
        }

        /// <summary>
        /// Protected only by the class-level policy. This method has no permission of its own.
        /// </summary>
        public async Task<DeviceMainteabceWorkOrderDto> UpdateStateAsync(Guid id,
            UpdateDeviceMainteabceStateDto input) {
            var workOrder =
                await _deviceMainteabceWorkOrderRepository.GetAsync(id);
            // The remark is saved only on the Finished path. For every other state, the audit
            // state is set to Auditing and input.Remark is ignored.
            if (input.WorkOrderState == WorkOrderState.Finished) {
                //如果状态直接修改为完成状态，那么就不需要执行后续的审批流程,维保管理员修改为完成状态，那么就不需要执行后续的审批流程,也是修改完成状态
                workOrder.SetAuditState(AuditState.WaitEdit);
                workOrder.SetActionState(WorkOrderActionState.AdminModifyAndFinish);
                workOrder.SetRemark(input.Remark);
            }
            else {
                workOrder.SetAuditState(AuditState.Auditing);
            }
            // Runs in both branches, after the audit state has been set.
            workOrder.SetState(input.WorkOrderState);

            workOrder = await _deviceMainteabceWorkOrderRepository.UpdateAsync(workOrder);
            return MapTo(workOrder);
        }

        /// <summary>
        /// Explicitly loads the teamworkers, devices and plan so the mapper sees them.
        /// GetWithDetailsAsync reuses this method for the order part of its result.
        /// </summary>
        public async Task<DeviceMainteabceWorkOrderDto> GetAsync(Guid id) {
            var workOrder = await _deviceMainteabceWorkOrderRepository.GetAsync(id);
            await _deviceMainteabceWorkOrderRepository.EnsureCollectionLoadedAsync(workOrder, x => x.DeviceMainteabceWorkOrderTeamworkers);
            await _deviceMainteabceWorkOrderRepository.EnsureCollectionLoadedAsync(workOrder, x => x.Devices);
            await _deviceMainteabceWorkOrderRepository.EnsurePropertyLoadedAsync(workOrder, x => x.Mainteabce);
            return MapTo(workOrder);
        }

        /// <summary>
        /// Turns a QuickState preset into a list of states, a deferral flag and an optional list of
        /// allowed order ids. When QuickState has a value, States is ignored. isDeferred and
        /// workOrderIds stay null unless a case sets them, and null is passed on to the repository
        /// as it is.
        /// </summary>
        private async Task<(bool? isDeferred, List<WorkOrderState> states, List<Guid> workOrderIds)> CheckGetListInput(
            GetDeviceMainteabceWorkOrderInput input) {
            bool? isDeferred = null;
            var states = new List<WorkOrderState>();
            List<Guid> workOrderIds = null;
            // A QuickState outside 0–8 matches no case. It leaves states empty and both other
            // values null.
            if (input.QuickState.HasValue) {
                switch (input.QuickState.Value) {
                    // Presets 0 and 8 share the Execute, WaitSend and WaitReceive states. Preset 8
                    // also requires isDeferred = true.
                    case 0:
                        states.Add(WorkOrderState.Execute);
                        states.Add(WorkOrderState.WaitSend);
                        states.Add(WorkOrderState.WaitReceive);
                        break;
                    case 1:
                        states.Add(WorkOrderState.WaitStart);
                        break;
                    // Narrows the list to orders whose approval instances under this business type
                    // wait on the current user. This is the only preset that returns an id list.
                    case 2:
                        states.Add(WorkOrderState.Submitted);
                        //待审批需要过滤出当前人真正需要审批的内容
                        workOrderIds = await _processInstanceAppService.GetAuditingBusinessIdListAsync(new GetAuditingProcessInstanceListDto() {
                            BusinessType = "PlanMaintenanceManagement.PlanMaintenanceWorkOrder.Result",
                            UserId = CurrentUser.GetId()
                        });
                        break;
                    // Presets 3, 4 and 6 all select Submitted and Completed. They differ only in
                    // isDeferred: 3 uses false, 4 uses true, and 6 leaves it null.
                    case 3:
                        states.Add(WorkOrderState.Submitted);
                        states.Add(WorkOrderState.Completed);
                        isDeferred = false;

                        break;
                    case 4:
                        states.Add(WorkOrderState.Submitted);
                        states.Add(WorkOrderState.Completed);
                        isDeferred = true;

                        break;
                    // Like preset 8 but also includes WaitStart. That gives every not-yet-finished
                    // state, limited to deferred orders.
                    case 5:
                        isDeferred = true;
                        states.Add(WorkOrderState.Execute);
                        states.Add(WorkOrderState.WaitSend);
                        states.Add(WorkOrderState.WaitReceive);
                        states.Add(WorkOrderState.WaitStart);
                        break;
                    case 6:
                        states.Add(WorkOrderState.Submitted);
                        states.Add(WorkOrderState.Completed);

                        break;
                    case 7:
                        states.Add(WorkOrderState.Completed);
                        break;
                    case 8:
                        isDeferred = true;
                        states.Add(WorkOrderState.Execute);
                        states.Add(WorkOrderState.WaitSend);
                        states.Add(WorkOrderState.WaitReceive);
                        break;
                }
            }
            else if (!input.States.IsNullOrWhiteSpace()) {
                //自定义
                states = input.States.Split(',').Select(x => (WorkOrderState)int.Parse(x)).ToList();
            }
            // Without a QuickState, states come from the comma-separated States string. For
            // example, "2,5" becomes two enum values, and a non-numeric entry makes int.Parse
            // throw. With neither input set, states is empty.
            return (isDeferred, states, workOrderIds);
        }

        /// <summary>
        /// On-site record orders are rejected here and must use the separate daily maintenance
        /// service.
        /// </summary>
        public async Task<PagedResultDto<DeviceMainteabceWorkOrderDto>> GetListAsync(
            GetDeviceMainteabceWorkOrderInput input) {
            if (input.WorkOrderType == DeviceMainteabceType.OnSiteRecord) {
                throw new UserFriendlyException("请使用新日常维保服务代替！");
            }

            var checkInput = await CheckGetListInput(input);
            var isDeferred = checkInput.isDeferred;
            var states = checkInput.states;
            var workOrderIds = checkInput.workOrderIds;

            // Appends to the caller's own OrganizationUnitIds list. That list must not be null.
            if (input.OrganizationUnitId != null) {
                input.OrganizationUnitIds.Add(input.OrganizationUnitId.Value);
            }
            var organizationUnitIds = input.OrganizationUnitIds.Distinct().ToList();
            // Each distinct root id is expanded with the lookup service's results. For example,
            // [A] with children B and C becomes [A, B, C]. The Distinct below removes overlaps
            // when roots share descendants.
            if (input.IncludeChildOrgs == true) {
                foreach (var organizationUnitId in input.OrganizationUnitIds.Distinct()) {
                    var organizationList = await _hdOrganizationUnitLookupAppService.GetListAllAsync(organizationUnitId);
                    organizationUnitIds.AddRange(organizationList.Items.Select(x => x.Id).ToList());
                }
            }
            
            organizationUnitIds = organizationUnitIds.Distinct().ToList();
            // Both bounds are optional and are normalized by the Begin/End date extensions before
            // filtering.
            var begin = input.Begin == null ? null : (DateTime?)input.Begin.Value.Begin();
            var end = input.End == null ? null : (DateTime?)input.End.Value.End();

            // The organization filter is applied only when OnlyMyself is true. Otherwise an empty
            // list is passed and the ids computed above have no effect. The count and list calls
            // must keep identical filter arguments so the total matches the pages.
            var count = await _deviceMainteabceWorkOrderRepository.GetCountAsync(
                input.Filter, states.ToArray(), input.WorkOrderType,
                input.OnlyMyself == true ? organizationUnitIds : new List<Guid>(),
                null,
                input.SystemTypeId,
                input.DeviceInstanceModelId,
                input.DeviceId,
                begin, end,
                isDeferred, workOrderIds);

            // This is the paged query, with includeDetails set so that related data is mapped.
            var workOrders = await _deviceMainteabceWorkOrderRepository.GetListAsync(input.Filter, states.ToArray(),
                input.WorkOrderType,
                input.OnlyMyself == true ? organizationUnitIds : new List<Guid>(), null,
                input.SystemTypeId,
                input.DeviceInstanceModelId,
                input.DeviceId,
                begin, end,
                isDeferred, workOrderIds,
                input.Sorting, input.SkipCount, input.MaxResultCount, includeDetails: true);

            return new PagedResultDto<DeviceMainteabceWorkOrderDto>(
                count,
                ObjectMapper.Map<List<DeviceMainteabceWorkOrder>, List<DeviceMainteabceWorkOrderDto>>(workOrders)
            );
        }

        /// <summary>
        /// Joins the order, its copied list data, its execution results and the spare parts per
        /// item into one response.
        /// </summary>
        public async Task<WorkOrderWithDetailsDto> GetWithDetailsAsync(Guid id) {
            var workOrder = await GetAsync(id);
            // Reads the list data and items that CreateAsync copied for this order.
            var listData = await _deviceMainteabceWorkOrderManager.GetListDataAsync(id);
            var listDataWithDetailsDto = ObjectMapper.Map<ListDataWithDetails, ListDataWithDetailsDto>(listData);

            var workOrderResults = await _deviceMainteabceWorkOrderResults.GetListAsync(id);
            var workOrderResultDtos =
                ObjectMapper
                    .Map<List<DeviceMainteabceWorkOrderResult>, List<DeviceMainteabceWorkOrderResultDto>>(
                        workOrderResults);
            // Each result is linked to its list item through ListDataItemId, or to null if no item
            // matches. It also gets its own attachments, which costs one attachment query per
            // result.
            foreach (var item in workOrderResultDtos) {
                item.ListDataItem = listDataWithDetailsDto.Items.FirstOrDefault(x => x.Id == item.ListDataItemId);
                var attachments = await _deviceMainteabceWorkOrderResultManager.GetAttachmentsAsync(item.Id);
                item.Attachments =
                    ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
            }

            //工单备件
            List<DeviceAccessoryDto> accessoryDtos = new();
            // Spare parts are fetched per list item under the ListDataItem type name and the
            // item's entity id, then flattened into one list. This costs one query per item.
            List<DeviceAccessory>? acc;
            foreach (var listDataItem in listData.Items) {
                acc = await _deviceAccessoryManager.GetListAsync(WorkList.ListDefine.ListDataItem.FullTypeName, listDataItem.GetEntityId());
                accessoryDtos.AddRange(ObjectMapper.Map<List<DeviceAccessory>, List<DeviceAccessoryDto>>(acc));
            }

            // The items are returned ordered by Sort, while results and accessories keep their
            // query order.
            return new WorkOrderWithDetailsDto() {
                WorkOrder = workOrder,
                ListDatas = listDataWithDetailsDto.List,
                ListDataItems = listDataWithDetailsDto.Items
                    .OrderBy(x => x.Sort).ToList(),
                Results = workOrderResultDtos,
                Accessories = accessoryDtos
            };
        }

        /// <summary>
        /// Returns every order in the package without paging.
        /// </summary>
        public async Task<ListResultDto<DeviceMainteabceWorkOrderDto>> GetWorkOrdersByPackageAsync(Guid packageId) {
            var workOrders = await _deviceMainteabceWorkOrderRepository.GetListByPackageAsync(packageId);
            return new ListResultDto<DeviceMainteabceWorkOrderDto>(
                ObjectMapper
                    .Map<List<DeviceMainteabceWorkOrder>, List<DeviceMainteabceWorkOrderDto>>(workOrders));
        }

        [Authorize("DeviceMainteabces.DeviceMainteabceWorkOrder.SendWorkOrder")]
        public async Task<DeviceMainteabceWorkOrderDto> SendWorkOrdersAsync(Guid id, SendWorkOrderDto sendWorkOrderDto) {
            // Reports a user-friendly not-found error rather than the repository exception.
            var workOrder = await _deviceMainteabceWorkOrderRepository.FindAsync(id)
                ?? throw new UserFriendlyException(L["DeviceMainteabceWorkOrderNotFound"]);
            await _deviceMainteabceWorkOrderRepository.EnsureCollectionLoadedAsync(workOrder, x => x.Devices);
            // Throws if the order's plan no longer exists.
            var mainteabce = await _deviceMainteabceRepository.GetAsync(workOrder.DeviceMainteabceId);
            // Blocks a second dispatch: the order must have no executor and must not be executing.
            if (workOrder.Executor != null || workOrder.State == WorkOrderState.Execute) {
                throw new UserFriendlyException(L["DeviceMainteabceWorkOrderIsNotAllowedRepeatOrder"]);
            }
            var teamworkers = new List<DeviceMainteabceWorkOrderTeamworker>();
            // Teamworkers are built from the request and bound to this order id, then handed to
            // SetWorkOrderTeamworker.
            foreach (var deviceMainteabceWorkOrderTeamworker in sendWorkOrderDto.DeviceMainteabceWorkOrderTeamworkers) {
                teamworkers.Add(new DeviceMainteabceWorkOrderTeamworker(id,
                    deviceMainteabceWorkOrderTeamworker.Executor, deviceMainteabceWorkOrderTeamworker.ExecutorName));
            }
            // Passes false here, where GrabAsync passes true for the same call.
            workOrder.SetExecutor(sendWorkOrderDto.Executor, sendWorkOrderDto.ExecutorName, false);
            workOrder.SetState(WorkOrderState.WaitStart);
            workOrder.SetWorkOrderTeamworker(teamworkers);
            //一旦保养管理员派工后才生成执行工单
            var workListId = await GenerateWorkList(workOrder);
            // The id is stored on the order because ReDoAsync parses it to reset the linked work
            // list.
            workOrder.SetWorkListId(workListId);
            // autoSave writes the order immediately, after the work list has already been created.
            workOrder = await _deviceMainteabceWorkOrderRepository.UpdateAsync(workOrder, autoSave: true);
            return MapTo(workOrder);
        }
        /// <summary>
        /// 抢单
        /// </summary>
        public async Task GrabAsync(Guid workOrderId) {
            // The current user's organization units decide whether they may grab an order that
            // belongs to a team.
            var organizationUnits = await _userAppService.GetOrganizationUnitsAsync(CurrentUser.GetId(), false);
            var organizationUnitIds = organizationUnits.Select(x => x.Id).ToList();
            var workOrder = await _deviceMainteabceWorkOrderRepository.FindAsync(workOrderId)
                            ?? throw new UserFriendlyException(L["DeviceMainteabceWorkOrderNotFound"]);
            //班组工单必须判断
            if (workOrder.OrganizationUnitId != null) {
                // This check applies only when the order has an organization unit. An order
                // without one can be grabbed by any caller.
                if (!organizationUnitIds.Contains(workOrder.OrganizationUnitId.Value)) {
                    throw new UserFriendlyException(L["GrabWorkOrderError"]);
                }
            }
            // Only orders waiting to be received can be grabbed. Any other state, including one
            // already grabbed, is refused.
            if (workOrder.State != WorkOrderState.WaitReceive)
                throw new UserFriendlyException(L["WorkOrderHasStarted"]);
            await _deviceMainteabceWorkOrderRepository.EnsureCollectionLoadedAsync(workOrder, x => x.Devices);
            // The grabbing user becomes the executor, with true passed where dispatch passes
            // false.
            workOrder.SetExecutor(CurrentUser.GetId(), CurrentUser.GetFullName(), true);
            workOrder.SetState(WorkOrderState.WaitStart);
            // Builds the same work list as dispatch, so both entry paths leave the order in the
            // same shape.
            var workListId = await GenerateWorkList(workOrder);
            workOrder.SetWorkListId(workListId);
            await _deviceMainteabceWorkOrderRepository.UpdateAsync(workOrder, autoSave: true);
        }

        /// <summary>
        /// Records the real start time from the server's local DateTime.Now. The order state is not
        /// changed here.
        /// </summary>
        public async Task ExecuteAsync(Guid workOrderId) {
            var workOrder = await _deviceMainteabceWorkOrderRepository.GetAsync(workOrderId);
            workOrder.SetRealBeginTime(DateTime.Now);
            await _deviceMainteabceWorkOrderRepository.UpdateAsync(workOrder, autoSave: true);
        }

        /// <summary>
        /// Sends a submitted order back to WaitStart and resets its pending results and the linked
        /// work list.
        /// </summary>
        public async Task ReDoAsync(Guid workOrderId) {
            var workOrder = await _deviceMainteabceWorkOrderRepository.FindAsync(workOrderId) ??
                            throw new UserFriendlyException(L["DeviceMainteabceWorkOrderNotFound"]);
            // Only the results that GetPendingAsync returns are reset. Any others keep their audit
            // state.
            var results = await _deviceMainteabceWorkOrderResults.GetPendingAsync(workOrderId);
            // Clearing the audit state to null removes the order from any audit-based filter.
            workOrder.SetAuditState(null);
            workOrder.SetState(WorkOrderState.WaitStart);
            results.ForEach(x => {
                //结果都设为待执行
                x.SetAuditState(Audits.AuditState.WaitExecute, null, null);
            });
            // Guid.Parse throws if the stored work list id is missing or not a GUID. It runs
            // before either local save, so a failure leaves the order and its results unchanged.
            await _workListManagementAppService.ReDoAsync(Guid.Parse(workOrder.GetWorkListId()));
            await _deviceMainteabceWorkOrderRepository.UpdateAsync(workOrder, autoSave: true);
            await _deviceMainteabceWorkOrderResults.UpdateManyAsync(results, autoSave: true);
        }

        /// <summary>
        /// Only queues the check, with the tenant id so that the job runs in the right tenant, and
        /// then returns without waiting for it.
        /// </summary>
        public async Task ManualTriggerFlowAsync(Guid workOrderId) {
            //后台触发工单结果流程，以便提高效率
            await _backgroundJobManager.EnqueueAsync(new CheckWorkOrderDoneBackgroundJobArgs() {
                TenantId = CurrentTenant.Id,
                WorkOrderId = workOrderId
            }, BackgroundJobPriority.Normal);
        }

        /// <summary>
        /// Builds the executor's work list from the order's devices, articles and copied list
        /// items, and returns the id of the created list.
        /// </summary>
        private async Task<Guid> GenerateWorkList(DeviceMainteabceWorkOrder deviceMainteabceWorkOrder) {
            await _deviceMainteabceWorkOrderRepository.EnsureCollectionLoadedAsync(deviceMainteabceWorkOrder, x => x.Devices);
            await _deviceMainteabceWorkOrderRepository.EnsureCollectionLoadedAsync(deviceMainteabceWorkOrder, x => x.Articles);
            // The header copies the order's time window, executor and name, and links back through
            // the order's entity id and type.
            var workList = new CreateWorkListDto() {
                BeginTime = deviceMainteabceWorkOrder.BeginTime,
                EndTime = deviceMainteabceWorkOrder.EndTime,
                EntityId = deviceMainteabceWorkOrder.GetEntityId(),
                EntityTypeName = DeviceMainteabceWorkOrder.FullTypeName,
                Executor = deviceMainteabceWorkOrder.Executor,
                ExecutorName = deviceMainteabceWorkOrder.ExecutorName,
                Name = deviceMainteabceWorkOrder.WorkOrderName,
                Items = new List<CreateWorkListItemDto>(),
                ExtraProperties = new Dictionary<string, string>()
            };
            // Articles are written only when the order has any. Device is always written, and
            // becomes "[]" when the order has no devices. Each device is serialized as
            // {"Id","DeviceCode","DeviceName"}.
            if (deviceMainteabceWorkOrder.Articles.Count != 0) {
                workList.ExtraProperties["Articles"] = JsonConvert.SerializeObject(
                    deviceMainteabceWorkOrder.Articles.Select(x => new { ArticleId = x.ArticleId, ArticleTitle = x.ArticleTitle })
                );
            }

            workList.ExtraProperties["Device"] = JsonConvert.SerializeObject(
                deviceMainteabceWorkOrder.Devices.Select(x => new { Id = x.DeviceId, x.DeviceCode, x.DeviceName })
            );
            //准备工作列表内容信息
            var workOrderListData = await _deviceMainteabceWorkOrderManager.GetListDataAsync(deviceMainteabceWorkOrder.Id);
            // These are the items CreateAsync copied from the plan's SOP data. Each one becomes
            // one work list item.
            var items = workOrderListData.Items;

            foreach (var listDataItem in items) {
                var deviceInfo = new Dictionary<string, object>();
                // When an item has no DeviceInfo property, deviceInfo stays empty, so the device
                // code and name values below end up null.
                var jsonString = listDataItem.GetProperty("DeviceInfo")?.ToString();
                if (jsonString != null) {
                    deviceInfo = EntityTypeHelper.GetEntityId<Dictionary<string, object>>(jsonString);
                }
                //备品备件
                var spareParts = JsonConvert.SerializeObject(
                    (await _deviceAccessoryManager.GetListAsync(ListDataItem.FullTypeName, listDataItem.GetEntityId()))
                        .Select(x => new { x.Name, x.Code, Count = x.Count, x.Specification, x.Unit }).ToList());
                // SpareParts and ListDataItemId are added first. The loop below uses Add, which
                // throws if an item's extra properties already contain either key.
                ExtraPropertyDictionary dictionary = new ExtraPropertyDictionary() {
                    { "SpareParts", spareParts },
                    { "ListDataItemId", listDataItem.Id.ToString() }
                };
                //扩展信息需要传过去
                foreach (var prop in listDataItem.ExtraProperties) {
                    dictionary.Add(prop.Key, prop.Value);
                }

                // DataId serializes a copy of deviceInfo with ListDataItemId added. The collection
                // initializer throws if DeviceInfo already carries that key.
                var workListItem = new CreateWorkListItemDto() {
                    Name = listDataItem.Name,
                    Description = listDataItem.Description,
                    Sort = listDataItem.Sort,
                    Content = listDataItem.Name,
                    Group = listDataItem.Group,
                    RequireRemark = false,
                    RequirePicture = false,
                    Attachments = new List<CreateAttachmentDto>(),
                    ExtendProperties = new SubmitValueBatchWithPropertyDefineDto() {
                        Items = new List<SubmitValueWithPropertyDefineDto>() {
                            new SubmitValueWithPropertyDefineDto() {
                                // Device code and name are sent as two string extend properties,
                                // both with Sort 1.
                                DisplayName = "设备编码",
                                FieldName = "DeviceCode",
                                Value = deviceInfo.GetOrDefault("DeviceCode")?.ToString(),
                                Sort = 1,
                                DataType = ExtendPropertyDataTypes.String,
                                EntityTypeName = WorkListItem.ExtendPropertyEntityTypeName,
                                EntityId = new Dictionary<string, string>(),
                                ValueEntityId = new Dictionary<string, string>(),
                            },
                            new SubmitValueWithPropertyDefineDto() {
                                DisplayName = "设备名称",
                                FieldName = "DeviceName",
                                Value = deviceInfo.GetOrDefault("DeviceName")?.ToString(),
                                Sort = 1,
                                DataType = ExtendPropertyDataTypes.String,
                                EntityTypeName = WorkListItem.ExtendPropertyEntityTypeName,
                                EntityId = new Dictionary<string, string>(),
                                ValueEntityId = new Dictionary<string, string>(),
                            },
                        },
                    },
                    ExtraProperties = dictionary,
                    EntityId = listDataItem.Id.ToString(),
                    EntityTypeName = listDataItem.EntityTypeName,
                    DataType = "DeviceMainteabce",
                    DataId = EntityTypeHelper.EntityIdToString(new Dictionary<string, object>(deviceInfo) { { "ListDataItemId", listDataItem.Id } })
                };
                // Item attachments are copied as metadata only. The new entries reuse the same
                // file tokens rather than new files.
                var att = await _attachmentAppService.GetListByEntityAsync(ListDataItem.FullTypeName, listDataItem.Id.ToString());
                foreach (var dto in att.Items) {
                    workListItem.Attachments.Add(
                        new CreateAttachmentDto() {
                            FileSize = dto.FileSize,
                            FileName = dto.FileName,
                            FileToken = dto.FileToken,
                            FileType = dto.FileType
                        });
                }

                workList.Items.Add(workListItem);
            }
            // The created list's id is what callers store with SetWorkListId.
            return (await _workListManagementAppService.CreateAsync(workList)).Id;
        }
    }
}
