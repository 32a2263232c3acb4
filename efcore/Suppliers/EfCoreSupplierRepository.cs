/*
 * Serves Supplier rows from EF Core, with list and count sharing one filter so that the count
 * covers every row the list pages through. Each filter that is not null, empty or whitespace
 * narrows the result further, and isAbroad applies only when it has a value.
 */
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.Suppliers;

public class EfCoreSupplierRepository : EfCoreRepository<Supplier, Guid>, ISupplierRepository, ITransientDependency
{
    public EfCoreSupplierRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
    {
    }

    /// <summary>
    /// Counts before any sorting or paging. Example: filterText "abc" with city "x" keeps suppliers
    /// whose name, alias, city, contact or description contains abc and whose city also contains x.
    /// </summary>
    public async Task<long> GetCountAsync(string filterText, string name, string alias, string city, string address, string contact, string email, bool? isAbroad, string description)
        => await (await FilterAsync(filterText, name, alias, city, address, contact, email, isAbroad, description)).LongCountAsync();

    /// <summary>
    /// Sorting is a Dynamic LINQ string such as "City desc", defaulting to Name; PageBy then skips
    /// skipCount rows and takes maxResultCount.
    /// </summary>
    public async Task<List<Supplier>> GetListAsync(string filterText, string name, string alias, string city, string address, string contact, string email, bool? isAbroad, string description,
        string sorting, int maxResultCount, int skipCount)
        => await (await FilterAsync(filterText, name, alias, city, address, contact, email, isAbroad, description))
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(Supplier.Name) : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync();

    /// <summary>The filter text matches name, alias, city, contact or description; each field filter matches its field.</summary>
    private async Task<IQueryable<Supplier>> FilterAsync(string filterText, string name, string alias, string city, string address, string contact, string email, bool? isAbroad, string description)
        => (await GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Name.Contains(filterText) || x.Alias.Contains(filterText) || x.City.Contains(filterText)
                || x.Contact.Contains(filterText) || x.Description.Contains(filterText))
            .WhereIf(!string.IsNullOrWhiteSpace(name), x => x.Name.Contains(name))
            .WhereIf(!string.IsNullOrWhiteSpace(alias), x => x.Alias.Contains(alias))
            .WhereIf(!string.IsNullOrWhiteSpace(city), x => x.City.Contains(city))
            .WhereIf(!string.IsNullOrWhiteSpace(address), x => x.Address.Contains(address))
            .WhereIf(!string.IsNullOrWhiteSpace(contact), x => x.Contact.Contains(contact))
            .WhereIf(!string.IsNullOrWhiteSpace(email), x => x.Email.Contains(email))
            .WhereIf(isAbroad.HasValue, x => x.IsAbroad == isAbroad)
            .WhereIf(!string.IsNullOrWhiteSpace(description), x => x.Description.Contains(description));
}
