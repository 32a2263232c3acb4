// Stand-in for the vendor's AbpExtensions library: entity keys (an entity id is a dictionary stored as JSON, an owner is a type/id pair) and namespaces src imports without using a type of them.
using System.Text.Json;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.AbpExtensions.Core.EntityExtensions
{
    public class EntityTypeHelper : ITransientDependency
    {
        /// <summary>The dictionary as compact JSON, keys in insertion order: equal keys give equal strings.</summary>
        public static string GetString(Dictionary<string, object> values) => JsonSerializer.Serialize(values);

        /// <summary>The owner key of an entity of the kind: the kind's name and the id.</summary>
        public EntityTypeDto GetEntityTypeDto(EntityType entityType, Guid entityId)
            => new() { EntityTypeName = entityType.ToString(), EntityId = entityId.ToString() };
    }

    /// <summary>The kinds of entity a record can be on.</summary>
    public enum EntityType
    {
        Device,
        ProductTree
    }

    public static class DictionaryExtensions
    {
        public static string GetString(this Dictionary<string, object> values) => EntityTypeHelper.GetString(values);
    }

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

namespace Jalrinix.AbpExtensions.Charts.Contracts.Dataseries.Dtos
{
    /// <summary>A named chart series.</summary>
    public class LineDto
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public List<Volo.Abp.NameValue> Data { get; set; } = new List<Volo.Abp.NameValue>();
    }
}
