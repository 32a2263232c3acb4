/*
 * Two plain tenant-scoped lookup entities. Product categories have only a protected constructor
 * and public setters. Product levels are renamed only through SetName.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.Products;

/// <summary>产品类别</summary>
public class ProductCategory : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual string Name { get; set; }
    public virtual Guid? TenantId { get; set; }

    protected ProductCategory()
    {
    }
}

/// <summary>产品层级</summary>
public class ProductLevel : AggregateRoot<Guid>, IMultiTenant
{
    public virtual string Name { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }

    protected ProductLevel()
    {
    }

    public ProductLevel(Guid id, string name, Guid? tenantId) : base(id)
    {
        Name = name;
        TenantId = tenantId;
    }

    public virtual void SetName(string name) => Name = name;
}
