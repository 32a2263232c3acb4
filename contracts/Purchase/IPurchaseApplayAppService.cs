/*
 * Contract that builds a purchase request draft from an array of ids and lists the item lines of
 * one work order.
 */
using Jalrinix.DeviceManagement.Purchase.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.Purchase
{
    public interface IPurchaseApplayAppService : IApplicationService
    {
        Task<CreateUpdatePurchaseApplayDto> GetPurchaseApplayAsync(Guid[] ids);
        Task<List<WorkOrderItemDto>> GetWorkOrderItemsAsync(Guid id);
    }
}
