/*
 * Defines the link between a process instance and a business record of some AuditEntityType, and
 * the call that finds that link by instance id.
 */
using Jalrinix.DeviceManagement.Audits;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.ProcessInstances;

public class ProcessInstanceRelationDto : EntityDto<Guid>
{
    public Guid BusinessId { get; set; }
    public Guid InstaceId { get; set; }
    public AuditEntityType Type { get; set; }
}

public interface IProcessInstanceRelationAppService : IApplicationService
{
    /// <summary>The relation of the process instance, or null.</summary>
    Task<ProcessInstanceRelationDto> GetByInstanceIdAsync(Guid instanceId);
}
