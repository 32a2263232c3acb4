/*
 * Gives device accessories the generic EF Core repository with no added queries, registered as
 * transient for its interface.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.DeviceAccessories;

public class EfCoreDeviceAccessoryRepository : EfCoreRepository<DeviceAccessory, Guid>, IDeviceAccessoryRepository, ITransientDependency
{
    public EfCoreDeviceAccessoryRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }
}
