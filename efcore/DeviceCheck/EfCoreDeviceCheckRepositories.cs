/*
 * Provides EF Core repositories for device check plans, details and results. Each is the generic
 * repository with no added queries, registered as transient for its own interface. Each
 * constructor only passes the unit-of-work manager to the base class.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceCheck;

public class EfCoreDeviceCheckPlanRepository : EfCoreRepository<DeviceCheckPlan, Guid>, IDeviceCheckPlanRepository, ITransientDependency
{
    public EfCoreDeviceCheckPlanRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }
}

public class EfCoreDeviceCheckDetailRepository : EfCoreRepository<DeviceCheckDetail, Guid>, IDeviceCheckDetailRepository, ITransientDependency
{
    public EfCoreDeviceCheckDetailRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }
}

public class EfCoreDeviceCheckResultRepository : EfCoreRepository<DeviceCheckResult, Guid>, IDeviceCheckResultRepository, ITransientDependency
{
    public EfCoreDeviceCheckResultRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }
}
