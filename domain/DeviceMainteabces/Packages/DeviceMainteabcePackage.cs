/*
 * Models a package of one maintenance plan's devices to be handled within a begin to end period,
 * with a state for each device and one for the package. Devices are owned entities keyed by
 * package id and device id. Device states change through UpdateDeviceState, which then recomputes
 * the package state with SyncState; RemoveDevice and UpdateDevice leave the package state
 * unchanged. The state enum gives several names to one step, and SyncState relies on its numeric
 * order.
 */
using System.ComponentModel;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Packages
{
    /// <summary>任务包: the devices of a plan to maintain in one period.</summary>
    public class DeviceMainteabcePackage : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid DeviceMainteabceId { get; protected set; }
        public virtual DeviceMainteabce Mainteabce { get; protected set; }
        public virtual DateTime BeginTime { get; protected set; }
        public virtual DateTime EndTime { get; protected set; }
        public virtual DeviceMainteabcePackageState State { get; protected set; }
        public virtual List<DeviceMainteabcePackageDevice> Devices { get; protected set; } = new();

        protected DeviceMainteabcePackage()
        {
        }

        public DeviceMainteabcePackage(Guid id, Guid deviceMainteabceId, DateTime beginTime, DateTime endTime, Guid? tenantId)
            : base(id)
        {
            DeviceMainteabceId = deviceMainteabceId;
            BeginTime = beginTime;
            EndTime = endTime;
            TenantId = tenantId;
        }

        /// <summary>
        /// Removes every entry for the device; an unknown id removes nothing.
        /// </summary>
        public virtual void RemoveDevice(Guid deviceId) => Devices.RemoveAll(x => x.DeviceId == deviceId);

        public virtual void UpdateDevice(Guid deviceId, DateTime begin, DateTime end, string group)
        {
            // First throws when the device is not in the package.
            Devices.First(x => x.DeviceId == deviceId).Update(begin, end, group);
        }

        public virtual void UpdateDeviceState(Guid deviceId, DeviceMainteabcePackageState state)
        {
            Devices.First(x => x.DeviceId == deviceId).SetState(state);
            // The package state is recomputed after each device state change.
            SyncState();
        }

        /// <summary>
        /// The package takes the lowest state of its devices that are not voided; while some are
        /// still waiting and others run, it is Working. Without such devices it keeps its state.
        /// </summary>
        public virtual void SyncState()
        {
            // Voided devices (value 5) are left out: otherwise one voided device beside devices at
            // 0 would give min 0 and max 5, making the package Working.
            var states = Devices.Where(x => x.State != DeviceMainteabcePackageState.已作废).Select(x => x.State).ToList();
            // When all devices are voided, or there are none, the package keeps its state rather
            // than becoming voided.
            if (states.Count == 0)
            {
                return;
            }
            var min = states.Min();
            // For example, device states 1 and 3 give min 1, below Working, and max 3, so the
            // package is Working (2); states 3 and 4 give Completed (3); states 0 and 1 give 0.
            State = min < DeviceMainteabcePackageState.Working && states.Max() >= DeviceMainteabcePackageState.Working
                ? DeviceMainteabcePackageState.Working
                : min;
        }
    }

    public class DeviceMainteabcePackageDevice : Entity
    {
        public virtual Guid DeviceMainteabcePackageId { get; protected set; }
        public virtual Guid DeviceId { get; protected set; }
        public virtual DeviceMainteabcePackageState State { get; protected set; }
        public virtual DateTime Begin { get; protected set; }
        public virtual DateTime End { get; protected set; }
        public virtual string Group { get; protected set; }

        protected DeviceMainteabcePackageDevice()
        {
        }

        public DeviceMainteabcePackageDevice(Guid packageId, Guid deviceId, DateTime begin, DateTime end, string group)
        {
            DeviceMainteabcePackageId = packageId;
            DeviceId = deviceId;
            // The constructor reuses Update so that times and group are set the same way on both
            // paths; State starts at 0.
            Update(begin, end, group);
        }

        public virtual void Update(DateTime begin, DateTime end, string group)
        {
            Begin = begin;
            End = end;
            Group = group;
        }

        public virtual void SetState(DeviceMainteabcePackageState state) => State = state;

        /// <summary>
        /// Composite key of package id and device id.
        /// </summary>
        public override object[] GetKeys() => new object[] { DeviceMainteabcePackageId, DeviceId };
    }

    /// <summary>Ordered; the daily (English), package and calendar (Chinese) names of one step share its value.</summary>
    public enum DeviceMainteabcePackageState
    {
        /// <summary>
        /// Aliases share their values, so turning a value into text yields one of its names, not
        /// necessarily the one written in code; Description holds the display text of each step.
        /// </summary>
        [Description("未下发")] 未下发 = 0,
        [Description("未下发")] Draft = 未下发,
        [Description("未下发")] 未生成 = 未下发,
        [Description("未执行")] 未执行 = 1,
        [Description("未执行")] Affirmed = 未执行,
        [Description("未执行")] 生成任务 = 未执行,
        [Description("执行中")] 执行中 = 2,
        [Description("执行中")] Working = 执行中,
        [Description("执行中")] 进入设备 = 执行中,
        [Description("执行完成")] 执行完成 = 3,
        [Description("执行完成")] Completed = 执行完成,
        [Description("执行完成")] 离开设备 = 执行完成,
        [Description("已审核")] 已审核 = 4,
        [Description("已审核")] Finish = 已审核,
        [Description("已审核")] 完成 = 已审核,
        /// <summary>
        /// 已作废 has no alias and is the highest value, so SyncState drops it before taking Min and
        /// Max.
        /// </summary>
        [Description("已作废")] 已作废 = 5
    }
}
