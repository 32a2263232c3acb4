/*
 * Reads and adds device accessories, each tied to an owning entity by a type name and an id
 * string. The manager only forwards to the accessory repository: a filtered query for reads and a
 * plain insert for creation.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.DeviceAccessories;

public interface IDeviceAccessoryManager
{
    Task<List<DeviceAccessory>> GetListAsync(string entityTypeName, string entityId);

    Task<DeviceAccessory> CreateAsync(DeviceAccessory deviceAccessory);
}

public class DeviceAccessoryManager : IDeviceAccessoryManager, ITransientDependency
{
    private readonly IDeviceAccessoryRepository _deviceAccessoryRepository;

    public DeviceAccessoryManager(IDeviceAccessoryRepository deviceAccessoryRepository)
    {
        _deviceAccessoryRepository = deviceAccessoryRepository;
    }

    /// <summary>
    /// Matches on both the type name and the id, each compared exactly.
    /// </summary>
    public Task<List<DeviceAccessory>> GetListAsync(string entityTypeName, string entityId)
        => _deviceAccessoryRepository.GetListAsync(x => x.EntityTypeName == entityTypeName && x.EntityId == entityId);

    public Task<DeviceAccessory> CreateAsync(DeviceAccessory deviceAccessory)
        => _deviceAccessoryRepository.InsertAsync(deviceAccessory);
}
