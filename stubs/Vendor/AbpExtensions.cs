// Stand-in for the vendor's AbpExtensions library: entity keys (an entity id is a dictionary stored as JSON, an owner is a type/id pair), enum descriptions, user full names, chart series, the Excel exporter base, and namespaces src imports without using a type of them.
using System.Text.Json;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.AbpExtensions.Core.EntityExtensions
{
    public class EntityTypeHelper : ITransientDependency
    {
        /// <summary>The dictionary as compact JSON, keys in insertion order: equal keys give equal strings.</summary>
        public static string GetString(Dictionary<string, object> values) => JsonSerializer.Serialize(values);

        public static string EntityIdToString(Dictionary<string, object> values) => GetString(values);

        public static T GetEntityId<T>(string entityId) => JsonSerializer.Deserialize<T>(entityId);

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

namespace Jalrinix.AbpExtensions.Core.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>The member's [Description], else its name.</summary>
        public static string GetDescription(this Enum value)
            => value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
                .Cast<System.ComponentModel.DescriptionAttribute>().FirstOrDefault()?.Description ?? value.ToString();
    }
}

namespace Jalrinix.AbpExtensions.Users.Extensions
{
    public static class CurrentUserExtensions
    {
        /// <summary>Surname and name, else the user name.</summary>
        public static string GetFullName(this Volo.Abp.Users.ICurrentUser user)
            => string.IsNullOrWhiteSpace(user.SurName + user.Name) ? user.UserName : user.SurName + user.Name;
    }
}

namespace Jalrinix.Abp.Extensions
{
    public static class AbpExtensionsNamespace
    {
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

namespace Jalrinix.AbpExtensions.Paging
{
    public static class PagingNamespace
    {
    }
}

namespace Jalrinix.AbpExtensions.EpPlus
{
    /// <summary>A generated file, stored under the temp folder by its token.</summary>
    public class FileDto
    {
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string FileToken { get; set; }
    }

    public abstract class EpPlusExcelExporterBase : Volo.Abp.DependencyInjection.ITransientDependency
    {
        protected EpPlusExcelExporterBase(Microsoft.Extensions.Hosting.IHostEnvironment hostEnvironment)
        {
        }

        public static string GetFilePath(string fileToken) => Path.Combine(Path.GetTempPath(), fileToken);

        /// <summary>Creates the workbook, lets the callback fill it and saves it as "{fileName}.xlsx".</summary>
        protected FileDto CreateExcelPackage(string fileName, Action<OfficeOpenXml.ExcelPackage> creator)
        {
            var file = new FileDto
            {
                FileName = fileName + ".xlsx",
                FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                FileToken = Guid.NewGuid().ToString("N")
            };
            using var excelPackage = new OfficeOpenXml.ExcelPackage();
            creator(excelPackage);
            excelPackage.SaveAs(new FileInfo(GetFilePath(file.FileToken)));
            return file;
        }
    }
}
