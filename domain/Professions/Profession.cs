/*
 * A trade name held per tenant, set at construction and changed only through SetName.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.Professions;

/// <summary>工种</summary>
public class Profession : AggregateRoot<Guid>, IMultiTenant
{
    public virtual string Name { get; protected set; }

    public virtual Guid? TenantId { get; protected set; }

    protected Profession()
    {
    }

    public Profession(Guid id, string name, Guid? tenantId) : base(id)
    {
        Name = name;
        TenantId = tenantId;
    }

    public virtual void SetName(string name)
    {
        Name = name;
    }
}
