/*
 * Serves product, product tree, tree asset, category and level data from EF Core, plus the model
 * settings for trees and tree assets. Product and tree list and count calls share one private
 * filter, so a count matches the rows the list pages through. Lists then sort by a property name
 * string from the caller and page. A device code narrows products to the tree whose root sits
 * above the node holding that asset, found by walking parent links one lookup at a time.
 */
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Jalrinix.DeviceManagement.ProductTemplates;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.Products;

public class EfCoreProductRepository : EfCoreRepository<Product, Guid>, IProductRepository, ITransientDependency
{
    public EfCoreProductRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    /// <summary>
    /// The sorting string is parsed by System.Linq.Dynamic.Core, so it may name any product
    /// property with an optional direction such as "ProductName desc"; a blank string falls back to
    /// ProductName. PageBy skips skipCount rows and takes maxResultCount.
    /// </summary>
    public async Task<List<Product>> GetListAsync(string filter, string positionNumber, Guid? productTemplateId, string deviceCode, string sorting, int maxResultCount, int skipCount, bool includeDetails)
        => await (await GetFilteredAsync(filter, positionNumber, productTemplateId, deviceCode))
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(Product.ProductName) : sorting).PageBy(skipCount, maxResultCount).ToListAsync();

    public async Task<long> GetCountAsync(string filter, string positionNumber, Guid? productTemplateId, string deviceCode)
        => await (await GetFilteredAsync(filter, positionNumber, productTemplateId, deviceCode)).LongCountAsync();

    public Task<List<Product>> GetListAllByTemplateIdAsync(Guid productTemplateId) => DbSet.Where(x => x.ProductTemplateId == productTemplateId).ToListAsync();

    public Task<int> GetCountByTemplateIdAsync(Guid productTemplateId) => DbSet.CountAsync(x => x.ProductTemplateId == productTemplateId);

    private async Task<IQueryable<Product>> GetFilteredAsync(string filter, string positionNumber, Guid? productTemplateId, string deviceCode)
    {
        // Each WhereIf adds its predicate only when its condition holds, so blank or null filters
        // leave the query wide. The position number is matched on the product's template through a
        // subquery, not on the product itself.
        var query = DbSet.WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.ProductName.Contains(filter))
            .WhereIf(productTemplateId.HasValue, x => x.ProductTemplateId == productTemplateId)
            .WhereIf(!string.IsNullOrWhiteSpace(positionNumber),
                x => DbContext.Set<ProductTemplate>().Any(t => t.Id == x.ProductTemplateId && t.PositionNumber == positionNumber));
        if (string.IsNullOrWhiteSpace(deviceCode))
        {
            return query;
        }
        // The root of the node the asset is bound to.
        var node = await DbContext.Set<ProductTree>().FirstOrDefaultAsync(x => x.ProductTreeAssets.Any(a => a.AssetCode == deviceCode));
        // Climbs from the asset's node to its root with one FindAsync per level: a node three
        // levels deep costs three more lookups. If no node holds the asset, node stays null and so
        // does rootId.
        while (node?.ParentId != null)
        {
            node = await DbContext.Set<ProductTree>().FindAsync(node.ParentId.Value);
        }
        var rootId = node?.Id;
        // With rootId null the predicate still applies, comparing TreeId with null, so an unknown
        // device code does not fall back to the unfiltered query.
        return query.Where(x => x.TreeId == rootId);
    }
}

public class EfCoreProductTreeRepository : EfCoreRepository<ProductTree, Guid>, IProductTreeRepository, ITransientDependency
{
    public EfCoreProductTreeRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    public Task<int> GetCountAsync(string filter, string positionNumber) => GetFiltered(filter, positionNumber).CountAsync();

    public Task<List<ProductTree>> GetListAsync(string filter, string positionNumber, string sorting, int maxResultCount, int skipCount)
        => GetFiltered(filter, positionNumber).OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(ProductTree.Code) : sorting)
            .PageBy(skipCount, maxResultCount).ToListAsync();

    public Task<List<ProductTree>> GetListByParentIdAsync(Guid parentId) => DbSet.Where(x => x.ParentId == parentId).OrderBy(x => x.Code).ToListAsync();

    public Task<List<ProductTree>> GetListByIdsAsync(List<Guid> ids) => DbSet.Where(x => ids.Contains(x.Id)).ToListAsync();

    /// <summary>
    /// Loads a node and all its descendants breadth first, one query per level. A root with two
    /// children that each have one child takes four queries (1, 2, 2, then 0 rows) and returns five
    /// nodes, with parents ahead of children.
    /// </summary>
    public async Task<List<ProductTree>> GetWithChildrenAsync(Guid id, bool includeDetails = true)
    {
        var result = await DbSet.Where(x => x.Id == id).ToListAsync();
        for (var level = result; level.Count > 0; result.AddRange(level))
        {
            // Ids are cast to Guid? so that Contains compares them with the nullable ParentId.
            var ids = level.Select(x => (Guid?)x.Id).ToList();
            level = await DbSet.Where(x => ids.Contains(x.ParentId)).ToListAsync();
        }
        return result;
    }

    public Task<ProductTree> FindByDeviceAsync(string assetCode) => DbSet.FirstOrDefaultAsync(x => x.ProductTreeAssets.Any(a => a.AssetCode == assetCode));

    public Task<ProductTree> FindByTemplateIdAsync(Guid productTreeTemplateId) => DbSet.FirstOrDefaultAsync(x => x.FromProductTreeId == productTreeTemplateId);

    public Task<ProductTree> FirstOrDefaultAsync(Expression<Func<ProductTree, bool>> predicate) => DbSet.FirstOrDefaultAsync(predicate);

    private IQueryable<ProductTree> GetFiltered(string filter, string positionNumber)
        => DbSet.WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.NodeName.Contains(filter))
            .WhereIf(!string.IsNullOrWhiteSpace(positionNumber), x => x.PositionNumber == positionNumber);
}

public class EfCoreProductTreeAssetRepository : EfCoreRepository<ProductTreeAsset>, IProductTreeAssetRepository, ITransientDependency
{
    public EfCoreProductTreeAssetRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    public Task<List<ProductTreeAsset>> GetListAsync(string assetCode) => DbSet.Where(x => x.AssetCode == assetCode).ToListAsync();
}

public class EfCoreProductCategoryRepository : EfCoreRepository<ProductCategory, Guid>, IProductCategoryRepository, ITransientDependency
{
    public EfCoreProductCategoryRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }
}

public class EfCoreProductLevelRepository : EfCoreRepository<ProductLevel, Guid>, IProductLevelRepository, ITransientDependency
{
    public EfCoreProductLevelRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    public Task<List<ProductLevel>> GetListAsync(string filter, int skipCount, int maxResultCount) => GetPage(filter, skipCount, maxResultCount).ToListAsync();

    public Task<long> GetCountAsync(string filter, int skipCount, int maxResultCount) => GetPage(filter, skipCount, maxResultCount).LongCountAsync();

    /// <summary>
    /// Filters by name, orders by name so that paging is stable, then pages; both public methods
    /// run this same query.
    /// </summary>
    private IQueryable<ProductLevel> GetPage(string filter, int skipCount, int maxResultCount)
        => DbSet.WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.Name.Contains(filter)).OrderBy(x => x.Name).PageBy(skipCount, maxResultCount);
}

public class ProductTreeConfiguration : IEntityTypeConfiguration<ProductTree>
{
    public void Configure(EntityTypeBuilder<ProductTree> b)
    {
        // Every ProductTree query, including FindByDeviceAsync and GetWithChildrenAsync, loads
        // these two collections with the node.
        b.Navigation(x => x.ProductTreeAssets).AutoInclude();
        b.Navigation(x => x.OptionalDeviceVersions).AutoInclude();
    }
}

public class ProductTreeAssetConfiguration : IEntityTypeConfiguration<ProductTreeAsset>
{
    /// <summary>
    /// A tree asset is keyed by its tree and asset code together, so one code is stored at most
    /// once per tree.
    /// </summary>
    public void Configure(EntityTypeBuilder<ProductTreeAsset> b) => b.HasKey(x => new { x.ProductTreeId, x.AssetCode });
}
