/*
 * Defines the failure library DTOs: failure modes owned by some object, their reasons, each
 * reason's measures and each measure's files. It also defines the inputs to create, update and
 * list these, and to add a logged failure into the library. On input, an owner is named by a
 * FailureObject enum and a Guid, while FailureModeDto reports it as the strings EntityTypeName and
 * EntityId.
 */
using Jalrinix.AttachmentManagement.Attachments;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.FailureModes.Dtos;

public class FailureModeDto : EntityDto<Guid>
{
    public string Name { get; set; }
    public string Result { get; set; }
    public string Code { get; set; }
    public string EntityTypeName { get; set; }
    public string EntityId { get; set; }
}

/// <summary>The owner is FailureObject with FailureObjectId.</summary>
public class CreateFailureModeDto
{
    public string Name { get; set; }
    public string Result { get; set; }
    public string Code { get; set; }
    public FailureObject FailureObject { get; set; }
    public Guid FailureObjectId { get; set; }
}

public class UpdateFailureModeDto : CreateFailureModeDto
{
}

public class GetFailureModeInput : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// FailureObject and FailureObjectId are not nullable, so every query names one owner; an
    /// omitted id becomes Guid.Empty and an omitted enum its zero value.
    /// </summary>
    public FailureObject FailureObject { get; set; }
    public Guid FailureObjectId { get; set; }
    public string Filter { get; set; }
}

/// <summary>
/// One mode with all its reasons; this is the element type of GetListByDeviceAsync.
/// </summary>
public class FailureModeWithDetailsDto
{
    public FailureModeDto FailureMode { get; set; }
    public List<FailureReasonDto> Reasons { get; set; }
}

public class FailureReasonDto : EntityDto<Guid>
{
    public Guid FailureModeId { get; set; }
    public string Reason { get; set; }
    public string Code { get; set; }
    public FailureReasonType ReasonType { get; set; }
    public List<FailureReasonMeasureDto> FailureReasonMeasures { get; set; }
}

public class FailureReasonMeasureDto : EntityDto<Guid>
{
    public Guid FailureReasonId { get; set; }
    public string Description { get; set; }
    public List<AttachmentDto> Files { get; set; }
}

public class CreateFailureReasonDto
{
    public Guid FailureModeId { get; set; }
    public string Reason { get; set; }
    public string Code { get; set; }
    public FailureReasonType ReasonType { get; set; }
    /// <summary>
    /// Holds the list of measures to create with the reason, under this property name.
    /// </summary>
    public List<CreateFailureReasonMeasureDto> FailureReasonMeasureDto { get; set; }
}

public class CreateFailureReasonMeasureDto
{
    public string Description { get; set; }
    public List<CreateAttachmentDto> FileInfos { get; set; }
}

/// <summary>
/// Has no FailureModeId, so this update DTO carries no way to move a reason to another mode.
/// </summary>
public class UpdateFailureReasonDto
{
    public string Reason { get; set; }
    public string Code { get; set; }
    public FailureReasonType ReasonType { get; set; }
    public List<UpdateFailureReasonMeasureDto> ReasonMeasureDtos { get; set; }
}

/// <summary>Id empty: a new measure; IsDeleted: remove it; otherwise FileInfos replace its files.</summary>
public class UpdateFailureReasonMeasureDto : CreateFailureReasonMeasureDto
{
    /// <summary>
    /// A string rather than a Guid; Description and FileInfos are inherited from the create DTO.
    /// </summary>
    public string Id { get; set; }
    public bool IsDeleted { get; set; }
}

public class GetFailureReasonListInput
{
    public Guid FailureModeId { get; set; }
    public string Filter { get; set; }
}

/// <summary>A failure log (LogId) to add to the library under the product tree node, with the codes of the new mode and reason.</summary>
public class AddToFailureModeDto
{
    public Guid LogId { get; set; }
    public Guid ProductTreeId { get; set; }
    public string FailureModeCode { get; set; }
    public string FailureReasonCode { get; set; }
}
