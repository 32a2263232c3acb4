using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.Professions;

public interface IProfessionRepository : IRepository<Profession, Guid>
{
    /// <summary>Trades whose name contains the filter, by name.</summary>
    Task<List<Profession>> GetListAsync(string filter, int skipCount, int maxResultCount);

    Task<long> GetCountAsync(string filter, int skipCount, int maxResultCount);
}
