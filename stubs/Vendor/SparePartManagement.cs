// Stand-in for the vendor's spare part module (remote): the product catalogue is a table in the application's database.
using Jalrinix.SparePartManagement.Products.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.BaseSettings
{
    internal static class BaseSettingsNamespace
    {
    }
}

namespace Jalrinix.SparePartManagement.Products
{
    public class SparePartProduct : Entity<Guid>
    {
        public string ProductCode { get; set; }
        public string Name { get; set; }
        public string Specification { get; set; }
        public decimal? Price { get; set; }

        protected SparePartProduct()
        {
        }

        public SparePartProduct(Guid id, string productCode, string name, string specification, decimal? price) : base(id)
        {
            ProductCode = productCode;
            Name = name;
            Specification = specification;
            Price = price;
        }
    }

    public interface IProductsAppService
    {
        Task<PagedResultDto<ProductWithNavigationPropertiesDto>> GetListAsync(GetProductsInput input);
    }

    /// <summary>Products whose code equals the given one.</summary>
    public class ProductsAppService : IProductsAppService, ITransientDependency
    {
        private readonly IRepository<SparePartProduct, Guid> _repository;

        public ProductsAppService(IRepository<SparePartProduct, Guid> repository)
        {
            _repository = repository;
        }

        public async Task<PagedResultDto<ProductWithNavigationPropertiesDto>> GetListAsync(GetProductsInput input)
        {
            var products = await _repository.GetListAsync(x => input.ProductCode == null || x.ProductCode == input.ProductCode);
            return new PagedResultDto<ProductWithNavigationPropertiesDto>(products.Count, products.Skip(input.SkipCount).Take(input.MaxResultCount)
                .Select(x => new ProductWithNavigationPropertiesDto
                {
                    Product = new ProductDto { Id = x.Id, ProductCode = x.ProductCode, Name = x.Name, Specification = x.Specification, Price = x.Price }
                }).ToList());
        }
    }
}

namespace Jalrinix.SparePartManagement.Products.Dtos
{
    public class GetProductsInput : PagedResultRequestDto
    {
        public string ProductCode { get; set; }
    }

    public class ProductWithNavigationPropertiesDto
    {
        public ProductDto Product { get; set; }
    }

    public class ProductDto : EntityDto<Guid>
    {
        public string ProductCode { get; set; }
        public string Name { get; set; }
        public string Specification { get; set; }
        public decimal? Price { get; set; }
    }
}
