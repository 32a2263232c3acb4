/*
 * Builds a device model's EntityId string from a dictionary mapping "DeviceModelId" to the model's
 * Id, using EntityTypeHelper.
 */
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using RootModel.Instance.Dto;
using System.Collections.Generic;

namespace Jalrinix.DeviceManagement.DeviceModels;

public static class DeviceModelExtensions
{
    public static string EntityId(this ModelInstanceDto model)
    {
        return EntityTypeHelper.GetString(new Dictionary<string, object?>()
        {
            { "DeviceModelId", model.Id }
        });
    }
}
