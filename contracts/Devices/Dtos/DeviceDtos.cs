/*
 * Defines device DTOs and a device's SOP checklist DTOs, which mirror the device model ones with
 * DeviceId in place of DeviceModelId. The update and read DTOs inherit every member of
 * DeviceCreateDto, so Code rides along on update and read alike.
 */
using Jalrinix.AttachmentManagement.Attachments;

namespace Jalrinix.DeviceManagement.Devices.Dtos;

public class DeviceCreateDto
{
    /// <summary>Replaced on create by a newly drawn code.</summary>
    public string Code { get; set; }
    public string Name { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? SupplierId { get; set; }
}

public class DeviceUpdateDto : DeviceCreateDto
{
}

public class DeviceDto : DeviceCreateDto
{
    /// <summary>
    /// DeviceDto declares Id itself rather than getting it from EntityDto&lt;Guid&gt;.
    /// </summary>
    public Guid Id { get; set; }
}

/// <summary>A device's SOP checklist.</summary>
public class DeviceSopDto
{
    public Guid? Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public Guid DeviceId { get; set; }
}

public class CreateDeviceSopItemDto
{
    /// <summary>Set to update that item; empty to add one.</summary>
    public Guid? ListDataItemId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Sort { get; set; }
    public List<CreateAttachmentDto> Attachments { get; set; }
}

/// <summary>
/// Unlike CreateDeviceModelSopDto, this has no SourceListId; List and Items are all it carries.
/// </summary>
public class CreateDeviceSopDto
{
    public DeviceSopDto List { get; set; }
    public List<CreateDeviceSopItemDto> Items { get; set; }
}

public class DeviceSopItemDto
{
    public string Name { get; set; }
    public string Description { get; set; }
    public int Sort { get; set; }
    public List<AttachmentDto> Attachments { get; set; }
}

public class DeviceSopWithDetailDto
{
    public DeviceSopDto List { get; set; } = new();
    public List<DeviceSopItemDto> Items { get; set; } = new();
}

public class GetDeviceSopInput
{
    public Guid DeviceId { get; set; }
    public string Filter { get; set; }
}
