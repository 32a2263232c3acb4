using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;

namespace Jalrinix.DeviceManagement.FailureModes;

public interface IFailureModeManager
{
    /// <summary>Copies the owner's failure modes, with new ids, to the other owner; codes the target has already are skipped.</summary>
    Task CopyAsync(string fromEntityTypeName, string fromEntityId, string toEntityTypeName, string toEntityId);
}

public class FailureModeManager : IFailureModeManager, ITransientDependency
{
    private readonly IFailureModeRepository _failureModes;
    private readonly IGuidGenerator _guidGenerator;

    public FailureModeManager(IFailureModeRepository failureModes, IGuidGenerator guidGenerator)
    {
        _failureModes = failureModes;
        _guidGenerator = guidGenerator;
    }

    public async Task CopyAsync(string fromEntityTypeName, string fromEntityId, string toEntityTypeName, string toEntityId)
    {
        var codes = (await _failureModes.GetListAllAsync(toEntityTypeName, toEntityId)).Select(x => x.Code).ToList();
        foreach (var mode in (await _failureModes.GetListAllAsync(fromEntityTypeName, fromEntityId)).Where(x => !codes.Contains(x.Code)))
        {
            await _failureModes.InsertAsync(new FailureMode(_guidGenerator.Create(), mode.Name, mode.Result, mode.Code, toEntityTypeName, toEntityId, mode.TenantId));
        }
    }
}

/// <summary>The owner keys of failure modes: the FailureObject's name and the owner's id.</summary>
public class FailureModeEntityTypeHelper : ITransientDependency
{
    public Task<EntityTypeDto> SetEntityType(FailureObject failureObject, Guid id)
        => Task.FromResult(new EntityTypeDto { EntityTypeName = failureObject.ToString(), EntityId = id.ToString() });
}
