/*
 * Provides separate asynchronous code sequences for daily and for plan work orders.
 */
namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public interface IDeviceMainteabceCodeGenerator
    {
        Task<string> CreateDailyWorkOrderCodeAsync();
        Task<string> CreatePlanWorkOrderCodeAsync();
    }
}
