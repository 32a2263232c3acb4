// Stand-in for the vendor's ABP extension library (entity keys): an entity id is a dictionary stored as JSON.
using System.Text.Json;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.AbpExtensions.Core.EntityExtensions
{
    public class EntityTypeHelper : ITransientDependency
    {
        /// <summary>The dictionary as compact JSON, keys in insertion order: equal keys give equal strings.</summary>
        public static string GetString(Dictionary<string, object> values) => JsonSerializer.Serialize(values);
    }

    public static class DictionaryExtensions
    {
        public static string GetString(this Dictionary<string, object> values) => EntityTypeHelper.GetString(values);
    }
}
