// Stand-in for the vendor ProductStructureManagement module: its service's contracts, which the project's own product trees implement (Products.ProductStructureTreeAppService), and the device-structure nodes (DeviceId, Level, dotted Code) that it keeps as rows of a small table.
using Jalrinix.ProductStructureManagement.ProductStructures.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.ProductStructureManagement.ProductStructures
{
    public enum ProductType
    {
        设备,
        Device = 设备
    }

    public interface IProductTreeAppService
    {
        /// <summary>The tree node the device (by its asset) is bound to, or null.</summary>
        Task<ProductTreeDto> GetTreeByProductTypeAsync(ProductType productType, Guid deviceId, bool recursive, bool includeDetails);

        /// <summary>The device and the devices bound in its tree below it.</summary>
        Task<List<Guid>> GetDeviceIdsAsync(Guid deviceId);

        Task<ProductTreeDto> GetAsync(Guid id);

        Task<ListResultDto<ProductTreeDto>> GetTreesByParentNodeAsync(GetTreesByParentNodeRequestDto input);
    }
}

namespace Jalrinix.ProductStructureManagement.ProductStructures.Dtos
{
    /// <summary>Level 1 is a root.</summary>
    public class ProductTreeDto : EntityDto<Guid>
    {
        public string NodeName { get; set; }
        public int Level { get; set; }
    }

    public class GetTreesByParentNodeRequestDto
    {
        public Guid ParentNodeId { get; set; }
        public bool Recursive { get; set; }
    }
}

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
