/*
 * Holds a supplier's name, alias, city, address, contact, email, abroad flag and description, all
 * with public setters. It gets soft-delete and audit fields from its base class and carries a
 * tenant id.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.Suppliers;

/// <summary>供应商</summary>
public class Supplier : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }
    public virtual string Name { get; set; }
    public virtual string Alias { get; set; }
    public virtual string City { get; set; }
    public virtual string Address { get; set; }
    public virtual string Contact { get; set; }
    public virtual string Email { get; set; }
    public virtual bool? IsAbroad { get; set; }
    public virtual string Description { get; set; }
}
