/*
 * Defines the SOP checklist DTOs of a device model: a list header, item inputs with attachments to
 * upload, and the read form pairing a header with its items. IDeviceModelAppService takes and
 * returns these types, and the device-level DTOs mirror them with DeviceId.
 */
using Jalrinix.AttachmentManagement.Attachments;

namespace Jalrinix.DeviceManagement.DeviceModels.Dtos;

/// <summary>A device model's SOP checklist.</summary>
public class DeviceModelSopDto
{
    /// <summary>
    /// Nullable, unlike DeviceModelId, which every list header carries.
    /// </summary>
    public Guid? Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public Guid DeviceModelId { get; set; }
}

public class CreateDeviceModelSopItemDto
{
    /// <summary>Set to update that item; empty to add one.</summary>
    public Guid? ListDataItemId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Sort { get; set; }
    public List<CreateAttachmentDto> Attachments { get; set; }
}

public class CreateDeviceModelSopDto
{
    /// <summary>A template list the checklist is made from; it is deleted.</summary>
    public Guid? SourceListId { get; set; }
    public DeviceModelSopDto List { get; set; }
    public List<CreateDeviceModelSopItemDto> Items { get; set; }
}

public class DeviceModelSopItemDto
{
    public string Name { get; set; }
    public string Description { get; set; }
    public int Sort { get; set; }
    public List<AttachmentDto> Attachments { get; set; }
}

public class DeviceModelSopWithDetailDto
{
    /// <summary>
    /// Both members start as new instances, so a reader gets an empty header and item list rather
    /// than null when nothing is filled in.
    /// </summary>
    public DeviceModelSopDto List { get; set; } = new();
    public List<DeviceModelSopItemDto> Items { get; set; } = new();
}

public class GetDeviceModelSopInput
{
    public Guid DeviceModelId { get; set; }
    public string Filter { get; set; }
}
