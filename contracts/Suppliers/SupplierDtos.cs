/*
 * Defines the supplier DTOs and service. The update and read DTOs reuse the create fields, and the
 * read DTO adds an Id. The list input is paged and sortable, with a free-text FilterText alongside
 * one optional filter per field.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.Suppliers;

public class SupplierCreateDto
{
    public string Name { get; set; }
    public string Alias { get; set; }
    public string City { get; set; }
    public string Address { get; set; }
    public string Contact { get; set; }
    public string Email { get; set; }
    /// <summary>
    /// Nullable, so a supplier can be saved without saying whether it is abroad; in the list input,
    /// null means no filter on this field.
    /// </summary>
    public bool? IsAbroad { get; set; }
    public string Description { get; set; }
}

public class SupplierUpdateDto : SupplierCreateDto
{
}

public class SupplierDto : SupplierCreateDto
{
    /// <summary>
    /// Declares its own Id rather than deriving from EntityDto.
    /// </summary>
    public Guid Id { get; set; }
}

public class GetSuppliersInput : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// FilterText sits alongside the per-field filters, so a query can combine both kinds.
    /// </summary>
    public string FilterText { get; set; }
    public string Name { get; set; }
    public string Alias { get; set; }
    public string City { get; set; }
    public string Address { get; set; }
    public string Contact { get; set; }
    public string Email { get; set; }
    public bool? IsAbroad { get; set; }
    public string Description { get; set; }
}

public interface ISupplierAppService : IApplicationService
{
    Task<PagedResultDto<SupplierDto>> GetListAsync(GetSuppliersInput input);

    Task<SupplierDto> GetAsync(Guid id);

    Task DeleteAsync(Guid id);

    Task<SupplierDto> CreateAsync(SupplierCreateDto input);

    Task<SupplierDto> UpdateAsync(Guid id, SupplierUpdateDto input);
}
