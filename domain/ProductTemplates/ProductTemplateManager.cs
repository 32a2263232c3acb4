/*
 * Turns a template tree into product tree nodes. Both public methods load a template node with its
 * descendants, pass them through Copy and insert the copies. CopyToProductAsync also renames the
 * root and creates the Product that points at it. CopySubTreesAsync hangs the copied subtree under
 * an existing product node. Copy depends on the repository listing parents before children.
 */
using Jalrinix.DeviceManagement.Products;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;

namespace Jalrinix.DeviceManagement.ProductTemplates;

public interface IProductTemplateManager
{
    /// <summary>A new product named <paramref name="name"/> with a copy of the template's tree.</summary>
    Task<Product> CopyToProductAsync(ProductTemplate productTemplate, string name);

    /// <summary>Copies the template node and its subtree under the product node.</summary>
    Task CopySubTreesAsync(Guid productTreeTemplateId, Guid productTreeParentId);
}

public class ProductTemplateManager : IProductTemplateManager, ITransientDependency
{
    private readonly IProductRepository _products;
    private readonly IProductTreeRepository _productTrees;
    private readonly IProductTreeTemplateRepository _productTreeTemplates;
    private readonly IGuidGenerator _guidGenerator;

    public ProductTemplateManager(IProductRepository products, IProductTreeRepository productTrees, IProductTreeTemplateRepository productTreeTemplates,
        IGuidGenerator guidGenerator)
    {
        _products = products;
        _productTrees = productTrees;
        _productTreeTemplates = productTreeTemplates;
        _guidGenerator = guidGenerator;
    }

    public async Task<Product> CopyToProductAsync(ProductTemplate productTemplate, string name)
    {
        // The root's own ParentId is replaced by the argument, here null, so the copy becomes a
        // standalone root. trees[0] is that root, and indexing it throws if nothing was loaded.
        var trees = Copy(await _productTreeTemplates.GetWithChildrenAsync(productTemplate.ProductTreeTemplateId), null);
        trees[0].NodeName = name;
        trees[0].ProductNumber = productTemplate.ProductNumber;
        // Nodes are inserted before the product so that the product's TreeId refers to a root that
        // is already stored.
        await _productTrees.InsertManyAsync(trees);
        return await _products.InsertAsync(new Product(_guidGenerator.Create(), name, productTemplate.Id, trees[0].Id, productTemplate.TenantId));
    }

    public async Task CopySubTreesAsync(Guid productTreeTemplateId, Guid productTreeParentId)
        => await _productTrees.InsertManyAsync(Copy(await _productTreeTemplates.GetWithChildrenAsync(productTreeTemplateId), productTreeParentId));

    /// <summary>Copies of the nodes (parents listed first) with new ids; codes and accessory versions are kept.</summary>
    private List<ProductTree> Copy(List<ProductTreeTemplate> nodes, Guid? parentId)
    {
        // Maps each template node id to the id of its copy, filled in as nodes are visited.
        var ids = new Dictionary<Guid, Guid>();
        var trees = new List<ProductTree>();
        foreach (var node in nodes)
        {
            ids[node.Id] = _guidGenerator.Create();
            // A parent that has already been copied supplies the new parent id; otherwise, as for
            // the first node, parentId is used. Example: root A with child B gives a' under
            // parentId and b' under a'. A child listed before its parent would land under parentId
            // instead.
            var tree = new ProductTree(ids[node.Id], node.NodeName, node.Code, node.PositionNumber,
                node.ParentId.HasValue && ids.TryGetValue(node.ParentId.Value, out var copiedParentId) ? copiedParentId : parentId, node.Id, node.TenantId);
            tree.SetAccessoriesVersion(node.OptionalDeviceVersionTemplates
                .Select(x => new OptionalDeviceVersion(_guidGenerator.Create(), x.DeviceName, x.DeviceBrand, x.DeviceVersion, tree.Id)).ToList());
            trees.Add(tree);
        }
        return trees;
    }
}
