// Stand-in for the vendor's device inspection list module: src only imports its namespaces.

namespace Jalrinix.DeviceInspectionList
{
    internal static class DeviceInspectionListNamespace
    {
    }
}
