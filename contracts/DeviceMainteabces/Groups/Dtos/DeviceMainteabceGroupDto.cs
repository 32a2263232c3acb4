/*
 * Maintenance groups: coded, named sets of maintenance records under an organization unit, with a
 * state. Create and update take member ids as lists that start empty, and only create sets the
 * organization unit. The dispatch input lists, for one group, each member's new time window and
 * its IsDispatch flag.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Groups.Dtos
{
    public class DeviceMainteabceGroupDto : EntityDto<Guid>
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DeviceMainteabceGroupState State { get; set; }
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// The read shape nests full DeviceMainteabceDto objects, while the inputs carry only their
        /// ids.
        /// </summary>
        public List<DeviceMainteabceDto> DeviceMainteabces { get; set; }
    }

    public class DeviceMainteabceGroupCreateDto
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public List<Guid> DeviceMainteabceIds { get; set; } = new();
    }

    public class DeviceMainteabceGroupUpdateDto
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public List<Guid> DeviceMainteabceIds { get; set; } = new();
    }

    public class GetDeviceMainteabceGroupListDto : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DeviceMainteabceGroupState? State { get; set; }
    }

    public class EditTimesAndDispatchDto
    {
        /// <summary>
        /// The group id travels inside the body, since DispatchAsync takes this DTO alone.
        /// </summary>
        public Guid DeviceMainteabceGroupId { get; set; }
        public List<DeviceMainteabceIdWithTimesDto> DeviceMainteabceIdWithTimes { get; set; } = new();
    }

    public class DeviceMainteabceIdWithTimesDto
    {
        public Guid DeviceMainteabceId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }

        /// <summary>Issue the item's work order now.</summary>
        public bool IsDispatch { get; set; }
    }
}
