/*
 * Stores which process instance (InstaceId) belongs to which business record, tagged with an
 * AuditEntityType so that equal BusinessIds of different kinds stay apart. All values are fixed by
 * the constructor, and the repository adds nothing to ABP's generic one.
 */
using Jalrinix.DeviceManagement.Audits;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.ProcessInstances;

/// <summary>A business record and the approval process instance started for it.</summary>
public class ProcessInstanceRelation : AggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid BusinessId { get; protected set; }
    public virtual Guid InstaceId { get; protected set; }
    public virtual AuditEntityType Type { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }

    /// <summary>
    /// Parameterless constructor kept protected for the ORM to build instances when loading.
    /// </summary>
    protected ProcessInstanceRelation()
    {
    }

    public ProcessInstanceRelation(Guid id, Guid businessId, Guid instaceId, AuditEntityType type, Guid? tenantId) : base(id)
    {
        BusinessId = businessId;
        InstaceId = instaceId;
        Type = type;
        TenantId = tenantId;
    }
}

public interface IProcessInstanceRelationRepository : IRepository<ProcessInstanceRelation, Guid>
{
}
