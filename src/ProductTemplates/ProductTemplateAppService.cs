/*
 * Manages product templates, each paired with a root node in the product tree template store.
 * Creating a template checks that its name is unique and that any given category exists, generates
 * a tree code, and inserts the root node before the template that points to it. Deleting is
 * refused while products built from the template exist or while the root node has children.
 * Renaming a template also renames its root node. CreateInstanceAsync copies a template into
 * sequentially numbered products, and results are returned through the shared MapTo helper.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using System.Threading.Tasks;
using Jalrinix.DeviceManagement.Products;
using Microsoft.AspNetCore.Authorization;
using Jalrinix.DeviceManagement.ProductTemplates.Dtos;
using Volo.Abp.Uow;
using System.Linq;
using Jalrinix.WorkList.ListDefine;
using System;
using System.Collections.Generic;
using Volo.Abp;

namespace Jalrinix.DeviceManagement.ProductTemplates
{

    /// <summary>
    /// This policy covers every public method; create, delete and edit also require their own
    /// policies, while the read methods and CreateInstanceAsync need only this one.
    /// </summary>
    [Authorize("ProductTreeManagement.ProductTemplate")]
    public class ProductTemplateAppService : DeviceManagementAppService,IProductTemplateAppService
    {
        private readonly IProductTemplateRepository _productTemplateRepository;
        private readonly IProductTreeTemplateRepository _productTreeTemplateRepository;
        private readonly IProductTreeRepository _productTreeRepository;
        private readonly IListDataRepository _listDataRepository;
        private readonly IListDataItemRepository _listDataItemRepository;
        private readonly IProductTreeManager _productTreeManager;
        private readonly IProductCategoryRepository _productCategories;
        private readonly IProductRepository _productRepository;
   private readonly IProductTemplateManager _productTemplateManager;

        public ProductTemplateAppService(
        IProductTemplateRepository productTemplateRepository,
        IProductTreeTemplateRepository productTreeTemplateRepository,
        IProductRepository productRepository,        
        IProductTreeRepository productTreeRepository,
        IListDataRepository listDataRepository,
        IListDataItemRepository listDataItemRepository,
        IProductTreeManager productTreeManager,
        IProductCategoryRepository productCategories,
   IProductTemplateManager productTemplateManager)
        {
            _productTemplateRepository = productTemplateRepository;
            _productTreeTemplateRepository = productTreeTemplateRepository;
            _productTreeRepository = productTreeRepository;
            _listDataRepository = listDataRepository;
            _listDataItemRepository = listDataItemRepository;
            _productTreeManager = productTreeManager;
            _productCategories = productCategories;
            _productRepository = productRepository;
            _productTemplateManager = productTemplateManager;
        }
        /// <summary>
        /// 检查名称是否已存在
        /// </summary>
        /// <param name="productName"></param>
        /// <returns></returns>
        private async Task CheckProductNameExistsAsync(string productName)
        {
            // The match is exact on ProductName and does not exclude any record, so callers must
            // only use it when the name is new or changing, or a template would collide with
            // itself.
            var productTemplate = await _productTemplateRepository.FindAsync(t => t.ProductName == productName);
            if (productTemplate != null)
            {
                throw new UserFriendlyException(L["ProductTemplateAlreadyExists"]);
            }
        }       
        /// <summary>
        /// 基于产品定义,创建产品名称单一产品体产品体规格创建产品体
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("ProductTreeManagement.ProductTemplate.Create")]
        public async Task<ProductTemplateDto> CreateAsync(CreateProductTemplateDto input)
        {   
            await CheckProductNameExistsAsync(input.ProductName);
            // The category is optional; only a supplied id is looked up, and an unknown id is
            // rejected with the id shown in the message.
            if(input.ProductCategoryId != null)
            {
                var productCategory = await _productCategories.FindAsync(input.ProductCategoryId.Value);
                if(productCategory == null)
                {
                    throw new UserFriendlyException(L["ProductCategoryNotFound",input.ProductCategoryId.Value.ToString()]);
                }
            }
            // The root tree node takes the product name and this generated code, blank or zero for
            // its other fields, no parent, and the current tenant.
            string code = await _productTreeManager.GenerateCodeAsync();
            var productTreeTemplate = new ProductTreeTemplate(GuidGenerator.Create(),
            input.ProductName, "", "", 0, "", "", "", code, 0, null, null, CurrentTenant.Id);
            // The root node is inserted first because the template stores its Id as
            // ProductTreeTemplateId; that id is the only link between template and tree.
            await _productTreeTemplateRepository.InsertAsync(productTreeTemplate);

            var productTemplate = new ProductTemplate(
GuidGenerator.Create(), input.ProductName,
input.ProductNumber,
input.ProductVersion,
input.PositionNumber,
productTreeTemplate.Id,
input.ProductType,
input.ManufacturerId,
input.ProductCategoryId,
CurrentTenant.Id);

            // The entity returned by the repository is what gets mapped, so values set during
            // insert appear in the result.
            productTemplate = await _productTemplateRepository.InsertAsync(productTemplate);

            return MapTo(productTemplate);
        }
        /// <summary>
        /// 删除产品体
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorize("ProductTreeManagement.ProductTemplate.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            // GetAsync throws for an unknown id, so a missing template fails before the product
            // and tree checks run.
            var productTemplate = await _productTemplateRepository.GetAsync(id); 
            // 基于此体下实体必须全部为空            
            var products = await _productRepository.GetListAllByTemplateIdAsync(id);
            if (products.Any())
            {
                throw new UserFriendlyException(L["DeleteProuctTemplateInstanceError"]);
            }            
            // The result holds the root plus its descendants, so a count of 1 means the root
            // alone; for example, a root with two children gives 3 and the delete is refused.
            var treeTemplateNodes = await _productTreeTemplateRepository.GetWithChildrenAsync(productTemplate.ProductTreeTemplateId);
            // 基于此体下树节点除根节点必须全部为空           
            if (treeTemplateNodes.Count > 1)
            {
                throw new UserFriendlyException(L["DeleteProuctTemplateError"]);
            }                   
            // Only the root node is removed here, which is enough because the check above ensured
            // it has no children.
            await _productTreeTemplateRepository.DeleteAsync(productTemplate.ProductTreeTemplateId);   
            await _productTemplateRepository.DeleteAsync(id);
        }       
        /// <summary>
        /// 查询产体定义详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<ProductTemplateDto> GetAsync(Guid id)
        {
            var productTemplate = await _productTemplateRepository.GetAsync(id);
            return MapTo(productTemplate);
        }

        public async Task<ListResultDto<ProductTemplateDto>> GetByIdsAsync(List<Guid> ids)
        {
            // Each returned template is mapped in the order the repository gives them; no paging
            // is applied.
            var productTemplates = await _productTemplateRepository.GetListAsync(ids);
            return new ListResultDto<ProductTemplateDto>(productTemplates.Select(t => MapTo(t)).ToList());
        }

        /// <summary>
        /// 查询列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<ProductTemplateDto>> GetListAsync(GetProductTemplateInput input)
        {
            // The count and the page use the same filter, so TotalCount is the size of the whole
            // filtered set, not the page length.
            int totalCount = await _productTemplateRepository.GetCountAsync(input.Filter);
            var productTemplates = await _productTemplateRepository.GetListAsync(input.Filter,input.SkipCount,input.MaxResultCount);
            return new PagedResultDto<ProductTemplateDto>(totalCount,productTemplates.Select(t=> MapTo(t)).ToList());
        }

        [Authorize("ProductTreeManagement.ProductTemplate.Edit")]
        public async Task<ProductTemplateDto> UpdateAsync(Guid id, UpdateProductTemplateDto input)
        {
            var productTemplate = await _productTemplateRepository.GetAsync(id);
            // The uniqueness check and the root-node rename run only when the name changes, so
            // saving under the same name does not match the template itself.
            if(productTemplate.ProductName!=input.ProductName)
            {
                await CheckProductNameExistsAsync(input.ProductName);
                var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(productTemplate.ProductTreeTemplateId);
                productTreeTemplate.SetNodeName(input.ProductName);
                await _productTreeTemplateRepository.UpdateAsync(productTreeTemplate);
            }
            // ManufacturerId is not passed to Update, so it keeps the value set at creation.
            productTemplate.Update(input.ProductName,input.ProductNumber,input.ProductVersion,input.PositionNumber,input.ProductType,input.ProductCategoryId);
            productTemplate = await _productTemplateRepository.UpdateAsync(productTemplate);
            return MapTo(productTemplate);
        }
      /// <summary>
      /// ABP runs the whole method in one unit of work, so the products copied in the loop are
      /// saved or rolled back together.
      /// </summary>
      [UnitOfWork]
        public async Task CreateInstanceAsync(Guid id,CreateProductInstanceDto input)
        {
            // 根据id查询出产品体
            var productTemplate = await _productTemplateRepository.GetAsync(id);
            // FindAsync returns null rather than throwing, which allows a specific not-found
            // message for the tree.
            var tree = await _productTreeTemplateRepository.FindAsync(productTemplate.ProductTreeTemplateId);
            if (tree == null)
            {
                throw new UserFriendlyException(L["NotFoundProductTree"]);
            }           
            // New products are numbered after the existing ones; with 3 existing and Number 2 the
            // names are Name◇4 and Name◇5, and a Number of zero or less creates nothing.
            int totalCount  =await _productRepository.GetCountByTemplateIdAsync(productTemplate.Id);
            // 基于产品名称按数量产生产品体,序号接在已有数量之后
            for (int i = 0; i < input.Number; i++)
            {
                var  name = $"{productTemplate.ProductName}◇{i+ totalCount + 1}";
                await _productTemplateManager.CopyToProductAsync(productTemplate,name);
            }
        }

        /// <summary>
        /// Walks the template tree below parentId depth-first, appending mapped ProductTree copies
        /// to allList; the parent node itself is not added.
        /// </summary>
        private async Task GetChildrenListByParentIdAsync(Guid parentId, List<ProductTree> allList)
        {
            var list = await _productTreeTemplateRepository.GetListByParentIdAsync(parentId);
            if (list == null)
            {
                return;
            }
            // A whole level of siblings is appended before recursing, so each node appears after
            // all its siblings and before its own children.
            allList.AddRange(base.ObjectMapper.Map<List<ProductTreeTemplate>, List<ProductTree>>(list));
            foreach (ProductTreeTemplate model in list)
            {
                await GetChildrenListByParentIdAsync(model.Id, allList);
            }
        }

        /// <summary>
        /// Single mapping point used by every method that returns ProductTemplateDto, so mapping
        /// changes apply to all of them.
        /// </summary>
        private ProductTemplateDto MapTo(ProductTemplate model)
        {
            return base.ObjectMapper.Map<ProductTemplate, ProductTemplateDto>(model);
        }
    }
}
