using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using EquipmentDevice = Jalrinix.EquipmentManagement.Devices.Device;

namespace Jalrinix.DeviceManagement.Devices;

/// <summary>The equipment service's devices beside the own Device table.</summary>
public class EquipmentDeviceConfiguration : IEntityTypeConfiguration<EquipmentDevice>
{
    public void Configure(EntityTypeBuilder<EquipmentDevice> b) => b.ToTable("EquipmentDevice");
}
