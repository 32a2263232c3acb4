/*
 * Holds the per-group result of a device review, with its risk rank name. It also holds the key
 * under which the result owns list data: the class's full type name plus the result id as text.
 * Three further entity types declare no members of their own beyond what Entity<Guid> gives them.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceReviews
{
    /// <summary>The review result of one part/system (Group) of the device; it owns one SOP list keyed by (EntityTypeName, GetEntityId()).</summary>
    public class DeviceReviewResult : Entity<Guid>, IMultiTenant
    {
        /// <summary>
        /// Taken from the class's full name, so moving or renaming the class changes the key, and
        /// lists already stored under the old key would no longer match it.
        /// </summary>
        public static string EntityTypeName => typeof(DeviceReviewResult).FullName;

        public virtual Guid DeviceReviewId { get; protected set; }
        public virtual string Group { get; protected set; }
        public virtual Guid? GroupId { get; protected set; }
        public virtual Guid? DeviceId { get; protected set; }
        public virtual string DeviceName { get; protected set; }

        /// <summary>The grading: the risk rank's name (高风险, 中风险, 低风险).</summary>
        public virtual string RiskRankName { get; protected set; }
        public virtual Guid? TenantId { get; protected set; }

        protected DeviceReviewResult()
        {
        }

        public DeviceReviewResult(Guid id, Guid deviceReviewId, string group, Guid? groupId, Guid? deviceId, string deviceName,
            string grading, Guid? tenantId) : base(id)
        {
            DeviceReviewId = deviceReviewId;
            Group = group;
            GroupId = groupId;
            DeviceId = deviceId;
            DeviceName = deviceName;
            // The constructor's grading argument and SetGrading both write into RiskRankName.
            RiskRankName = grading;
            TenantId = tenantId;
        }

        public virtual void SetGrading(string grading)
        {
            RiskRankName = grading;
        }

        /// <summary>
        /// Guid.ToString() with no format gives the 36-character hyphenated form (8-4-4-4-12 hex
        /// digits), which has to match the EntityId text the lists are stored under.
        /// </summary>
        public virtual string GetEntityId() => Id.ToString();
    }

    /// <summary>评审人员</summary>
    public class DeviceReviewUser : Entity<Guid>
    {
    }

    /// <summary>回顾范围</summary>
    public class DeviceReviewScope : Entity<Guid>
    {
    }

    /// <summary>回顾审计日志</summary>
    public class DeviceReviewAuditLogging : Entity<Guid>
    {
    }
}
