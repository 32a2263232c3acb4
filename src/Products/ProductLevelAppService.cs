/*
 * Product-level CRUD guarded by ProductTreeManagement.ProductLevel, with narrower permissions for
 * create, edit and delete. Levels are built through the entity constructor and renamed through
 * SetName rather than by mapping the input, and every returned DTO goes through MapTo.
 */
using Jalrinix.DeviceManagement.Products.Dtos;
using Jalrinix.WorkList.Categorys.Dtos;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using System;
using System.Linq;

namespace Jalrinix.DeviceManagement.Products
{
    [Authorize("ProductTreeManagement.ProductLevel")]
    public class ProductLevelAppService : DeviceManagementAppService, IProductLevelAppService
    {
        private readonly IProductLevelRepository _productLevels;
        public ProductLevelAppService(IProductLevelRepository productLevels)
        {
            _productLevels = productLevels;
        }
        [Authorize("ProductTreeManagement.ProductLevel.Create")]
        public async Task<ProductLevelDto> CreateAsync(CreateProductLevelDto input)
        {
            // The id comes from GuidGenerator and the tenant from the current context, which is
            // null for the host; only Name is read from the input.
            var model = new ProductLevel(GuidGenerator.Create(), input.Name, CurrentTenant.Id);
            model = await _productLevels.InsertAsync(model);
            return MapTo(model);
        }

        [Authorize("ProductTreeManagement.ProductLevel.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            await _productLevels.DeleteAsync(id);
        }

        public async Task<ProductLevelDto> GetAsync(Guid id)
        {
            var model = await _productLevels.GetAsync(id);
            return MapTo(model);
        }

        public async Task<PagedResultDto<ProductLevelDto>> GetListAsync(GetProductLevelInput input)
        {
            var list = await _productLevels.GetListAsync(input.Filter, input.SkipCount, input.MaxResultCount);
            // The count uses the same Filter but fixed 0 and 1000 in place of the request's
            // SkipCount and MaxResultCount, so totalCount does not change with the page requested.
            var totalCount = await _productLevels.GetCountAsync(input.Filter, 0, 1000);
            return new PagedResultDto<ProductLevelDto>(totalCount, list.Select(t => this.MapTo(t)).ToList());
        }

        [Authorize("ProductTreeManagement.ProductLevel.Edit")]
        public async Task<ProductLevelDto> UpdateAsync(Guid id, CreateProductLevelDto input)
        {
            var model = await _productLevels.GetAsync(id);
            model.SetName(input.Name);
            model = await _productLevels.UpdateAsync(model);
            return MapTo(model);
        }

        private ProductLevelDto MapTo(ProductLevel model)
        {
            return ObjectMapper.Map<ProductLevel, ProductLevelDto>(model);
        }

    }
}
