/*
 * Contract for recording an audit decision: AuditAsync takes the audited record's Id, an
 * AuditState result and a free-text remark.
 */
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.Audits
{
    public class AuditEntityDto
    {
        public Guid Id { get; set; }
        public AuditState Result { get; set; }
        public string Remark { get; set; }
    }

    public interface IAuditAppService : IApplicationService
    {
        Task AuditAsync(AuditEntityDto input);
    }
}
