// Stand-in for the vendor EquipmentManagement module (the equipment service): devices, bound to assets, are rows of a small table in the same database.
using Jalrinix.AssetManagement.Assets;
using Jalrinix.EquipmentManagement.Devices.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.EquipmentManagement.Devices.Dtos
{
    public class DeviceWithAssetDto
    {
        public DeviceDto Device { get; set; }
        public AssetDto Asset { get; set; }
    }

    public class DeviceDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public Guid? ManageOrganizationUnitId { get; set; }
        public Guid? AssetId { get; set; }
    }

    public class AssetDto
    {
        public string Name { get; set; }
        public string AssetCode { get; set; }
        public string PlaceOfStorage { get; set; }
    }
}

namespace Jalrinix.EquipmentManagement.Devices
{
    public class Device : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }
        public virtual Guid? AssetId { get; set; }
        public virtual string Name { get; set; }
        public virtual string Code { get; set; }
        public virtual string Description { get; set; }
        public virtual Guid? ManageOrganizationUnitId { get; set; }
        public virtual Guid? ModelId { get; set; }
        public virtual string AssetCode { get; set; }
        public virtual string PlaceOfStorage { get; set; }

        protected Device()
        {
        }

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
        Task<ListResultDto<DeviceDto>> GetDevicesByModelIdAsync(Guid modelId);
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

        public async Task<DeviceDto> GetAsync(Guid id) => ToDto(await _devices.GetAsync(id));

        /// <summary>The device and its asset: the asset row it is bound to, else the asset code and place kept on the device.</summary>
        public async Task<DeviceWithAssetDto> GetDeviceWithAssetAsync(Guid id)
        {
            var device = await _devices.GetAsync(id);
            var asset = device.AssetId.HasValue ? await _assets.FindAsync(device.AssetId.Value) : null;
            return new DeviceWithAssetDto
            {
                Device = ToDto(device),
                Asset = new AssetDto { Name = asset?.Name, AssetCode = asset?.AssetCode ?? device.AssetCode, PlaceOfStorage = asset?.PlaceOfStorage ?? device.PlaceOfStorage }
            };
        }

        public async Task<ListResultDto<DeviceDto>> GetDevicesByModelIdAsync(Guid modelId)
            => new((await _devices.GetListAsync(x => x.ModelId == modelId)).Select(ToDto).ToList());

        private static DeviceDto ToDto(Device x) => new()
        {
            Id = x.Id, Name = x.Name, Code = x.Code, Description = x.Description, ManageOrganizationUnitId = x.ManageOrganizationUnitId, AssetId = x.AssetId
        };
    }
}

namespace Jalrinix.EquipmentManagement.Application.Contracts.Device
{
    // Only imported by src.
    internal static class DeviceNamespace
    {
    }
}
