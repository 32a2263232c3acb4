// Stand-in for the vendor's spare part module: src only imports its namespaces.

namespace Jalrinix.SparePartManagement.BaseSettings
{
    internal static class BaseSettingsNamespace
    {
    }
}
