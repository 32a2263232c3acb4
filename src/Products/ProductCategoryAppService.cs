/*
 * Category CRUD behind the ProductTreeManagement.ProductCategories permission. Create, edit and
 * delete each require an extra, narrower permission, while the two reads need only the class-level
 * one. Entities and DTOs are converted with ObjectMapper in both directions.
 */
using Jalrinix.DeviceManagement.Products.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.Products
{
    [RemoteService(true)]
    [Authorize("ProductTreeManagement.ProductCategories")]
    public class ProductCategoryAppService : DeviceManagementAppService, IProductCategoryAppService
    {
        private readonly IProductCategoryRepository _productCategories;

        public ProductCategoryAppService(IProductCategoryRepository productCategories)
        {
            _productCategories = productCategories;
        }

        [Authorize("ProductTreeManagement.ProductCategories.Create")]
        public async Task<ProductCategoryDto> CreateAsync(CreateProductCategoryDto input)
        {
            var model = ObjectMapper.Map<CreateProductCategoryDto, ProductCategory>(input);
            // The tenant comes from the current context rather than the input and overrides
            // anything the mapping set; it is null for the host.
            model.TenantId = CurrentTenant.Id;
            model = await _productCategories.InsertAsync(model);
            return ObjectMapper.Map<ProductCategory, ProductCategoryDto>(model);
        }

        [Authorize("ProductTreeManagement.ProductCategories.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            await _productCategories.DeleteAsync(id);
        }

        public async Task<ProductCategoryDto> GetAsync(Guid id)
        {
            var model = await _productCategories.GetAsync(id);
            return ObjectMapper.Map<ProductCategory, ProductCategoryDto>(model);
        }

        public async Task<PagedResultDto<ProductCategoryDto>> GetListAsync(GetProductCategoryInput input)
        {
            // The name filter applies only when Filter is non-empty, and it matches categories
            // whose name contains the filter text.
            var query = (await _productCategories.GetQueryableAsync()).WhereIf(!input.Filter.IsNullOrEmpty(),
                 x => x.Name.Contains(input.Filter));
            // The count is taken before sorting and paging, so totalCount covers every match.
            var totalCount = await AsyncExecuter.CountAsync(query);
            var list = await AsyncExecuter.ToListAsync(
                query
                .OrderBy(input.Sorting ?? nameof(ProductCategory.CreationTime))
                .PageBy(input.SkipCount, input.MaxResultCount));
            return new PagedResultDto<ProductCategoryDto>(totalCount, list.Select(x => ObjectMapper.Map<ProductCategory, ProductCategoryDto>(x)).ToList());
        }

        [Authorize("ProductTreeManagement.ProductCategories.Edit")]
        public async Task<ProductCategoryDto> UpdateAsync(Guid id, UpdateProductCategoryDto input)
        {
            var model = await _productCategories.GetAsync(id);
            // Copies the input onto the loaded entity in place and then saves it, so properties
            // the mapping does not touch keep their stored values.
            ObjectMapper.Map(input, model);
            model = await _productCategories.UpdateAsync(model);
            return ObjectMapper.Map<ProductCategory, ProductCategoryDto>(model);
        }
    }
}
