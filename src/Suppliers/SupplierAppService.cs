/*
 * Provides list, get, create, update and delete for suppliers, with filtering, sorting and paging
 * handled by the repository. The class derives straight from ApplicationService, so it does not
 * get the module's localization or mapper context. The RemoteService attribute turns off its
 * automatic HTTP endpoints. The methods are virtual, which lets ABP's interceptors apply
 * authorization and unit-of-work handling.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace Jalrinix.DeviceManagement.Suppliers
{
    [RemoteService(IsEnabled = false)]
    [Authorize("ProductTreeManagement.Suppliers")]
    public class SupplierAppService : ApplicationService, ISupplierAppService
    {
        private readonly ISupplierRepository _supplierRepository;

        public SupplierAppService(ISupplierRepository supplierRepository)
        {
            _supplierRepository = supplierRepository;
        }

        public virtual async Task<PagedResultDto<SupplierDto>> GetListAsync(GetSuppliersInput input)
        {

            // The count and the page are built from the same filter arguments, so TotalCount
            // describes the filtered set that Items is drawn from.
            var totalCount = await _supplierRepository.GetCountAsync(input.FilterText, input.Name, input.Alias, input.City, input.Address, input.Contact, input.Email, input.IsAbroad, input.Description);
            // Sorting and paging are passed only to the list query; for example, a SkipCount of 0
            // with a MaxResultCount of 10 returns the first ten matches.
            var items = await _supplierRepository.GetListAsync(input.FilterText, input.Name, input.Alias, input.City, input.Address, input.Contact, input.Email, input.IsAbroad, input.Description, input.Sorting, input.MaxResultCount, input.SkipCount);

            return new PagedResultDto<SupplierDto>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<Supplier>, List<SupplierDto>>(items)
            };
        }
        public virtual async Task<SupplierDto> GetAsync(Guid id)
        {
            return ObjectMapper.Map<Supplier, SupplierDto>(await _supplierRepository.GetAsync(id));
        }
        [Authorize("ProductTreeManagement.Suppliers.Delete")]
        public virtual async Task DeleteAsync(Guid id)
        {
            await _supplierRepository.DeleteAsync(id);
        }
        [Authorize("ProductTreeManagement.Suppliers.Create")]
        public virtual async Task<SupplierDto> CreateAsync(SupplierCreateDto input)
        {
            var supplier = ObjectMapper.Map<SupplierCreateDto, Supplier>(input);
            // The tenant is set after mapping, so the tenant comes from the current context and
            // never from the input.
            supplier.TenantId = CurrentTenant.Id;
            // autoSave writes the insert immediately, so the returned entity reflects the saved
            // state.
            supplier = await _supplierRepository.InsertAsync(supplier, autoSave: true);
            return ObjectMapper.Map<Supplier, SupplierDto>(supplier);
        }
        [Authorize("ProductTreeManagement.Suppliers.Edit")]
        public virtual async Task<SupplierDto> UpdateAsync(Guid id, SupplierUpdateDto input)
        {
            var supplier = await _supplierRepository.GetAsync(id);

            // Copies the input onto the loaded entity in place, keeping its id and any fields the
            // update DTO does not map.
            ObjectMapper.Map(input, supplier);
            supplier = await _supplierRepository.UpdateAsync(supplier);
            return ObjectMapper.Map<Supplier, SupplierDto>(supplier);
        }
    }
}
