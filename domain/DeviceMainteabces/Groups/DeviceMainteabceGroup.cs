/*
 * Defines a group of maintenance plans, its approval state and the repository queries for groups.
 * The group's plans are not stored with it; callers load them into DeviceMainteabces. The state
 * changes only through SetAuditState, and the enum's numeric order matters wherever states are
 * compared.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Groups
{
    /// <summary>A group of maintenance plans approved and dispatched together.</summary>
    public class DeviceMainteabceGroup : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual string Code { get; set; }
        public virtual string Name { get; set; }
        public virtual Guid? OrganizationUnitId { get; protected set; }
        /// <summary>
        /// Starts at WaitUpload (0), the enum default, since the constructor does not set it.
        /// </summary>
        public virtual DeviceMainteabceGroupState State { get; protected set; }

        /// <summary>Not stored: callers fill it with the plans whose DeviceMainteabceGroupId is this group.</summary>
        [NotMapped]
        public virtual List<DeviceMainteabce> DeviceMainteabces { get; protected set; } = new();

        protected DeviceMainteabceGroup()
        {
        }

        public DeviceMainteabceGroup(Guid id, string code, string name, Guid? organizationUnitId, Guid? tenantId) : base(id)
        {
            Code = code;
            Name = name;
            OrganizationUnitId = organizationUnitId;
            TenantId = tenantId;
        }

        /// <summary>
        /// Sets any state with no transition checks; the approval helper sets WaitUpload or Audited
        /// through here.
        /// </summary>
        public virtual void SetAuditState(DeviceMainteabceGroupState state) => State = state;
    }

    /// <summary>Ordered: a group can be dispatched from Audited on.</summary>
    public enum DeviceMainteabceGroupState
    {
        WaitUpload = 0,
        Reject = 1,
        Auditing = 2,
        Audited = 3,
        Released = 4
    }

    public interface IDeviceMainteabceGroupRepository : IRepository<DeviceMainteabceGroup, Guid>
    {
        Task<long> GetCountAsync(string filter, Guid? organizationUnitId, DeviceMainteabceGroupState? state, List<Guid> ids);

        Task<List<DeviceMainteabceGroup>> GetListAsync(string filter, Guid? organizationUnitId,
            DeviceMainteabceGroupState? state, List<Guid> ids, string sorting, int skipCount, int maxResultCount);
    }
}
