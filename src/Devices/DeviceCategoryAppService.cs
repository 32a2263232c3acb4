/*
 * Handles device categories by mapping DTOs to DeviceCategory entities and back, with all storage
 * done through the injected category repository. Listing runs a filtered count and then a
 * filtered, sorted, paged fetch. Creation stamps the current tenant before inserting. Updates load
 * the entity, copy the input onto it and save it.
 */
using Jalrinix.AttachmentManagement;
using Jalrinix.DeviceManagement.Permissions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.Devices
{
    /// <summary>
    /// Stops ABP from exposing this service as an automatic HTTP API controller.
    /// </summary>
    [RemoteService(IsEnabled = false)]
    public class DeviceCategoryAppService : ApplicationService, IDeviceCategoryAppService
    {
        private readonly ICategoryRepository _categoryRepository;

        public DeviceCategoryAppService(ICategoryRepository categoryRepository)
        {
            _categoryRepository = categoryRepository;
        }

        public virtual async Task<PagedResultDto<DeviceCategoryDto>> GetListAsync(GetCategoriesInput input)
        {
           // The count uses the same filter and parent but no paging, so 45 matches with
           // MaxResultCount 10 give 10 items and a TotalCount of 45.
           var count = await _categoryRepository.GetCountAsync(
       input.FilterText, input.ParentId);
            var items = await _categoryRepository.GetListAsync(
                input.FilterText, input.ParentId, input.Sorting, input.MaxResultCount, input.SkipCount);

            return new PagedResultDto<DeviceCategoryDto>
            {
                TotalCount = count,
                Items = base.ObjectMapper.Map<List<DeviceCategory>, List<DeviceCategoryDto>>(items)
            };
        }

        public virtual async Task<DeviceCategoryDto> GetAsync(Guid id)
        {
            return ObjectMapper.Map<DeviceCategory, DeviceCategoryDto>(await _categoryRepository.GetAsync(id));
        }

        public virtual async Task DeleteAsync(Guid id)
        {
            await _categoryRepository.DeleteAsync(id);
        }

        public virtual async Task<DeviceCategoryDto> CreateAsync(DeviceCategoryCreateDto input)
        {
            var entity = base.ObjectMapper.Map<DeviceCategoryCreateDto, DeviceCategory>(input);
            // The tenant comes from the ambient context, not the input.
            entity.TenantId = this.CurrentTenant.Id;
            // Passing true saves the insert at once, before the entity is mapped back.
            entity = await _categoryRepository.InsertAsync(entity, true);
            return base.ObjectMapper.Map<DeviceCategory, DeviceCategoryDto>(entity);
        }

        public virtual async Task<DeviceCategoryDto> UpdateAsync(Guid id, DeviceCategoryUpdateDto input)
        {
            var entity = await _categoryRepository.GetAsync(id);
            // Maps onto the loaded entity in place, so fields the mapping does not set keep their
            // stored values.
            base.ObjectMapper.Map<DeviceCategoryUpdateDto, DeviceCategory>(input, entity);
            entity = await _categoryRepository.UpdateAsync(entity);
            return base.ObjectMapper.Map<DeviceCategory, DeviceCategoryDto>(entity);
        }
    }
}
