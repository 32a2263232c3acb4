/*
 * Defines the device review aggregate: a tenant-scoped snapshot of a device's name, code, position
 * and organization unit, plus a state, a review period and a collection of per-group results. A
 * review is created with IsDraft true. Publish clears that flag and, only when asked, queues a
 * local event that carries the review itself. State and IsDraft change through separate methods,
 * so publishing leaves State as it was, and SetState leaves IsDraft alone.
 */
using System.Collections.ObjectModel;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceReviews
{
    /// <summary>设备回顾</summary>
    public class DeviceReview : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid DeviceId { get; protected set; }
        public virtual string DeviceName { get; protected set; }
        public virtual string DeviceCode { get; protected set; }
        public virtual string DevicePosition { get; protected set; }
        public virtual string DeviceOrganizationUnit { get; protected set; }
        public virtual DeviceReviewState State { get; protected set; }
        /// <summary>
        /// Either constructor leaves a new review as a draft. Only Publish sets this to false, and
        /// nothing in this class sets it back.
        /// </summary>
        public virtual bool IsDraft { get; protected set; } = true;
        public virtual DateTime BeginTime { get; protected set; }
        public virtual DateTime EndTime { get; protected set; }

        /// <summary>The maintenance scheme made from this review, if any.</summary>
        public virtual Guid? DeviceMainteabceId { get; set; }

        /// <summary>
        /// Starts as an empty collection, so results can be added without a null check.
        /// </summary>
        public virtual ICollection<DeviceReviewResult> DeviceReviewResults { get; protected set; } = new Collection<DeviceReviewResult>();

        protected DeviceReview()
        {
        }

        /// <summary>
        /// BeginTime and EndTime stay at DateTime.MinValue until SetReviewTime is called, and
        /// IsDraft stays true.
        /// </summary>
        public DeviceReview(Guid id, Guid deviceId, string deviceName, string deviceCode, string devicePosition,
            string deviceOrganizationUnit, DeviceReviewState state, Guid? tenantId) : base(id)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
            DeviceCode = deviceCode;
            DevicePosition = devicePosition;
            DeviceOrganizationUnit = deviceOrganizationUnit;
            State = state;
            TenantId = tenantId;
        }

        public virtual void SetReviewTime(DateTime beginTime, DateTime endTime)
        {
            BeginTime = beginTime;
            EndTime = endTime;
        }

        public virtual void SetState(DeviceReviewState state)
        {
            State = state;
        }

        /// <summary>Ends the draft; for a review that needs maintenance it raises DeviceReviewPublishEventData, which queues making the maintenance scheme.</summary>
        public virtual void Publish(bool forMainteabce = false)
        {
            IsDraft = false;
            if (forMainteabce)
            {
                // The event holds a reference to this instance, and ABP publishes an aggregate's
                // local events when it is saved. Calling Publish(true) twice queues two events.
                AddLocalEvent(new DeviceReviewPublishEventData { Entity = this });
            }
        }
    }

    public class DeviceReviewPublishEventData
    {
        public DeviceReview Entity { get; set; }
    }

    public enum DeviceReviewState
    {
        Draft,
        Effective,
        Cancellation,
        /// <summary>
        /// Alias with the same value, 1, as Effective. The values 0 to 2 are Draft, Effective and
        /// Cancellation, so a stored 1 can be read under either name.
        /// </summary>
        已确认 = Effective
    }
}
