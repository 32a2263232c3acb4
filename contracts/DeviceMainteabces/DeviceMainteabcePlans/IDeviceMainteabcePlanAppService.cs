/*
 * Contract for maintenance plans and their device lines. Plans are created, updated, read, paged,
 * audited, published and deleted; lines are updated one at a time and read in four paged shapes:
 * one plan's lines, those lines with maintenance and work-order detail, and cross-plan lines
 * either nested or flat.
 */
using Jalrinix.AssetManagement.AssetScraps.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans
{
    public interface IDeviceMainteabcePlanAppService : IApplicationService
    {
        Task<DeviceMainteabcePlanDto> CreateDeviceMainteabcePlanAsync(DeviceMainteabcePlanCreateDto input);
        Task DeleteAsync(Guid id);
        Task<DeviceMainteabcePlanDto> UpdateAsync(Guid id, DeviceMainteabcePlanUpdateDto input);
        Task<DeviceMainteabcePlanDto> GetAsync(Guid id);
        Task<PagedResultDto<DeviceMainteabcePlanDto>> GetListAsync(GetListInput input);
        /// <summary>
        /// Takes AuditDto from the asset-scrap DTO namespace, not the AuditEntityDto of the Audits
        /// contract.
        /// </summary>
        Task AuditAsync(AuditDto input);
        Task PublishAsync(Guid id);
        Task<DeviceMainteabcePlanDeviceDto> UpdatePlanDeviceAsync(DeviceMainteabcePlanDeviceUpdateDto input);
        Task<PagedResultDto<DeviceMainteabcePlanDeviceDto>> GetPlanDevicesAsync(GetPlanDeviceListInput input);
        Task<PagedResultDto<DeviceMainteabcePlanDeviceWithWorkOrderDetailDto>> GetPlanDevicesWithOrderDetailAsync(GetPlanDeviceListInput input);
        Task<PagedResultDto<DeviceMainteabcePlanDeviceWithDetailDto>> GetDeviceMainteabcePlanDeviceWithDetailAsync(GetPlanDeviceWithDetailListInput input);
        Task<PagedResultDto<FrontendFriendlyDeviceMainteabcePlanDeviceDto>> GetFrontendFriendlyDeviceMainteabcePlanDeviceAsync(GetPlanDeviceWithDetailListInput input);
    }
}
