/*
 * Three work-order contracts split by role. The first creates, updates, deletes and reads orders,
 * pages them with the state-aware query, returns one order with details, lists a package's orders,
 * and has send, grab, execute, redo and manual flow-trigger calls by order id plus a direct state
 * update. The second serves selection options, previews and statistics; the third lists the
 * results recorded for one work order.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos.Lookup;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public interface IDeviceMainteabceWorkOrderAppService : IApplicationService
    {
        Task<DeviceMainteabceWorkOrderDto> CreateAsync(CreateDeviceMainteabceWorkOrderDto input);
        Task DeleteAsync(Guid id);
        Task<DeviceMainteabceWorkOrderDto> UpdateAsync(Guid id, UpdateDeviceMainteabceWorkOrderDto input);
        Task<DeviceMainteabceWorkOrderDto> UpdateStateAsync(Guid id, UpdateDeviceMainteabceStateDto input);
        Task<DeviceMainteabceWorkOrderDto> GetAsync(Guid id);
        Task<PagedResultDto<DeviceMainteabceWorkOrderDto>> GetListAsync(GetDeviceMainteabceWorkOrderInput input);
        Task<WorkOrderWithDetailsDto> GetWithDetailsAsync(Guid id);
        Task<ListResultDto<DeviceMainteabceWorkOrderDto>> GetWorkOrdersByPackageAsync(Guid packageId);
        /// <summary>
        /// Acts on one order id; the executor and teamworkers come from SendWorkOrderDto.
        /// </summary>
        Task<DeviceMainteabceWorkOrderDto> SendWorkOrdersAsync(Guid id, SendWorkOrderDto sendWorkOrderDto);
        Task GrabAsync(Guid workOrderId);
        Task ExecuteAsync(Guid workOrderId);
        Task ReDoAsync(Guid workOrderId);
        Task ManualTriggerFlowAsync(Guid workOrderId);
    }

    public interface IDeviceMainteabceWorkOrderLookupAppService : IApplicationService
    {
        Task<ListResultDto<DeviceMainteabceSelectOptionDto>> GetDevicesMainteabceForSelectAsync(GetDeviceMainteabceInput input);
        Task<ListResultDto<DeviceMainteabceWorkOrderWithListDataDto>> GetPreviewAsync(PreviewRequestDto input);
        Task<WorkOrderStatisticsDataDto> GetStatisticsAsync(GetWorkOrderStatisticsRequestDto input);
    }

    public interface IDeviceMainteabceWorkOrderResultAppService : IApplicationService
    {
        Task<ListResultDto<DeviceMainteabceWorkOrderResultDto>> GetListByWorkOrderAsync(Guid workOrderId);
    }
}
