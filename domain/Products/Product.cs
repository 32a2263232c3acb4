/*
 * A product is the root record of a product tree, optionally tied to the template it was made
 * from. It keeps a list of the template changes it has not yet taken up.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.Products;

/// <summary>产品：一棵产品树的根；从模板生成的产品记着模板。</summary>
public class Product : AggregateRoot<Guid>, IMultiTenant
{
    public virtual string ProductName { get; set; }
    public virtual Guid? ProductTemplateId { get; protected set; }
    /// <summary>The root node of the product's tree.</summary>
    public virtual Guid? TreeId { get; protected set; }
    /// <summary>The template changes not yet synced, as comma-separated ProductUpdateState names.</summary>
    public virtual string UpdateCode { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }

    protected Product()
    {
    }

    public Product(Guid id, string productName, Guid? productTemplateId, Guid? treeId, Guid? tenantId) : base(id)
    {
        ProductName = productName;
        ProductTemplateId = productTemplateId;
        TreeId = treeId;
        TenantId = tenantId;
    }

    public virtual void SetProductName(string productName)
    {
        ProductName = productName;
    }

    /// <summary>
    /// Splits on commas and parses each name, so a null or empty UpdateCode gives an empty list,
    /// while an unknown name makes Enum.Parse throw.
    /// </summary>
    public virtual List<ProductUpdateState> GetUpdateCode()
        => (UpdateCode ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<ProductUpdateState>).ToList();

    /// <summary>
    /// Adds a state only once and keeps the earlier order. From "FMECA", adding ChangeProduct gives
    /// "FMECA,ChangeProduct", and adding FMECA again changes nothing.
    /// </summary>
    public virtual void AddUpdateCode(ProductUpdateState state)
    {
        var states = GetUpdateCode();
        if (!states.Contains(state))
        {
            states.Add(state);
            UpdateCode = string.Join(",", states);
        }
    }
}

/// <summary>What a product lacks of its template.</summary>
public enum ProductUpdateState
{
    处置措施,
    FMECA,
    ChangeProduct
}
