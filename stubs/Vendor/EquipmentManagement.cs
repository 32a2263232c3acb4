// Stand-in for the vendor EquipmentManagement module (the equipment service): devices with their asset's code and place are rows of a small table.
using Jalrinix.EquipmentManagement.Devices.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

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
    }

    public class AssetDto
    {
        public string AssetCode { get; set; }
        public string PlaceOfStorage { get; set; }
    }
}

namespace Jalrinix.EquipmentManagement.Devices
{
    public class Device : Entity<Guid>
    {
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

    public interface IDeviceAppService
    {
        Task<DeviceWithAssetDto> GetDeviceWithAssetAsync(Guid id);
        Task<ListResultDto<DeviceDto>> GetDevicesByModelIdAsync(Guid modelId);
    }

    public class DeviceAppService : IDeviceAppService, ITransientDependency
    {
        private readonly IRepository<Device, Guid> _devices;

        public DeviceAppService(IRepository<Device, Guid> devices)
        {
            _devices = devices;
        }

        public async Task<DeviceWithAssetDto> GetDeviceWithAssetAsync(Guid id)
        {
            var device = await _devices.GetAsync(id);
            return new DeviceWithAssetDto
            {
                Device = ToDto(device),
                Asset = new AssetDto { AssetCode = device.AssetCode, PlaceOfStorage = device.PlaceOfStorage }
            };
        }

        public async Task<ListResultDto<DeviceDto>> GetDevicesByModelIdAsync(Guid modelId)
            => new((await _devices.GetListAsync(x => x.ModelId == modelId)).Select(ToDto).ToList());

        private static DeviceDto ToDto(Device x) => new()
        {
            Id = x.Id, Name = x.Name, Code = x.Code, Description = x.Description, ManageOrganizationUnitId = x.ManageOrganizationUnitId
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
