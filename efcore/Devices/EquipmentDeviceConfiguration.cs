using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Jalrinix.EquipmentManagement.Devices;

namespace Jalrinix.DeviceManagement.Devices;

/// <summary>The equipment service's devices beside the own Device table.</summary>
public class EquipmentDeviceConfiguration : IEntityTypeConfiguration<Device>
{
    public void Configure(EntityTypeBuilder<Device> b) => b.ToTable("EquipmentDevice");
}
