// Stand-in for the vendor's plan maintenance module: src only imports its namespaces.

namespace Jalrinix.PlanMaintenanceManagement
{
    internal static class PlanMaintenanceManagementNamespace
    {
    }
}

namespace Jalrinix.PlanMaintenanceManagement.PlanMaintenancePackages
{
    internal static class PlanMaintenancePackagesNamespace
    {
    }
}
