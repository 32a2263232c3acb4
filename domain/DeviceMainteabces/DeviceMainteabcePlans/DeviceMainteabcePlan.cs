/*
 * Defines a maintenance plan covering a period and the device lines it lists, as a multi-tenant,
 * fully audited aggregate with its lines as children. Lines are created through AddDevice, which
 * stamps each with the plan's Id and tenant, and edited through UpdateDevice, which finds the line
 * by device id. A line's own state and device review link change through its setters. Plan state,
 * publishing and period bounds each have their own setter. The two repository interfaces add
 * filtered, paged listing and matching counts for plans and for lines.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans
{
    /// <summary>维保计划: the devices to maintain in a period.</summary>
    public class DeviceMainteabcePlan : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual string Name { get; set; }
        public virtual DateTime BeginTime { get; protected set; }
        public virtual DateTime EndTime { get; protected set; }
        public virtual bool IsIntegralMaintenance { get; protected set; }
        public virtual string PartlyMaintenanceRemark { get; protected set; }
        public virtual DeviceMainteabcePlanState State { get; protected set; }
        /// <summary>
        /// Starts false and only Publish changes it, to true; no method of the class sets it back
        /// to false.
        /// </summary>
        public virtual bool IsPublish { get; protected set; }
        /// <summary>
        /// Declared as ICollection with a List behind it, so AddDevice appends in order and lines
        /// may repeat the same device.
        /// </summary>
        public virtual ICollection<DeviceMainteabcePlanDevice> Devices { get; protected set; } = new List<DeviceMainteabcePlanDevice>();

        protected DeviceMainteabcePlan()
        {
        }

        public DeviceMainteabcePlan(Guid id, string name, DateTime beginTime, DateTime endTime, bool isIntegralMaintenance,
            string partlyMaintenanceRemark, Guid? tenantId) : base(id)
        {
            Name = name;
            BeginTime = beginTime;
            EndTime = endTime;
            IsIntegralMaintenance = isIntegralMaintenance;
            PartlyMaintenanceRemark = partlyMaintenanceRemark;
            TenantId = tenantId;
        }

        /// <summary>
        /// The caller supplies the line id; the plan's own Id and TenantId are copied in, and no
        /// duplicate-device check is made, so UpdateDevice later edits only the first line with
        /// that device.
        /// </summary>
        public virtual void AddDevice(Guid id, Guid? deviceId, string deviceName, string deviceCode,
            Guid? manageOrganizationUnitId, string placeOfStorage, string workCenter, bool isMainteabce,
            Guid? topDeviceId = null, string remark = null)
        {
            Devices.Add(new DeviceMainteabcePlanDevice(id, Id, deviceId, deviceName, deviceCode, manageOrganizationUnitId,
                placeOfStorage, workCenter, isMainteabce, topDeviceId, remark, TenantId));
        }

        /// <summary>Changes the line of the given device.</summary>
        public virtual void UpdateDevice(Guid? deviceId, string deviceName, string deviceCode, Guid? manageOrganizationUnitId,
            string placeOfStorage, string workCenter, bool isMainteabce, string remark)
        {
            // First throws InvalidOperationException when no line has that device id; a null
            // deviceId matches the first line whose DeviceId is also null.
            Devices.First(x => x.DeviceId == deviceId).Update(deviceName, deviceCode, manageOrganizationUnitId,
                placeOfStorage, workCenter, isMainteabce, remark);
        }

        public virtual void SetBeginTime(DateTime beginTime) => BeginTime = beginTime;

        public virtual void SetEndTime(DateTime endTime) => EndTime = endTime;

        /// <summary>
        /// Any state may be set from any other; a new plan starts as Draft, the enum's zero value.
        /// </summary>
        public virtual void SetState(DeviceMainteabcePlanState state) => State = state;

        public virtual void Publish() => IsPublish = true;
    }

    /// <summary>A device line of a plan.</summary>
    public class DeviceMainteabcePlanDevice : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid DeviceMainteabcePlanId { get; protected set; }
        /// <summary>
        /// Navigation back to the owning plan alongside its id; the constructor sets only the id.
        /// </summary>
        public virtual DeviceMainteabcePlan DeviceMainteabcePlan { get; protected set; }
        public virtual Guid? DeviceId { get; protected set; }
        public virtual string DeviceName { get; protected set; }
        public virtual string DeviceCode { get; protected set; }
        public virtual Guid? ManageOrganizationUnitId { get; protected set; }

        /// <summary>A base-data id or plain text.</summary>
        public virtual string PlaceOfStorage { get; protected set; }

        /// <summary>A base-data id or plain text.</summary>
        public virtual string WorkCenter { get; protected set; }

        public virtual bool IsMainteabce { get; protected set; }

        /// <summary>The device whose maintenance covers this one, when it is not maintained itself.</summary>
        public virtual Guid? TopDeviceId { get; protected set; }

        public virtual string Remark { get; protected set; }
        /// <summary>
        /// Set only through SetReview and not by the constructor, so a new line has no review.
        /// </summary>
        public virtual Guid? DeviceReviewId { get; protected set; }
        /// <summary>
        /// Starts at NotStarted, the enum's zero value, since the constructor does not set it.
        /// </summary>
        public virtual DeviceMainteabcePlanDeviceState State { get; protected set; }

        protected DeviceMainteabcePlanDevice()
        {
        }

        public DeviceMainteabcePlanDevice(Guid id, Guid deviceMainteabcePlanId, Guid? deviceId, string deviceName,
            string deviceCode, Guid? manageOrganizationUnitId, string placeOfStorage, string workCenter, bool isMainteabce,
            Guid? topDeviceId, string remark, Guid? tenantId) : base(id)
        {
            DeviceMainteabcePlanId = deviceMainteabcePlanId;
            DeviceId = deviceId;
            TopDeviceId = topDeviceId;
            TenantId = tenantId;
            // Update leaves out DeviceId and TopDeviceId, so those stay as constructed; only the
            // names, organization unit, place, work center, maintenance flag and remark can
            // change.
            Update(deviceName, deviceCode, manageOrganizationUnitId, placeOfStorage, workCenter, isMainteabce, remark);
        }

        public virtual void Update(string deviceName, string deviceCode, Guid? manageOrganizationUnitId,
            string placeOfStorage, string workCenter, bool isMainteabce, string remark)
        {
            DeviceName = deviceName;
            DeviceCode = deviceCode;
            ManageOrganizationUnitId = manageOrganizationUnitId;
            PlaceOfStorage = placeOfStorage;
            WorkCenter = workCenter;
            IsMainteabce = isMainteabce;
            Remark = remark;
        }

        public virtual void SetReview(Guid? deviceReviewId) => DeviceReviewId = deviceReviewId;

        public virtual void SetState(DeviceMainteabcePlanDeviceState state) => State = state;
    }

    /// <summary>
    /// Draft, value 0, is the state of a newly constructed plan.
    /// </summary>
    public enum DeviceMainteabcePlanState
    {
        Draft = 0,
        Auditing = 1,
        Approving = 2,
        AuditPass = 3,
        AuditFail = 4
    }

    public enum DeviceMainteabcePlanDeviceState
    {
        NotStarted = 0,
        Check = 1,
        Finish = 2
    }

    public interface IDeviceMainteabcePlanRepository : IRepository<DeviceMainteabcePlan, Guid>
    {
        /// <summary>
        /// Takes the same filters as GetListAsync, without sorting and paging.
        /// </summary>
        Task<long> GetCountAsync(string filter, DateTime? beginTime, DateTime? endTime, bool? isPublish,
            DeviceMainteabcePlanState? state, List<Guid> ids);

        Task<List<DeviceMainteabcePlan>> GetListAsync(string filter, DateTime? beginTime, DateTime? endTime, bool? isPublish,
            DeviceMainteabcePlanState? state, List<Guid> ids, string sorting, int skipCount, int maxResultCount);
    }

    public interface IDeviceMainteabcePlanDeviceRepository : IRepository<DeviceMainteabcePlanDevice, Guid>
    {
        /// <summary>
        /// Shares its filters with the GetListAsync below, which adds sorting and paging.
        /// </summary>
        Task<long> GetCountAsync(string planFilter, DateTime? beginTime, DateTime? endTime, string planDeviceFilter,
            Guid? manageOrganizationUnitId, string placeOfStorage, string workCenter, DeviceMainteabcePlanDeviceState? state);

        Task<List<DeviceMainteabcePlanDevice>> GetListAsync(string planFilter, DateTime? beginTime, DateTime? endTime,
            string planDeviceFilter, Guid? manageOrganizationUnitId, string placeOfStorage, string workCenter,
            DeviceMainteabcePlanDeviceState? state, string sorting, int skipCount, int maxResultCount);
    }
}
