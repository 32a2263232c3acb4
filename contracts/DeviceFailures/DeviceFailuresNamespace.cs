// A namespace the work-order result handler imports without using a type of it.
namespace Jalrinix.DeviceManagement.DeviceFailures
{
    public static class DeviceFailuresNamespace
    {
    }
}
