// Stand-in for the vendor's embedded product-structure module: device trees are rows of a small table in the same database.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.ProductStructureManagement.ProductStructures
{
    /// <summary>A node of a device's structure tree: Level 1 is the root; Code is the dotted path whose first segment is the root's code.</summary>
    public class ProductTree : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }
        public virtual Guid? DeviceId { get; set; }
        public virtual int Level { get; set; }
        public virtual string Code { get; set; }

        public ProductTree(Guid id) : base(id)
        {
        }
    }

    public interface IProductTreeRepository : IRepository<ProductTree, Guid>
    {
    }

    public class EfCoreProductTreeRepository : EfCoreRepository<ProductTree, Guid>, IProductTreeRepository, ITransientDependency
    {
        public EfCoreProductTreeRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }
    }
}
