/*
 * Registers the base EF Core repository for ProcessInstanceRelation, with no custom queries.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.ProcessInstances;

public class EfCoreProcessInstanceRelationRepository : EfCoreRepository<ProcessInstanceRelation, Guid>, IProcessInstanceRelationRepository, ITransientDependency
{
    public EfCoreProcessInstanceRelationRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }
}
