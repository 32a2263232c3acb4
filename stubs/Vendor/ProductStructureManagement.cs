// Stand-in for the vendor ProductStructureManagement service's contracts; the project's own product trees implement it (Products.ProductStructureTreeAppService).
using Jalrinix.ProductStructureManagement.ProductStructures.Dtos;
using Volo.Abp.Application.Dtos;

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
