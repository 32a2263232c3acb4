/*
 * Configures EF Core for the DeviceMainteabce types. Child rows without an Id get a composite key
 * made of their parent id and one more column. Navigations marked AutoInclude load with every
 * query of their owning type, so those children arrive without an explicit Include.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>Keys of the child rows without an Id, and the children read right after loading their parent.</summary>
    public class DeviceMainteabceConfigurations :
        IEntityTypeConfiguration<DeviceMainteabce>,
        IEntityTypeConfiguration<DeviceMainteabceSop>,
        IEntityTypeConfiguration<DeviceMainteabceArticle>,
        IEntityTypeConfiguration<DeviceMainteabceWorkOrder>,
        IEntityTypeConfiguration<DeviceMainteabceWorkOrderDevice>,
        IEntityTypeConfiguration<DeviceMainteabceWorkOrderArticle>,
        IEntityTypeConfiguration<DeviceMainteabceWorkOrderTeamworker>,
        IEntityTypeConfiguration<DeviceMainteabceWorkOrderResult>,
        IEntityTypeConfiguration<DeviceMainteabceWorkOrderResultSparePart>,
        IEntityTypeConfiguration<DeviceMainteabcePackage>,
        IEntityTypeConfiguration<DeviceMainteabcePackageDevice>
    {
        public void Configure(EntityTypeBuilder<DeviceMainteabce> b)
        {
            // Every DeviceMainteabce query loads Details, Sops and Articles; without AutoInclude
            // these collections would stay empty unless included by hand.
            b.Navigation(x => x.Details).AutoInclude();
            b.Navigation(x => x.Sops).AutoInclude();
            b.Navigation(x => x.Articles).AutoInclude();
        }

        /// <summary>
        /// Keyed by parent and SOP list item, so an item can appear at most once per
        /// DeviceMainteabce.
        /// </summary>
        public void Configure(EntityTypeBuilder<DeviceMainteabceSop> b) => b.HasKey(x => new { x.DeviceMainteabceId, x.SopListItemId });

        public void Configure(EntityTypeBuilder<DeviceMainteabceArticle> b) => b.HasKey(x => new { x.DeviceMainteabceId, x.ArticleId });

        public void Configure(EntityTypeBuilder<DeviceMainteabceWorkOrder> b)
        {
            // The parent Mainteabce, devices and teamworkers load with each work order; its
            // articles are not auto-included.
            b.Navigation(x => x.Mainteabce).AutoInclude();
            b.Navigation(x => x.Devices).AutoInclude();
            b.Navigation(x => x.DeviceMainteabceWorkOrderTeamworkers).AutoInclude();
        }

        public void Configure(EntityTypeBuilder<DeviceMainteabceWorkOrderDevice> b)
            => b.HasKey(x => new { x.DeviceMainteabceWorkOrderId, x.DeviceId });

        public void Configure(EntityTypeBuilder<DeviceMainteabceWorkOrderArticle> b)
            => b.HasKey(x => new { x.DeviceMainteabceWorkOrderId, x.ArticleId });

        /// <summary>
        /// Executor is part of the key, so the same executor can't be added twice to one work
        /// order.
        /// </summary>
        public void Configure(EntityTypeBuilder<DeviceMainteabceWorkOrderTeamworker> b)
            => b.HasKey(x => new { x.DeviceMainteabceWorkOrderId, x.Executor });

        /// <summary>
        /// Spare parts load with every work order result.
        /// </summary>
        public void Configure(EntityTypeBuilder<DeviceMainteabceWorkOrderResult> b) => b.Navigation(x => x.SpareParts).AutoInclude();

        /// <summary>
        /// Spare parts are keyed by Sort within their result, so Sort values must differ inside one
        /// result.
        /// </summary>
        public void Configure(EntityTypeBuilder<DeviceMainteabceWorkOrderResultSparePart> b)
            => b.HasKey(x => new { x.DeviceMainteabceWorkOrderResultId, x.Sort });

        public void Configure(EntityTypeBuilder<DeviceMainteabcePackage> b)
        {
            // Each package loads with its Mainteabce and devices, which the package repository's
            // filters read.
            b.Navigation(x => x.Mainteabce).AutoInclude();
            b.Navigation(x => x.Devices).AutoInclude();
        }

        public void Configure(EntityTypeBuilder<DeviceMainteabcePackageDevice> b)
            => b.HasKey(x => new { x.DeviceMainteabcePackageId, x.DeviceId });
    }
}
