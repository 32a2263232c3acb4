// Stand-in for the vendor EquipmentManagement module: placeholder of the DTO the plan DTOs name.
namespace Jalrinix.EquipmentManagement.Devices.Dtos
{
    public class DeviceWithAssetDto
    {
    }
}

namespace Jalrinix.EquipmentManagement.Application.Contracts.Device
{
    // Only imported by src.
    internal static class DeviceNamespace
    {
    }
}
