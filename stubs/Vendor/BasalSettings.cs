// Stand-in for the vendor's basal settings module: src only imports its namespaces.

namespace Jalrinix.BasalSettings
{
    internal static class BasalSettingsNamespace
    {
    }
}
