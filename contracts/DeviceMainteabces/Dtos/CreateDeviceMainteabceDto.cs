/*
 * Inputs for maintenance records and their device lines. A create input names the record, its
 * organization unit, system type, device model and time strategy, and lists devices, each with its
 * own time window and group text, plus SOP steps as pairs of list and item ids; the update call
 * reuses this shape. The other types dispatch over a time window, filter the record list, change
 * one detail's Sort, page one record's details and bind articles.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Dtos
{
    public class CreateDeviceMainteabceDto
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public string Description { get; set; }
        public Guid? SystemTypeId { get; set; }
        public string SystemTypeName { get; set; }
        public Guid? DeviceInstanceModelId { get; set; }
        public string DeviceInstanceModelName { get; set; }
        public Guid? TimeStrategyId { get; set; }
        /// <summary>
        /// Devices and Sops start as empty lists, so a body that omits them yields empty
        /// collections rather than null.
        /// </summary>
        public List<CreateDeviceMainteabceDetailDto> Devices { get; set; } = new();
        public List<CreateDeviceMainteabceSopDto> Sops { get; set; } = new();
    }

    public class CreateDeviceMainteabceDetailDto
    {
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceCode { get; set; }
        public string DevicePosition { get; set; }
        public string DeviceOrganizationUnit { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
        public string Group { get; set; }
    }

    public class CreateDeviceMainteabceSopDto
    {
        public Guid SopListId { get; set; }
        public Guid SopListItemId { get; set; }
    }

    public class DispatchDeviceMainteabceDto
    {
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class GetDeviceMainteabceInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public Guid? SystemTypeId { get; set; }
        public Guid? DeviceInstanceModelId { get; set; }
        public DeviceMainteabceType? Type { get; set; }
        public Audits.AuditState? AuditState { get; set; }
        public bool? HasGroupId { get; set; }
        public Guid? DeviceMainteabceGroupId { get; set; }
        public string DevicePosition { get; set; }
        public string DeviceOrganizationUnit { get; set; }
    }

    public class UpdateDeviceMainteabceDetailDto
    {
        public int Sort { get; set; }
    }

    public class GetDeviceMainteabceDetailsInput : PagedResultRequestDto
    {
        /// <summary>
        /// DeviceMainteabceId is a plain Guid, left as Guid.Empty if omitted; the base type pages
        /// but carries no Sorting.
        /// </summary>
        public Guid DeviceMainteabceId { get; set; }
        public string Filter { get; set; }
    }

    public class CreateDeviceMainteabceArticleDto
    {
        /// <summary>
        /// Articles has no initializer, unlike Devices and Sops, so it is null when the body omits
        /// it.
        /// </summary>
        public List<DeviceMainteabceArticleDto> Articles { get; set; }
    }
}
