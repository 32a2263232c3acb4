using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.FailureModes;

public class EfCoreFailureModeRepository : EfCoreRepository<FailureMode, Guid>, IFailureModeRepository, ITransientDependency
{
    public EfCoreFailureModeRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    public Task<List<FailureMode>> GetListAllAsync(string entityTypeName, string entityId)
        => DbSet.Where(x => x.EntityTypeName == entityTypeName && x.EntityId == entityId).OrderBy(x => x.Code).ToListAsync();
}
