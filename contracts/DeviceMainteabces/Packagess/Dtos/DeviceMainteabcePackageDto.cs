/*
 * Defines the shapes of a DeviceMainteabce package for IDeviceMainteabcePackageAppService.
 * DeviceMainteabcePackageDto is returned by the get, update and affirm calls, and GetListAsync
 * returns a page of them; each holds a state, a time window and per-device rows. The request DTO
 * feeds the filtered page. The update DTO sends per-device changes against a package named by id.
 * A package belongs to one DeviceMainteabce, whose DTO is nested in full next to its id.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Packagess.Dtos
{
    public class DeviceMainteabcePackageDto : EntityDto<Guid>
    {
        public Guid DeviceMainteabceId { get; set; }
        public DeviceMainteabceDto Mainteabce { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public DeviceMainteabcePackageState State { get; set; }
        /// <summary>
        /// Each device row has its own State and window, separate from the package's State,
        /// BeginTime and EndTime.
        /// </summary>
        public List<DeviceMainteabcePackageDeviceDto> Devices { get; set; }
    }

    public class DeviceMainteabcePackageDeviceDto
    {
        public Guid DeviceId { get; set; }
        public DeviceMainteabcePackageState State { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
        public string Group { get; set; }

        /// <summary>The plan detail's device fields (DeviceMainteabceDetail.GetDeviceInfo()).</summary>
        public Dictionary<string, object> DeviceInfos { get; set; }
    }

    /// <summary>The filter, unit, system type and model apply to the package's plan.</summary>
    public class DeviceMainteabcePackageRequestDto : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public DeviceMainteabcePackageState? State { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public Guid? SystemTypeId { get; set; }
        public Guid? DeviceInstanceModelId { get; set; }
    }

    public class DeviceMainteabcePackageUpdateDto
    {
        public Guid PackageId { get; set; }
        /// <summary>
        /// Starts as an empty list, so an update that names no devices carries an empty list rather
        /// than null.
        /// </summary>
        public List<DeviceMainteabcePackageDeviceUpdateDto> Devices { get; set; } = new();
    }

    public class DeviceMainteabcePackageDeviceUpdateDto
    {
        /// <summary>
        /// A row has no id of its own; DeviceId is the only value naming the device it changes.
        /// </summary>
        public Guid DeviceId { get; set; }

        /// <summary>Removes the device from the package.</summary>
        public bool IsDeleted { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
        public string Group { get; set; }
    }
}
