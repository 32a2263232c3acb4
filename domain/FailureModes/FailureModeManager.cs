/*
 * Keeps failure-mode codes unique per owner and copies an owner's failure modes, with their
 * reasons, measures and measure files, to another owner. An owner is the pair of an entity type
 * name and a string entity id. FailureModeEntityTypeHelper builds that pair from a FailureObject
 * and a Guid, and can turn the name back into the enum. Copying walks mode, then reason, then
 * measure, giving each copy a new id from IGuidGenerator and pointing it at the copies above it.
 */
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.DeviceManagement.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;

namespace Jalrinix.DeviceManagement.FailureModes;

public interface IFailureModeManager
{
    /// <summary>Refuses a code that another failure mode of the owner has.</summary>
    Task CheckAsync(string code, string entityTypeName, string entityId, Guid? excludeId = null);

    /// <summary>Copies the owner's failure modes with their reasons and measures, with new ids, to the other owner; codes the target has already are skipped.</summary>
    Task CopyAsync(string fromEntityTypeName, string fromEntityId, string toEntityTypeName, string toEntityId);
}

public class FailureModeManager : IFailureModeManager, ITransientDependency
{
    private readonly IFailureModeRepository _failureModes;
    private readonly IFailureReasonRepository _failureReasons;
    private readonly IFailureReasonMeasureRepository _failureReasonMeasures;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IStringLocalizer<DeviceManagementResource> _l;

    public FailureModeManager(IFailureModeRepository failureModes, IFailureReasonRepository failureReasons, IFailureReasonMeasureRepository failureReasonMeasures,
        IGuidGenerator guidGenerator, IStringLocalizer<DeviceManagementResource> l)
    {
        _failureModes = failureModes;
        _failureReasons = failureReasons;
        _failureReasonMeasures = failureReasonMeasures;
        _guidGenerator = guidGenerator;
        _l = l;
    }

    public async Task CheckAsync(string code, string entityTypeName, string entityId, Guid? excludeId = null)
    {
        // Codes are compared with ordinal ==. With excludeId null every match counts, as on
        // create; on update, passing the mode's own id keeps it from clashing with itself.
        if ((await _failureModes.GetListAllAsync(entityTypeName, entityId)).Any(x => x.Code == code && x.Id != excludeId))
        {
            throw new UserFriendlyException(_l["CodeUnique"]);
        }
    }

    public async Task CopyAsync(string fromEntityTypeName, string fromEntityId, string toEntityTypeName, string toEntityId)
    {
        // Target codes are read once, before any insert, and used to filter the source modes.
        var codes = (await _failureModes.GetListAllAsync(toEntityTypeName, toEntityId)).Select(x => x.Code).ToList();
        foreach (var mode in (await _failureModes.GetListAllAsync(fromEntityTypeName, fromEntityId)).Where(x => !codes.Contains(x.Code)))
        {
            // The copy keeps the source mode's TenantId and takes the target owner keys.
            var copy = await _failureModes.InsertAsync(new FailureMode(_guidGenerator.Create(), mode.Name, mode.Result, mode.Code, toEntityTypeName, toEntityId, mode.TenantId));
            foreach (var reason in await _failureReasons.GetListAsync(mode.Id, null))
            {
                // The copied reason points at the copied mode, not at the source mode.
                var reasonCopy = await _failureReasons.InsertAsync(new FailureReason(_guidGenerator.Create(), copy.Id, reason.Reason, reason.Code, reason.ReasonType));
                foreach (var measure in reason.FailureReasonMeasures)
                {
                    // Both ids belong to the copies. For example, a source mode with two reasons
                    // of one measure each yields one mode, two reasons and two measures.
                    var measureCopy = new FailureReasonMeasure(_guidGenerator.Create(), copy.Id, reasonCopy.Id, measure.Description);
                    foreach (var file in measure.FailureMeasureFileRelations)
                    {
                        // Links the same file ids, so the copies refer to the same attachments; no
                        // attachment is copied here.
                        measureCopy.SetFile(file.FileId);
                    }
                    // Inserted only after its file links are attached, so the links are already on
                    // it at insert.
                    await _failureReasonMeasures.InsertAsync(measureCopy);
                }
            }
        }
    }
}

/// <summary>The owner keys of failure modes: the FailureObject's name and the owner's bare id (what ProductTree.GetIdFromEntityId reads).</summary>
public class FailureModeEntityTypeHelper : ITransientDependency
{
    /// <summary>
    /// Returns an already completed task. For example, (TypeInstance, id) gives EntityTypeName
    /// "TypeInstance" and the id's hyphenated text.
    /// </summary>
    public Task<EntityTypeDto> SetEntityType(FailureObject failureObject, Guid id)
        => Task.FromResult(new EntityTypeDto
        {
            // 备件清单 is ProductTree under a second name; the key always spells the English one.
            EntityTypeName = failureObject == FailureObject.ProductTree ? nameof(FailureObject.ProductTree) : failureObject.ToString(),
            EntityId = id.ToString()
        });

    /// <summary>
    /// Enum.Parse&lt;T&gt; is case-sensitive here and throws ArgumentException for an unknown name.
    /// "ProductTree" and "备件清单" both give the same value.
    /// </summary>
    public static FailureObject GetFailureObject(string entityTypeName) => Enum.Parse<FailureObject>(entityTypeName);
}
