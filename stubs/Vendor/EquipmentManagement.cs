// Stand-in for the vendor EquipmentManagement module: its devices (bound to assets) are rows of a small table in the same database.
using Jalrinix.AssetManagement.Assets;
using Jalrinix.EquipmentManagement.Devices.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.EquipmentManagement.Devices
{
    public class Device : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }
        public virtual Guid? AssetId { get; set; }
        public virtual string Name { get; set; }
        public virtual string Code { get; set; }

        public Device(Guid id) : base(id)
        {
        }
    }

    public interface IDeviceRepository : IRepository<Device, Guid>
    {
    }

    public class EfCoreDeviceRepository : EfCoreRepository<Device, Guid>, IDeviceRepository, ITransientDependency
    {
        public EfCoreDeviceRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }
    }

    public interface IDeviceAppService
    {
        Task<DeviceDto> GetAsync(Guid id);

        Task<DeviceWithAssetDto> GetDeviceWithAssetAsync(Guid id);
    }

    public class DeviceAppService : IDeviceAppService, ITransientDependency
    {
        private readonly IDeviceRepository _devices;
        private readonly IAssetRepository _assets;

        public DeviceAppService(IDeviceRepository devices, IAssetRepository assets)
        {
            _devices = devices;
            _assets = assets;
        }

        public async Task<DeviceDto> GetAsync(Guid id)
        {
            var device = await _devices.GetAsync(id);
            return new DeviceDto { Id = device.Id, Name = device.Name, Code = device.Code, AssetId = device.AssetId };
        }

        public async Task<DeviceWithAssetDto> GetDeviceWithAssetAsync(Guid id)
        {
            var device = await GetAsync(id);
            var asset = device.AssetId.HasValue ? await _assets.FindAsync(device.AssetId.Value) : null;
            return new DeviceWithAssetDto { Id = device.Id, Name = device.Name, Code = device.Code, AssetId = device.AssetId, AssetName = asset?.Name, AssetCode = asset?.AssetCode };
        }
    }
}

namespace Jalrinix.EquipmentManagement.Devices.Dtos
{
    public class DeviceDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public Guid? AssetId { get; set; }
    }

    public class DeviceWithAssetDto : DeviceDto
    {
        public string AssetName { get; set; }
        public string AssetCode { get; set; }
    }
}

namespace Jalrinix.EquipmentManagement.Application.Contracts.Device
{
    // Only imported by src.
    internal static class DeviceNamespace
    {
    }
}
