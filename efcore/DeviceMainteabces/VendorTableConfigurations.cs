using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>Tables of the vendor stand-ins whose class names are taken by other entities (own devices and product trees, Am assets).</summary>
    public class VendorTableConfigurations :
        IEntityTypeConfiguration<Jalrinix.AssetManagement.Assets.Asset>,
        IEntityTypeConfiguration<Jalrinix.EquipmentManagement.Devices.Device>,
        IEntityTypeConfiguration<Jalrinix.ProductStructureManagement.ProductStructures.ProductTree>
    {
        public void Configure(EntityTypeBuilder<Jalrinix.AssetManagement.Assets.Asset> b) => b.ToTable("AssetManagementAsset");

        public void Configure(EntityTypeBuilder<Jalrinix.EquipmentManagement.Devices.Device> b) => b.ToTable("EquipmentDevice");

        public void Configure(EntityTypeBuilder<Jalrinix.ProductStructureManagement.ProductStructures.ProductTree> b) => b.ToTable("ProductStructureTree");
    }
}
