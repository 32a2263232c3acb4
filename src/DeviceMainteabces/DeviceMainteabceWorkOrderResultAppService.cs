/*
 * Returns the recorded results of one maintenance work order, each paired with the list data item
 * it refers to. Results come from the result repository and the items come from the work order
 * manager. Both lists are mapped to DTOs and then joined in memory by item id.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.WorkList.ListDefine;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceMainteabces;

/// <summary>
/// Callers need the DeviceMainteabces.DeviceMainteabceWorkOrder policy, not just authentication.
/// </summary>
[Authorize("DeviceMainteabces.DeviceMainteabceWorkOrder")]
public class DeviceMainteabceWorkOrderResultAppService(
    IDeviceMainteabceWorkOrderResultRepository deviceMainteabceWorkOrderResultRepository,
    IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrderRepository,
    IListDataItemRepository listDataItemRepository,
    IAttachmentAppService attachmentAppService,
    IExtendPropertyValueAppService extendPropertyValueAppService,
    IDeviceMainteabceWorkOrderManager deviceMainteabceWorkOrderManager
) : DeviceManagementAppService, IDeviceMainteabceWorkOrderResultAppService
{
    private readonly IDeviceMainteabceWorkOrderResultRepository _deviceMainteabceWorkOrderResultRepository = deviceMainteabceWorkOrderResultRepository;

    private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrderRepository = deviceMainteabceWorkOrderRepository;

    private readonly IListDataItemRepository _listDataItemRepository = listDataItemRepository;

    private readonly IAttachmentAppService _attachmentAppService = attachmentAppService;

    private readonly IExtendPropertyValueAppService _extendPropertyValueAppService = extendPropertyValueAppService;

    private readonly IDeviceMainteabceWorkOrderManager _deviceMainteabceWorkOrderManager = deviceMainteabceWorkOrderManager;

    /// <summary>
    /// 通过工单id获取
    /// </summary>
    /// <param name="workOrderId"></param>
    /// <returns></returns>
    public async Task<ListResultDto<DeviceMainteabceWorkOrderResultDto>> GetListByWorkOrderAsync(Guid workOrderId)
    {
        var workOrderResults = await _deviceMainteabceWorkOrderResultRepository.GetListAsync(workOrderId);

        var workOrderResultDtos = ObjectMapper.Map<List<DeviceMainteabceWorkOrderResult>, List<DeviceMainteabceWorkOrderResultDto>>(workOrderResults);

        // Items are fetched for this work order through the manager, so the join only sees items
        // the manager links to this order.
        var listDataItems = await _deviceMainteabceWorkOrderManager.GetListDataItemsAsync(workOrderId);
        var listDataItemDtos = ObjectMapper.Map<List<Jalrinix.WorkList.ListDefine.ListDataItem>, List<ListDataItemDto>>(listDataItems);

        // Each result is matched on ListDataItemId by a linear search, so the cost grows with the
        // number of results times the number of items. When no item has that id, FirstOrDefault
        // leaves ListDataItem null, even with the null-forgiving operator.
        foreach (var item in workOrderResultDtos)
        {
            item.ListDataItem = listDataItemDtos.FirstOrDefault(t => t.Id == item.ListDataItemId)!;
        }

        return new ListResultDto<DeviceMainteabceWorkOrderResultDto>(workOrderResultDtos);
    }
}
