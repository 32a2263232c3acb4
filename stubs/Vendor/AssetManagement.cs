// Stand-in for the vendor's embedded asset-management module: assets, their extra properties and the extra-property config are rows of small tables in the same database.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.AssetManagement.Assets
{
    public enum AssetStatus
    {
        Idle = 0,
        InUse = 1
    }

    public class Asset : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }
        public virtual string Name { get; set; }
        public virtual string AssetCode { get; set; }
        public virtual AssetStatus Status { get; set; }
        public virtual string DeviceCode { get; set; }
        public virtual bool IsCrucial { get; set; }
        public virtual Guid? UsageOrganizationUnitId { get; set; }
        public virtual string PlaceOfStorage { get; set; }

        public Asset(Guid id) : base(id)
        {
        }
    }

    /// <summary>An asset's extra columns; the config row "WorkCenter" names the one holding the work center.</summary>
    public class AssetExtraProperty : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }
        public virtual Guid AssetId { get; set; }
        public virtual string WorkCenter { get; set; }

        public AssetExtraProperty(Guid id) : base(id)
        {
        }
    }

    public interface IAssetRepository : IRepository<Asset, Guid>
    {
    }

    public interface IAssetExtraPropertyRepository : IRepository<AssetExtraProperty, Guid>
    {
    }

    public class EfCoreAssetRepository : EfCoreRepository<Asset, Guid>, IAssetRepository, ITransientDependency
    {
        public EfCoreAssetRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }
    }

    public class EfCoreAssetExtraPropertyRepository : EfCoreRepository<AssetExtraProperty, Guid>, IAssetExtraPropertyRepository, ITransientDependency
    {
        public EfCoreAssetExtraPropertyRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }
    }
}

namespace Jalrinix.AssetManagement.AssetExtraPropertyConfigs
{
    public class AssetExtraPropertyConfig : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }
        public virtual string ColumnName { get; set; }
        public virtual string ColumnValue { get; set; }

        public AssetExtraPropertyConfig(Guid id) : base(id)
        {
        }
    }

    public interface IAssetExtraPropertyConfigRepository : IRepository<AssetExtraPropertyConfig, Guid>
    {
    }

    public class EfCoreAssetExtraPropertyConfigRepository : EfCoreRepository<AssetExtraPropertyConfig, Guid>, IAssetExtraPropertyConfigRepository, ITransientDependency
    {
        public EfCoreAssetExtraPropertyConfigRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }
    }
}

namespace Jalrinix.AssetManagement.AssetScraps.Dtos
{
    /// <summary>An approval result for a business item: 1 approving, 2 passed, 3 failed.</summary>
    public class AuditDto
    {
        public Guid BusinessId { get; set; }
        public int Result { get; set; }
    }
}
