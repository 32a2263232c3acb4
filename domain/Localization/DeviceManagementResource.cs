namespace Jalrinix.DeviceManagement.Localization
{
    /// <summary>The texts of this resource are DeviceManagementResource.json and DeviceManagementResource.{Area}.json beside it (key: text).</summary>
    public class DeviceManagementResource
    {
    }
}
