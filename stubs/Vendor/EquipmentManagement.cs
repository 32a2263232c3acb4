// Stand-in for the vendor EquipmentManagement module: placeholder of the DTO the plan DTOs name.
namespace Jalrinix.EquipmentManagement.Devices.Dtos
{
    public class DeviceWithAssetDto
    {
    }
}
