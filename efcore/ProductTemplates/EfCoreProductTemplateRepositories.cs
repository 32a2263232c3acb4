/*
 * Repositories for product templates and product tree templates, and an auto-include for a tree
 * node's optional device version templates. The tree repository can load a whole subtree one level
 * at a time, or just the direct children of a node.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.ProductTemplates;

public class EfCoreProductTemplateRepository : EfCoreRepository<ProductTemplate, Guid>, IProductTemplateRepository, ITransientDependency
{
    public EfCoreProductTemplateRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    /// <summary>
    /// Returns the templates whose ids appear in the list, in no set order.
    /// </summary>
    public Task<List<ProductTemplate>> GetListAsync(List<Guid> ids) => DbSet.Where(x => ids.Contains(x.Id)).ToListAsync();

    public Task<int> GetCountAsync(string filter) => GetFiltered(filter).CountAsync();

    /// <summary>
    /// Pages through templates ordered by ProductName, optionally limited to names containing the
    /// filter text.
    /// </summary>
    public Task<List<ProductTemplate>> GetListAsync(string filter, int skipCount, int maxResultCount)
        => GetFiltered(filter).OrderBy(x => x.ProductName).PageBy(skipCount, maxResultCount).ToListAsync();

    private IQueryable<ProductTemplate> GetFiltered(string filter) => DbSet.WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.ProductName.Contains(filter));
}

public class EfCoreProductTreeTemplateRepository : EfCoreRepository<ProductTreeTemplate, Guid>, IProductTreeTemplateRepository, ITransientDependency
{
    public EfCoreProductTreeTemplateRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    /// <summary>
    /// Walks the tree breadth-first and runs one query per level. If the id is not found, the
    /// result is empty. Otherwise it starts with the root, with children ordered by SortNum within
    /// each level. For example, a root with two children, each with one child, returns five nodes
    /// after four queries, the last of which finds nothing.
    /// </summary>
    public async Task<List<ProductTreeTemplate>> GetWithChildrenAsync(Guid id, bool includeDetails = true)
    {
        var result = await DbSet.Where(x => x.Id == id).ToListAsync();
        // On the first pass, level is the same list as result, but the body replaces level before
        // AddRange runs. Result is therefore never added to itself.
        for (var level = result; level.Count > 0; result.AddRange(level))
        {
            var ids = level.Select(x => (Guid?)x.Id).ToList();
            level = await DbSet.Where(x => ids.Contains(x.ParentId)).OrderBy(x => x.SortNum).ToListAsync();
        }
        return result;
    }

    /// <summary>
    /// Returns only direct children, ordered by SortNum.
    /// </summary>
    public Task<List<ProductTreeTemplate>> GetListByParentIdAsync(Guid parentId)
        => DbSet.Where(x => x.ParentId == parentId).OrderBy(x => x.SortNum).ToListAsync();
}

public class ProductTreeTemplateConfiguration : IEntityTypeConfiguration<ProductTreeTemplate>
{
    public void Configure(EntityTypeBuilder<ProductTreeTemplate> b) => b.Navigation(x => x.OptionalDeviceVersionTemplates).AutoInclude();
}
