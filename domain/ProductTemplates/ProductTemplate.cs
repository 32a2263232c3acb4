/*
 * Defines the product template aggregate, its tree of nodes and each node's optional device
 * versions, with the repositories that load them. A ProductTemplate points at a root
 * ProductTreeTemplate, and nodes link upward by ParentId, so the repository's GetWithChildrenAsync
 * rebuilds a tree that ProductTemplateManager then copies into product trees. Constructors set the
 * identity-like fields once and pass the editable fields to Update, so later edits cannot move a
 * template to another tree or tenant, or move a node to another parent.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.ProductTemplates;

/// <summary>产品模板 (产品体): its tree of ProductTreeTemplate nodes starts at ProductTreeTemplateId.</summary>
public class ProductTemplate : AggregateRoot<Guid>, IMultiTenant
{
    public virtual string ProductName { get; protected set; }
    public virtual string ProductNumber { get; protected set; }
    public virtual string ProductVersion { get; protected set; }
    public virtual string PositionNumber { get; protected set; }
    public virtual Guid ProductTreeTemplateId { get; protected set; }
    public virtual string ProductType { get; protected set; }
    public virtual Guid? ManufacturerId { get; protected set; }
    public virtual Guid? ProductCategoryId { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }

    protected ProductTemplate()
    {
    }

    public ProductTemplate(Guid id, string productName, string productNumber, string productVersion, string positionNumber, Guid productTreeTemplateId,
        string productType, Guid? manufacturerId, Guid? productCategoryId, Guid? tenantId) : base(id)
    {
        // Only the tree root, manufacturer and tenant are set here; Update is never given these
        // three, so they stay as created.
        ProductTreeTemplateId = productTreeTemplateId;
        ManufacturerId = manufacturerId;
        TenantId = tenantId;
        Update(productName, productNumber, productVersion, positionNumber, productType, productCategoryId);
    }

    public virtual void SetProductName(string productName) => ProductName = productName;

    /// <summary>
    /// Overwrites all six editable fields at once, so a caller changing one field must pass the
    /// current values of the others; nulls are stored as given.
    /// </summary>
    public virtual void Update(string productName, string productNumber, string productVersion, string positionNumber, string productType, Guid? productCategoryId)
    {
        ProductName = productName;
        ProductNumber = productNumber;
        ProductVersion = productVersion;
        PositionNumber = positionNumber;
        ProductType = productType;
        ProductCategoryId = productCategoryId;
    }
}

/// <summary>模板树节点</summary>
public class ProductTreeTemplate : AggregateRoot<Guid>, IMultiTenant
{
    /// <summary>EntityTypeName of the nodes' SOP lists and failure modes.</summary>
    public static readonly string FullTypeName = typeof(ProductTreeTemplate).FullName;

    public virtual string NodeName { get; protected set; }
    public virtual string Function { get; protected set; }
    public virtual string PositionNumber { get; protected set; }
    public virtual int NodeNumber { get; protected set; }
    public virtual string Level { get; protected set; }
    public virtual string Profession { get; protected set; }
    public virtual string DeviceSpecAskFor { get; protected set; }
    public virtual string Code { get; protected set; }
    public virtual int SortNum { get; protected set; }
    public virtual Guid? ParentId { get; protected set; }
    public virtual Guid? ManufacturerId { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }
    /// <summary>
    /// Initialised empty, so it is non-null before any versions are set; SetAccessoriesVersion
    /// replaces it as a whole.
    /// </summary>
    public virtual ICollection<OptionalDeviceVersionTemplate> OptionalDeviceVersionTemplates { get; protected set; } = new List<OptionalDeviceVersionTemplate>();

    protected ProductTreeTemplate()
    {
    }

    public ProductTreeTemplate(Guid id, string nodeName, string function, string positionNumber, int nodeNumber, string level, string profession,
        string deviceSpecAskFor, string code, int sortNum, Guid? parentId, Guid? manufacturerId, Guid? tenantId) : base(id)
    {
        // Code, ParentId and TenantId are set only here; Update leaves them alone, so a node keeps
        // its place in the tree and its code.
        Code = code;
        ParentId = parentId;
        TenantId = tenantId;
        Update(nodeName, function, positionNumber, nodeNumber, sortNum, level, profession, deviceSpecAskFor, manufacturerId);
    }

    public virtual void SetNodeName(string nodeName) => NodeName = nodeName;

    /// <summary>
    /// Parameter order differs from the constructor's: here sortNum follows nodeNumber, while the
    /// constructor puts it after code. Every listed field is overwritten, including ManufacturerId.
    /// </summary>
    public virtual void Update(string nodeName, string function, string positionNumber, int nodeNumber, int sortNum, string level, string profession,
        string deviceSpecAskFor, Guid? manufacturerId)
    {
        NodeName = nodeName;
        Function = function;
        PositionNumber = positionNumber;
        NodeNumber = nodeNumber;
        SortNum = sortNum;
        Level = level;
        Profession = profession;
        DeviceSpecAskFor = deviceSpecAskFor;
        ManufacturerId = manufacturerId;
    }

    /// <summary>
    /// Clears and refills the collection rather than merging, so the list passed in becomes the
    /// node's whole set; an empty list removes all versions.
    /// </summary>
    public virtual void SetAccessoriesVersion(List<OptionalDeviceVersionTemplate> versions)
    {
        OptionalDeviceVersionTemplates.Clear();
        versions.ForEach(OptionalDeviceVersionTemplates.Add);
    }

    /// <summary>
    /// String form of Id, used where other records refer to a node by entity id together with
    /// FullTypeName.
    /// </summary>
    public virtual string GetEntityId() => Id.ToString();
}

/// <summary>
/// A device name, brand and version allowed at a template node; ProductTemplateManager copies each
/// one into an OptionalDeviceVersion with a fresh id on the new product node.
/// </summary>
public class OptionalDeviceVersionTemplate : Entity<Guid>
{
    public virtual string DeviceName { get; protected set; }
    public virtual string DeviceBrand { get; protected set; }
    public virtual string DeviceVersion { get; protected set; }
    public virtual Guid ProductTreeTemplateId { get; protected set; }

    protected OptionalDeviceVersionTemplate()
    {
    }

    public OptionalDeviceVersionTemplate(Guid id, string deviceName, string deviceBrand, string deviceVersion, Guid productTreeTemplateId) : base(id)
    {
        DeviceName = deviceName;
        DeviceBrand = deviceBrand;
        DeviceVersion = deviceVersion;
        ProductTreeTemplateId = productTreeTemplateId;
    }
}

public interface IProductTemplateRepository : IRepository<ProductTemplate, Guid>
{
    /// <summary>
    /// Templates whose ids are in the given list.
    /// </summary>
    Task<List<ProductTemplate>> GetListAsync(List<Guid> ids);

    /// <summary>
    /// Count and page use the same filter, so together they give a paged list and its total.
    /// </summary>
    Task<int> GetCountAsync(string filter);

    Task<List<ProductTemplate>> GetListAsync(string filter, int skipCount, int maxResultCount);
}

public interface IProductTreeTemplateRepository : IRepository<ProductTreeTemplate, Guid>
{
    /// <summary>The node first, then all its descendants, parents before children.</summary>
    Task<List<ProductTreeTemplate>> GetWithChildrenAsync(Guid id, bool includeDetails = true);

    /// <summary>
    /// Direct children only, unlike GetWithChildrenAsync, which also returns the node itself and
    /// all deeper descendants.
    /// </summary>
    Task<List<ProductTreeTemplate>> GetListByParentIdAsync(Guid parentId);
}
