using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.FailureModes;

/// <summary>失效模式 of an owner (EntityTypeName, EntityId), e.g. a template node or a product node.</summary>
public class FailureMode : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual string Name { get; protected set; }
    public virtual string Result { get; protected set; }
    public virtual string Code { get; protected set; }
    public virtual string EntityTypeName { get; protected set; }
    public virtual string EntityId { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }

    protected FailureMode()
    {
    }

    public FailureMode(Guid id, string name, string result, string code, string entityTypeName, string entityId, Guid? tenantId) : base(id)
    {
        EntityTypeName = entityTypeName;
        EntityId = entityId;
        TenantId = tenantId;
        Update(name, code, result);
    }

    public virtual void Update(string name, string code, string result)
    {
        Name = name;
        Code = code;
        Result = result;
    }
}

/// <summary>The kinds of owner a failure mode can have.</summary>
public enum FailureObject
{
    ProductTreeTemplate,
    ProductTree,
    /// <summary>The product tree node as its bill of parts: the same owner as ProductTree.</summary>
    备件清单 = ProductTree,
    TypeInstance,
    空间
}

public interface IFailureModeRepository : IRepository<FailureMode, Guid>
{
    Task<List<FailureMode>> GetListAllAsync(string entityTypeName, string entityId);
    Task<long> GetCountAsync(string entityTypeName, string entityId, string filter);
    Task<List<FailureMode>> GetListAsync(string entityTypeName, string entityId, string filter, string sorting, int maxResultCount, int skipCount);
}
