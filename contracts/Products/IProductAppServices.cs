/*
 * Declares the service contracts for product levels, product categories, products and product tree
 * nodes. The level and category services are plain create, update, delete and read services with
 * paged lists. The product service lists, updates, deletes and syncs products with their trees.
 * Two services cover the tree. The lookup service is a read-only set that shares its listing
 * signatures with the full tree service and adds a SOP query over several tree ids. The full tree
 * service handles nodes, asset codes, extend properties and the SOP lists of nodes, each addressed
 * by tree id and list data id.
 */
using Jalrinix.DeviceManagement.Products.Dtos;
using Jalrinix.DeviceManagement.Shared;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.Products;

public interface IProductLevelAppService : IApplicationService
{
    Task<ProductLevelDto> CreateAsync(CreateProductLevelDto input);
    Task<ProductLevelDto> UpdateAsync(Guid id, CreateProductLevelDto input);
    Task DeleteAsync(Guid id);
    Task<ProductLevelDto> GetAsync(Guid id);
    Task<PagedResultDto<ProductLevelDto>> GetListAsync(GetProductLevelInput input);
}

public interface IProductCategoryAppService : IApplicationService
{
    Task<ProductCategoryDto> CreateAsync(CreateProductCategoryDto input);
    Task<ProductCategoryDto> UpdateAsync(Guid id, UpdateProductCategoryDto input);
    Task DeleteAsync(Guid id);
    Task<ProductCategoryDto> GetAsync(Guid id);
    Task<PagedResultDto<ProductCategoryDto>> GetListAsync(GetProductCategoryInput input);
}

public interface IProductAppService : IApplicationService
{
    Task<PagedResultDto<ProductDto>> GetListAsync(GetProductListInput input);
    /// <summary>
    /// The DTO names one product and the ProductUpdateState action to apply.
    /// </summary>
    Task SyncProductTreeAsync(SyncProductTreeDto input);
    Task<ProductDto> UpdateAsync(Guid id, UpdateProductDto input);
    Task DeleteAsync(Guid id);
}

/// <summary>
/// Its first three members match IProductTreeAppService signature for signature, defaults included.
/// </summary>
public interface IProductTreeLookupAppService : IApplicationService
{
    Task<PagedResultDto<ProductTreeDto>> GetListAsync(GetProductTreeInput input);
    /// <summary>
    /// Recursive defaults to true here, while the asset-code lookups further down default to false.
    /// </summary>
    Task<ProductTreeChildrenDto> GetListAllAsync(Guid treeId, bool recursive = true);
    Task<ListResultDto<ProductTreeDto>> GetListSameLevelAllAsync(Guid treeId, bool recursive = true);
    /// <summary>
    /// Takes a list of tree ids, so SOPs for several nodes come back in one ListResultDto.
    /// </summary>
    Task<ListResultDto<ProductTreeSopWithDetailDto>> GetSopsByTreeIdAsync(GetSopsByTreeIdRequestDto input);
}

public interface IProductTreeAppService : IApplicationService
{
    /// <summary>
    /// Returns no value, so the caller learns the result only from whether the task completes or
    /// faults.
    /// </summary>
    Task CheckNodeNameExistsAsync(string nodeName, Guid? parentId);
    Task<ProductTreeDto> CreateAsync(CreateProductTreeDto input);
    Task<ProductTreeDto> UpdateAsync(Guid id, UpdateProductTreeDto input);
    Task DeleteAsync(Guid id);
    Task<ProductTreeDto> GetAsync(Guid id);
    Task<ProductTreeDto> GetByCodeAsync(string code);
    Task<ProductTreeDto> GetByProductCodeAsync(string productNumber);
    Task<PagedResultDto<ProductTreeDto>> GetListAsync(GetProductTreeInput input);
    Task<ProductTreeChildrenDto> GetListAllAsync(Guid treeId, bool recursive = true);
    Task<ListResultDto<ProductTreeDto>> GetListSameLevelAllAsync(Guid treeId, bool recursive = true);
    /// <summary>
    /// Pages category options as id and display text pairs, filtered by LookupRequestDto.
    /// </summary>
    Task<PagedResultDto<LookupDto<Guid>>> GetProductCategoryLookupAsync(LookupRequestDto input);
    Task<ExtendPropertyDto> CreateExtendPropertyAsync(CreateProductTreeExtendPropertyDto input);
    Task<List<ExtendPropertyDto>> GetExtendPropertiesAsync();
    /// <summary>
    /// Both bind and unbind take a single asset code and return the updated node.
    /// </summary>
    Task<ProductTreeDto> BindAssetCodeAsync(Guid id, BindAssetCodeDto input);
    Task<ProductTreeDto> UnBindAssetCodeAsync(Guid id, BindAssetCodeDto input);
    /// <summary>
    /// Returns every node carrying the asset code; GetOneByAssetCodeAsync below returns a single
    /// node with children.
    /// </summary>
    Task<List<ProductTreeChildrenDto>> GetListByAssetCodeAsync(string assetCode, bool recursive = false);
    Task<ProductTreeChildrenDto> GetOneByAssetCodeAsync(string assetCode, bool recursive = false);
    Task<ProductTreeSopWithDetailDto> CreateSopAsync(CreateProductTreeSopDto input);
    Task<ListResultDto<ProductTreeSopWithDetailDto>> GetSopsAsync(GetProductTreeSopInput input);
    Task<ProductTreeSopWithDetailDto> GetSopAsync(Guid treeId, Guid listDataId);
    Task<PagedResultDto<ListDataWithDetailsDto>> GetUnoccupiedSopsAsync(FilterPagedRequestDto input);
    Task UpdateSopAsync(ProductTreeSopDto input);
    Task UpdateSopItemAsync(Guid treeId, Guid listDataId, CreateProductTreeSopItemDto input);
    Task AddSopItemAsync(Guid treeId, Guid listDataId, CreateProductTreeSopItemDto input);
    Task RemoveSopAsync(Guid treeId, Guid listDataId);
    Task RemoveSopItemAsync(Guid treeId, Guid listDataId, Guid listDataItemId);
    /// <summary>
    /// Attaches an existing list data entry to a node; CreateSopAsync builds a new list and its
    /// items instead.
    /// </summary>
    Task BindSopAsync(Guid treeId, Guid listDataId);
    /// <summary>Copies the SOP lists of the template nodes onto the product's nodes made from them.</summary>
    Task CopySopAsync(Guid productId);
}
