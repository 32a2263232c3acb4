/*
 * Defines devices and device categories as tenant-scoped, fully audited aggregates, with their
 * repository contracts. A device's code and tenant change only through SetCode and SetTenantId.
 * Its name, category and supplier have public setters. Categories form a tree through ParentId.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.Devices;

/// <summary>设备</summary>
public class Device : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Code { get; protected set; }
    public virtual string Name { get; set; }
    public virtual Guid? CategoryId { get; set; }
    public virtual Guid? SupplierId { get; set; }

    public virtual void SetTenantId(Guid? tenantId)
    {
        TenantId = tenantId;
    }

    public virtual void SetCode(string code)
    {
        Code = code;
    }
}

/// <summary>设备类别</summary>
public class DeviceCategory : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }
    public virtual string Name { get; set; }
    public virtual Guid? ParentId { get; set; }
}

public interface IDeviceRepository : IRepository<Device, Guid>
{
}

public interface ICategoryRepository : IRepository<DeviceCategory, Guid>
{
    Task<long> GetCountAsync(string filterText, Guid? parentId);

    /// <summary>
    /// Note the order: maxResultCount comes before skipCount here, unlike the review repositories.
    /// </summary>
    Task<List<DeviceCategory>> GetListAsync(string filterText, Guid? parentId, string sorting, int maxResultCount, int skipCount);
}
