/*
 * Repositories and mappings for failure modes, their reasons, the measures under those reasons and
 * device-to-failure-mode links. Failure modes are scoped to an owner given as an entity type name
 * and id. Auto-include settings make a loaded reason bring its measures, and each loaded measure
 * bring its file relations.
 */
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.FailureModes;

public class EfCoreFailureModeRepository : EfCoreRepository<FailureMode, Guid>, IFailureModeRepository, ITransientDependency
{
    public EfCoreFailureModeRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    /// <summary>
    /// Returns every failure mode of the owner, ordered by Code, with no text filter or paging.
    /// </summary>
    public Task<List<FailureMode>> GetListAllAsync(string entityTypeName, string entityId)
        => DbSet.Where(x => x.EntityTypeName == entityTypeName && x.EntityId == entityId).OrderBy(x => x.Code).ToListAsync();

    public Task<long> GetCountAsync(string entityTypeName, string entityId, string filter) => Filter(entityTypeName, entityId, filter).LongCountAsync();

    /// <summary>
    /// Without a sorting string the order is Code ascending. The arguments arrive as maxResultCount
    /// then skipCount, but are passed to PageBy in skip-then-take order.
    /// </summary>
    public Task<List<FailureMode>> GetListAsync(string entityTypeName, string entityId, string filter, string sorting, int maxResultCount, int skipCount)
        => Filter(entityTypeName, entityId, filter).OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(FailureMode.Code) : sorting).PageBy(skipCount, maxResultCount).ToListAsync();

    /// <summary>
    /// The owner match always applies. The optional text matches Name, Code or Result by substring.
    /// </summary>
    private IQueryable<FailureMode> Filter(string entityTypeName, string entityId, string filter)
        => DbSet.Where(x => x.EntityTypeName == entityTypeName && x.EntityId == entityId)
            .WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.Name.Contains(filter) || x.Code.Contains(filter) || x.Result.Contains(filter));
}

public class EfCoreFailureReasonRepository : EfCoreRepository<FailureReason, Guid>, IFailureReasonRepository, ITransientDependency
{
    public EfCoreFailureReasonRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    /// <summary>
    /// Returns the mode's reasons ordered by Code, optionally limited by text in Reason or Code.
    /// </summary>
    public Task<List<FailureReason>> GetListAsync(Guid failureModeId, string filter)
        => DbSet.Where(x => x.FailureModeId == failureModeId)
            .WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.Reason.Contains(filter) || x.Code.Contains(filter)).OrderBy(x => x.Code).ToListAsync();

    /// <summary>
    /// Looks a code up within one failure mode only. If several rows share that code there, the
    /// first one found is returned.
    /// </summary>
    public Task<FailureReason> FindByCodeAsync(string code, Guid failureModeId) => DbSet.FirstOrDefaultAsync(x => x.Code == code && x.FailureModeId == failureModeId);
}

public class EfCoreFailureReasonMeasureRepository : EfCoreRepository<FailureReasonMeasure, Guid>, IFailureReasonMeasureRepository, ITransientDependency
{
    public EfCoreFailureReasonMeasureRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }
}

public class EfCoreDeviceFailureModeRepository : EfCoreRepository<DeviceFailureMode, Guid>, IDeviceFailureModeRepository, ITransientDependency
{
    public EfCoreDeviceFailureModeRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    /// <summary>
    /// Returns the link between this device and failure mode, or null when none exists.
    /// </summary>
    public Task<DeviceFailureMode> FindAsync(Guid deviceId, Guid failureModeId) => DbSet.FirstOrDefaultAsync(x => x.DeviceId == deviceId && x.FailureModeId == failureModeId);
}

public class FailureReasonConfiguration : IEntityTypeConfiguration<FailureReason>
{
    /// <summary>
    /// Every query that loads reasons also loads their measures, without an explicit Include.
    /// </summary>
    public void Configure(EntityTypeBuilder<FailureReason> b) => b.Navigation(x => x.FailureReasonMeasures).AutoInclude();
}

public class FailureReasonMeasureConfiguration : IEntityTypeConfiguration<FailureReasonMeasure>
{
    public void Configure(EntityTypeBuilder<FailureReasonMeasure> b) => b.Navigation(x => x.FailureMeasureFileRelations).AutoInclude();
}

public class FailureMeasureFileRelationConfiguration : IEntityTypeConfiguration<FailureMeasureFileRelation>
{
    /// <summary>
    /// The pair of measure id and file id is the key, so the same file can be linked to a measure
    /// only once.
    /// </summary>
    public void Configure(EntityTypeBuilder<FailureMeasureFileRelation> b) => b.HasKey(x => new { x.FailureReasonMeasureId, x.FileId });
}
