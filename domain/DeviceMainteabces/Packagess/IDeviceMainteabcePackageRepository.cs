/*
 * Declares the paged package queries and a named constant for the package state of work not yet
 * generated. Filters are nullable so each can be left out, and paging takes skipCount before
 * maxResultCount.
 */
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Packagess
{
    public interface IDeviceMainteabcePackageRepository : IRepository<DeviceMainteabcePackage, Guid>
    {
        Task<long> GetCountAsync(string filter, DeviceMainteabcePackageState? state, Guid? organizationUnitId,
            Guid? systemTypeId, Guid? deviceInstanceModelId);

        Task<List<DeviceMainteabcePackage>> GetListAsync(string filter, DeviceMainteabcePackageState? state,
            Guid? organizationUnitId, Guid? systemTypeId, Guid? deviceInstanceModelId, string sorting, int skipCount,
            int maxResultCount);
    }

    public static class PackageState
    {
        /// <summary>待打包: packages whose tasks are not generated yet.</summary>
        public const DeviceMainteabcePackageState WaitPackage = DeviceMainteabcePackageState.未生成;
    }
}
