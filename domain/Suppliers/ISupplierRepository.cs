/*
 * Declares the supplier repository's filtered count and page queries. Both take the same filter
 * arguments, so a total and a page can be requested for one filter set.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.Suppliers;

public interface ISupplierRepository : IRepository<Supplier, Guid>
{
    Task<long> GetCountAsync(string filterText, string name, string alias, string city, string address, string contact, string email, bool? isAbroad, string description);

    Task<List<Supplier>> GetListAsync(string filterText, string name, string alias, string city, string address, string contact, string email, bool? isAbroad, string description,
        string sorting, int maxResultCount, int skipCount);
}
