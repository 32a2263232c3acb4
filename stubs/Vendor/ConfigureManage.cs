// Stand-in for the vendor's configuration module (time strategies): src only imports its namespaces.

namespace Jalrinix.ConfigureManage.TimeStrategies
{
    internal static class TimeStrategiesNamespace
    {
    }
}
