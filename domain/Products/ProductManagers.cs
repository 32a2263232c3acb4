/*
 * Domain services over products and trees. One issues node codes shared by templates and products.
 * The other flags products when their template's tree changes, finding the template by climbing
 * from any node to the root.
 */
using Jalrinix.DeviceManagement.ProductTemplates;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.Products;

public interface IProductTreeManager
{
    /// <summary>The next node code, unique over the nodes of templates and products (a copied node keeps its template node's code).</summary>
    Task<string> GenerateCodeAsync();
}

public interface IProductManager
{
    /// <summary>Marks the products made from the template that owns the template node as lacking the change.</summary>
    Task ProductUpdateCodeAsync(Guid productTreeTemplateId, ProductUpdateState state);
}

public class ProductTreeManager : IProductTreeManager, ITransientDependency
{
    private readonly IProductTreeRepository _productTrees;
    private readonly IProductTreeTemplateRepository _productTreeTemplates;

    public ProductTreeManager(IProductTreeRepository productTrees, IProductTreeTemplateRepository productTreeTemplates)
    {
        _productTrees = productTrees;
        _productTreeTemplates = productTreeTemplates;
    }

    public async Task<string> GenerateCodeAsync()
    {
        // Both tables are read in full and combined in memory, so a code is counted whether it
        // sits on a template node or on a product node.
        var codes = (await _productTrees.GetQueryableAsync()).Select(x => x.Code).ToList()
            .Concat((await _productTreeTemplates.GetQueryableAsync()).Select(x => x.Code).ToList());
        // Non-numeric codes count as 0, and an empty set gives 0, so the first code is "000001";
        // the codes "000041" and "x7" give "000042". D6 only pads, so codes past 999999 grow
        // longer.
        return (codes.Select(x => long.TryParse(x, out var n) ? n : 0).DefaultIfEmpty().Max() + 1).ToString("D6");
    }
}

public class ProductManager : IProductManager, ITransientDependency
{
    private readonly IProductRepository _products;
    private readonly IProductTemplateRepository _productTemplates;
    private readonly IProductTreeTemplateRepository _productTreeTemplates;

    public ProductManager(IProductRepository products, IProductTemplateRepository productTemplates, IProductTreeTemplateRepository productTreeTemplates)
    {
        _products = products;
        _productTemplates = productTemplates;
        _productTreeTemplates = productTreeTemplates;
    }

    public async Task ProductUpdateCodeAsync(Guid productTreeTemplateId, ProductUpdateState state)
    {
        var node = await _productTreeTemplates.GetAsync(productTreeTemplateId);
        // Climbs one parent per query until it reaches a node without a ParentId, the root that a
        // ProductTemplate points at; GetAsync throws if a parent id points to no node.
        while (node.ParentId.HasValue)
        {
            node = await _productTreeTemplates.GetAsync(node.ParentId.Value);
        }
        var template = await _productTemplates.FindAsync(x => x.ProductTreeTemplateId == node.Id);
        // A root that no template points at marks nothing.
        if (template == null)
        {
            return;
        }
        foreach (var product in await _products.GetListAllByTemplateIdAsync(template.Id))
        {
            product.AddUpdateCode(state);
        }
    }
}
