/*
 * Stores a tool or material with its code, specification, count and unit, linked to an owning
 * entity by type name and id. Implementing IMultiTenant lets ABP's data filter restrict queries to
 * the current tenant. State is set only through the public constructor, because every setter is
 * protected, and the repository interface adds nothing to the generic one.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceAccessories;

/// <summary>A tool or material needed by the entity named by (EntityTypeName, EntityId), e.g. a list item.</summary>
public class DeviceAccessory : AggregateRoot<Guid>, IMultiTenant
{
    public virtual string Name { get; protected set; }
    public virtual string Code { get; protected set; }
    public virtual string Specification { get; protected set; }
    public virtual decimal Count { get; protected set; }
    public virtual string Unit { get; protected set; }
    public virtual string EntityTypeName { get; protected set; }
    /// <summary>
    /// The owner id is a string, so owners with non-Guid keys can be referenced.
    /// </summary>
    public virtual string EntityId { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }

    /// <summary>
    /// Parameterless and protected, for the ORM to use when it rebuilds entities from storage.
    /// </summary>
    protected DeviceAccessory()
    {
    }

    public DeviceAccessory(Guid id, string name, string code, string specification, decimal count, string unit,
        string entityTypeName, string entityId, Guid? tenantId) : base(id)
    {
        Name = name;
        Code = code;
        Specification = specification;
        Count = count;
        Unit = unit;
        EntityTypeName = entityTypeName;
        EntityId = entityId;
        TenantId = tenantId;
    }
}

/// <summary>
/// Adds no members; it gives the entity a repository type that can be injected.
/// </summary>
public interface IDeviceAccessoryRepository : IRepository<DeviceAccessory, Guid>
{
}
