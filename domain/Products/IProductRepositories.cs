/*
 * Declares the query contracts the domain uses for products, product tree nodes, their asset
 * bindings, categories and levels, on top of ABP's generic repositories. Tree queries come in two
 * shapes: direct children by parent id, and a node followed by all its descendants, where callers
 * rely on the node coming first.
 */
using System.Linq.Expressions;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.Products;

public interface IProductRepository : IRepository<Product, Guid>
{
    /// <summary>Products whose name contains the filter; positionNumber is their template's, deviceCode an asset bound in their tree.</summary>
    Task<List<Product>> GetListAsync(string filter, string positionNumber, Guid? productTemplateId, string deviceCode, string sorting, int maxResultCount, int skipCount, bool includeDetails);

    Task<long> GetCountAsync(string filter, string positionNumber, Guid? productTemplateId, string deviceCode);

    /// <summary>
    /// Every product made from the template, unpaged; ProductManager uses it to flag them all.
    /// </summary>
    Task<List<Product>> GetListAllByTemplateIdAsync(Guid productTemplateId);

    Task<int> GetCountByTemplateIdAsync(Guid productTemplateId);
}

public interface IProductTreeRepository : IRepository<ProductTree, Guid>
{
    Task<int> GetCountAsync(string filter, string positionNumber);

    Task<List<ProductTree>> GetListAsync(string filter, string positionNumber, string sorting, int maxResultCount, int skipCount);

    /// <summary>
    /// Direct children of the node only.
    /// </summary>
    Task<List<ProductTree>> GetListByParentIdAsync(Guid parentId);

    Task<List<ProductTree>> GetListByIdsAsync(List<Guid> ids);

    /// <summary>The node first, then all its descendants.</summary>
    Task<List<ProductTree>> GetWithChildrenAsync(Guid id, bool includeDetails = true);

    /// <summary>The node the asset is bound to.</summary>
    Task<ProductTree> FindByDeviceAsync(string assetCode);

    /// <summary>A node copied from the template node.</summary>
    Task<ProductTree> FindByTemplateIdAsync(Guid productTreeTemplateId);

    Task<ProductTree> FirstOrDefaultAsync(Expression<Func<ProductTree, bool>> predicate);
}

/// <summary>
/// Keyless generic repository, because ProductTreeAsset is identified by node id and asset code
/// together.
/// </summary>
public interface IProductTreeAssetRepository : IRepository<ProductTreeAsset>
{
    /// <summary>
    /// The binding rows for one asset code.
    /// </summary>
    Task<List<ProductTreeAsset>> GetListAsync(string assetCode);
}

public interface IProductCategoryRepository : IRepository<ProductCategory, Guid>
{
}

public interface IProductLevelRepository : IRepository<ProductLevel, Guid>
{
    Task<List<ProductLevel>> GetListAsync(string filter, int skipCount, int maxResultCount);

    Task<long> GetCountAsync(string filter, int skipCount, int maxResultCount);
}
