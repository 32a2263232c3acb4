// Stand-in for the vendor's AbpExtensions library: the entity-type pair and namespaces src imports without using a type of them.
namespace Jalrinix.AbpExtensions.Core.EntityExtensions
{
    /// <summary>An owner key: entity type name and entity id.</summary>
    public class EntityTypeDto
    {
        public string EntityTypeName { get; set; }
        public string EntityId { get; set; }
    }
}

namespace Jalrinix.AbpExtensions.Utils
{
    public static class UtilsNamespace
    {
    }
}

namespace Jalrinix.Common.Dtos
{
    public static class CommonDtosNamespace
    {
    }
}
