using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>设备维护单</summary>
    public class DeviceMainteabce : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }

        /// <summary>The department that owns the record; null when it has none.</summary>
        public virtual Guid? OrganizationUnitId { get; protected set; }

        protected DeviceMainteabce()
        {
        }

        public virtual void SetOrganizationUnitId(Guid? organizationUnitId)
        {
            OrganizationUnitId = organizationUnitId;
        }
    }
}
