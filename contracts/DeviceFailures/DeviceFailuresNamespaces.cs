// Namespaces the device-failure services import without using a type of them.
namespace Jalrinix.DeviceManagement.DeviceFailures.FailureOperations
{
    /// <summary>
    /// Each empty static class here exists only so that its namespace is declared. C# has a
    /// namespace only when some type is declared in it, and a using directive naming an undeclared
    /// namespace does not compile, so removing one breaks every file that imports it.
    /// </summary>
    public static class FailureOperationsNamespace
    {
    }
}

namespace Jalrinix.DeviceManagement.DeviceFailures.FailureOperations.Dtos
{
    public static class FailureOperationDtosNamespace
    {
    }
}

namespace Jalrinix.DeviceManagement.Dtos
{
    public static class DtosNamespace
    {
    }
}

namespace Jalrinix.DeviceManagement.AmDevices
{
    public static class AmDevicesNamespace
    {
    }
}

namespace Jalrinix.DeviceManagement.BizData.MeasurePoints
{
    public static class MeasurePointsNamespace
    {
    }
}

namespace Jalrinix.DeviceManagement.Settings
{
    public static class SettingsNamespace
    {
    }
}
