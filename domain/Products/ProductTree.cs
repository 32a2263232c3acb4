/*
 * Holds the product tree node aggregate and its two child collections: the asset codes bound to
 * the node and the device versions allowed on it. Nodes link by ParentId. A node copied from a
 * template records the template node in FromProductTreeId and keeps its Code. Ids round-trip as
 * strings through GetEntityId and GetIdFromEntityId for records that refer to a node by
 * ExtendPropertyBusinessType and id.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.Products;

/// <summary>产品树节点；FromProductTreeId is the template node it was copied from.</summary>
public class ProductTree : AggregateRoot<Guid>, IMultiTenant
{
    /// <summary>EntityTypeName of the nodes' SOP lists, failure modes and extend properties.</summary>
    public static readonly string ExtendPropertyBusinessType = typeof(ProductTree).FullName;

    public virtual string NodeName { get; set; }
    public virtual Guid? ParentId { get; set; }
    /// <summary>
    /// Code has a protected setter and changes only through the constructor or SetCode, unlike the
    /// public name and parent fields.
    /// </summary>
    public virtual string Code { get; protected set; }
    public virtual string ProductNumber { get; set; }
    public virtual string PositionNumber { get; set; }
    public virtual Guid? ProductCategoryId { get; set; }
    public virtual Guid? FromProductTreeId { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }
    public virtual ICollection<ProductTreeAsset> ProductTreeAssets { get; protected set; } = new List<ProductTreeAsset>();
    public virtual ICollection<OptionalDeviceVersion> OptionalDeviceVersions { get; protected set; } = new List<OptionalDeviceVersion>();

    protected ProductTree()
    {
    }

    public ProductTree(Guid id, string nodeName, string code, string positionNumber, Guid? parentId, Guid? fromProductTreeId, Guid? tenantId) : base(id)
    {
        NodeName = nodeName;
        Code = code;
        PositionNumber = positionNumber;
        ParentId = parentId;
        FromProductTreeId = fromProductTreeId;
        TenantId = tenantId;
    }

    /// <summary>
    /// Replaces the entity id; assets added earlier keep the old id in ProductTreeId, because each
    /// one took Id at the time it was added.
    /// </summary>
    public virtual void SetId(Guid id) => Id = id;

    public virtual void SetCode(string code) => Code = code;

    public virtual void SetTenantId(Guid? tenantId) => TenantId = tenantId;

    /// <summary>
    /// Replaces the whole set rather than merging; an empty list clears it.
    /// </summary>
    public virtual void SetAccessoriesVersion(List<OptionalDeviceVersion> versions)
    {
        OptionalDeviceVersions.Clear();
        versions.ForEach(OptionalDeviceVersions.Add);
    }

    public virtual void AddAsset(string assetCode)
    {
        // Skips a code that is already bound here, keeping codes unique per node as the composite
        // key of ProductTreeAsset requires.
        if (ProductTreeAssets.All(x => x.AssetCode != assetCode))
        {
            ProductTreeAssets.Add(new ProductTreeAsset(Id, assetCode));
        }
    }

    public virtual void RemoveAsset(string assetCode)
    {
        // ToList takes a snapshot first, because removing from a list while enumerating it would
        // throw.
        foreach (var asset in ProductTreeAssets.Where(x => x.AssetCode == assetCode).ToList())
        {
            ProductTreeAssets.Remove(asset);
        }
    }

    /// <summary>The product whose root this node is.</summary>
    public virtual Product ToProduct(Guid id) => new Product(id, NodeName, null, Id, TenantId);

    public virtual string GetEntityId() => Id.ToString();

    /// <summary>
    /// Inverse of GetEntityId; Guid.Parse throws FormatException for a string that is not a GUID.
    /// </summary>
    public static Guid GetIdFromEntityId(string entityId) => Guid.Parse(entityId);
}

/// <summary>An asset (by code) bound to a node.</summary>
public class ProductTreeAsset : Entity
{
    public virtual Guid ProductTreeId { get; protected set; }
    public virtual string AssetCode { get; protected set; }

    protected ProductTreeAsset()
    {
    }

    public ProductTreeAsset(Guid productTreeId, string assetCode)
    {
        ProductTreeId = productTreeId;
        AssetCode = assetCode;
    }

    /// <summary>
    /// Identity is the pair of node id and asset code, so the entity has no separate id.
    /// </summary>
    public override object[] GetKeys() => new object[] { ProductTreeId, AssetCode };
}

/// <summary>可选设备型号 of a node.</summary>
public class OptionalDeviceVersion : Entity<Guid>
{
    public virtual string DeviceName { get; protected set; }
    public virtual string DeviceBrand { get; protected set; }
    public virtual string DeviceVersion { get; protected set; }
    /// <summary>
    /// The node this version belongs to; ProductTemplateManager sets it to the new node's id when
    /// copying.
    /// </summary>
    public virtual Guid ProductTreeId { get; protected set; }

    protected OptionalDeviceVersion()
    {
    }

    public OptionalDeviceVersion(Guid id, string deviceName, string deviceBrand, string deviceVersion, Guid productTreeId) : base(id)
    {
        DeviceName = deviceName;
        DeviceBrand = deviceBrand;
        DeviceVersion = deviceVersion;
        ProductTreeId = productTreeId;
    }
}
