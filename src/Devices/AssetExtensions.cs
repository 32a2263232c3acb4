/*
 * Extension methods on an asset DTO: one gives the DTO type's full name whatever the instance, the
 * other a key string built by GetString from its Id under "DeviceId".
 */
using Am.AssetProperty.Dto;
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using System.Collections.Generic;

namespace Jalrinix.DeviceManagement.Devices
{
    public static class AssetExtensions
    {
        public static string EntityTypeName(this AssetPropertyDto asset)
        {
            return typeof(AssetPropertyDto).FullName;
        }
        public static string EntityId(this AssetPropertyDto asset)
        {
            return new Dictionary<string, object>
            {
                { "DeviceId", asset.Id }
            }.GetString();
        }
    }
}
