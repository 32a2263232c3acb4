/*
 * Manages products: pages them with their pending update state, renames and deletes them, and
 * brings an existing product's tree back in line with its template. SyncProductTreeAsync loads the
 * product and its template, then branches on the requested action: 处置措施 copies SOP lists through
 * ProductTreeAppService, FMECA queues a failure-mode background job, and any other action adds
 * template nodes the product tree lacks. Product tree nodes are matched to template nodes through
 * FromProductTreeId. Deletion is refused once a product's tree holds more than one node.
 */
using Jalrinix.Common.Dtos;
using Jalrinix.DeviceManagement.Products.Dtos;
using Jalrinix.DeviceManagement.ProductTemplates;
using Jalrinix.WorkList.Categorys.Dtos;
using Jalrinix.WorkList.ListDefine;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;

namespace Jalrinix.DeviceManagement.Products
{
    [Authorize]
    public class ProductAppService : DeviceManagementAppService, IProductAppService
    {
        private readonly IProductRepository _productRepository;
        private readonly IProductTreeRepository _productTreeRepository;
        private readonly IProductTreeTemplateRepository _productTreeTemplateRepository;
        private readonly IProductTemplateRepository _productTemplateRepository;
        private readonly IListDataRepository _listDataRepository;
        private readonly IListDataItemRepository _listDataItemRepository;
        private readonly IProductTemplateManager _productTemplateManager;
        private readonly FailureModes.IFailureModeManager _failureModeManager;
        /// <summary>
        /// Used only to queue the FMECA failure-mode job, so that work is not done inside the sync
        /// request itself.
        /// </summary>
        private readonly IBackgroundJobManager _backgroundJobManager;
        public ProductAppService(IProductRepository products
            , IProductTreeRepository productTreeRepository
            , IProductTreeTemplateRepository productTreeTemplateRepository
            , IProductTemplateRepository productTemplateRepository
            , IListDataRepository listDataRepository
            , IListDataItemRepository listDataItemRepository
            , IProductTemplateManager productTemplateManager
            , FailureModes.IFailureModeManager failureModeManager,
            IBackgroundJobManager backgroundJobManager)
        {
            _productRepository = products;
            _productTreeRepository = productTreeRepository;
            _productTreeTemplateRepository = productTreeTemplateRepository;
            _productTemplateRepository = productTemplateRepository;
            _listDataRepository = listDataRepository;
            _listDataItemRepository = listDataItemRepository;
            _productTemplateManager = productTemplateManager;
            _failureModeManager = failureModeManager;
            _backgroundJobManager = backgroundJobManager;
        }

        public async Task<PagedResultDto<ProductDto>> GetListAsync(GetProductListInput input)
        {
            // List and count take the same filters, but the count leaves out sorting and paging,
            // so totalCount is every matching product and not just this page.
            var list = await _productRepository.GetListAsync(input.Filter, input.PositionNumber, input.ProductTemplateId, input.DeviceCode, input.Sorting, input.MaxResultCount, input.SkipCount, true);
            var totalCount = await _productRepository.GetCountAsync(input.Filter, input.PositionNumber, input.ProductTemplateId, input.DeviceCode);
            var lists = new List<ProductDto>();
            foreach (var item in list)
            {
                var dto = ObjectMapper.Map<Product, ProductDto>(item);
                // ProductUpdateStates comes from the entity's GetUpdateCode; IsUpdate is false
                // when UpdateCode is null or empty and true otherwise.
                dto.ProductUpdateStates = item.GetUpdateCode();
                dto.IsUpdate = !item.UpdateCode.IsNullOrEmpty();
                lists.Add(dto);
            }
            return new PagedResultDto<ProductDto>(totalCount, lists);
        }

        /// <summary>
        /// 同步产品树
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task SyncProductTreeAsync(SyncProductTreeDto input)
        {
            // GetAsync throws an entity-not-found error for an unknown id, so the checks below
            // never see a null product.
            var product = await _productRepository.GetAsync(input.ProductId);
            // A product with no template or no tree has nothing to sync against, so the call is
            // rejected with a user-facing message.
            if (!product.ProductTemplateId.HasValue || !product.TreeId.HasValue)
                throw new UserFriendlyException("没有新的内容可更新");
            var productTemplate = await _productTemplateRepository.GetAsync(product.ProductTemplateId.Value);
            switch (input.Action)
            {

                case ProductUpdateState.处置措施:
                    await UpdateListDataAsync(productTemplate.ProductTreeTemplateId, product.TreeId.Value);
                    break;
                case ProductUpdateState.FMECA:
                    // Only the product id and its tenant are queued; the call returns once the job
                    // is enqueued, and the failure modes are built later by the job.
                    await _backgroundJobManager.EnqueueAsync(new FailureModes.CreateFailureModeByProductJobArgs()
                    {
                        ProductId = product.Id,
                        TenantId = product.TenantId
                    }, BackgroundJobPriority.Normal);
                    break;
                // Any action other than the two named cases, including enum values added later,
                // falls through to default and runs the tree-node sync.
                default:
                    await UpdateProductTreeAsync(productTemplate.ProductTreeTemplateId, product.TreeId.Value);
                    break;

            }
        }

        /// <summary>
        /// 更新项目树
        /// </summary>
        /// <returns></returns>
        private async Task UpdateProductTreeAsync(Guid productTreeTemplateId, Guid productTreeId, bool isUpdateDeleted = false)
        {
            // Both trees are loaded once, before any copy, so nodes added by CopySubTreesAsync
            // during the loop are never found by later lookups in productTrees.
            var productTreeTemplates = await _productTreeTemplateRepository.GetWithChildrenAsync(productTreeTemplateId, true);
            var productTrees = await _productTreeRepository.GetWithChildrenAsync(productTreeId, true);
            foreach (var productTreeTemplate in productTreeTemplates)
            {
                // Example: template root R has child A, and A has child B, while the product tree
                // holds only the copy of R. A has no copy but its parent R does, so A's subtree is
                // copied under R's copy. B also has no copy, but its parent A had none when
                // productTrees was loaded, so B is skipped here.
                if (productTrees.FirstOrDefault(x => x.FromProductTreeId == productTreeTemplate.Id) == null)
                {
                    //处理根节点下的子树
                    if (productTreeTemplate.ParentId.HasValue)
                    {
                        var parent = productTreeTemplates.FirstOrDefault(x => x.Id == productTreeTemplate.ParentId.Value);
                        if (parent != null)
                        {
                            var productTree = productTrees.FirstOrDefault(x => x.FromProductTreeId == parent.Id);
                            // No copy of the parent yet: it was copied above with its whole subtree.
                            if (productTree != null)
                                await _productTemplateManager.CopySubTreesAsync(productTreeTemplate.Id, productTree.Id);
                        }
                    }
                }
            }
            // With the default false, which is what SyncProductTreeAsync passes, the method only
            // adds nodes and never removes any.
            if (!isUpdateDeleted)
                return;
            //删除被删除的节点

            var remove = new List<ProductTree>();
            foreach (var productTree in productTrees)
            {
                // A product node is removed when no template node's Id equals its
                // FromProductTreeId, meaning its source node is no longer in the template.
                if (!productTreeTemplates.Any(x => x.Id == productTree.FromProductTreeId))
                {
                    remove.Add(productTree);
                }
            }
            // The true argument saves the deletion at once instead of waiting for the unit of work
            // to complete.
            await _productTreeRepository.DeleteManyAsync(remove, true);
        }
        /// <summary>
        /// Collects every descendant of parentId depth-first: each level's nodes are appended
        /// before recursing into them, so a parent always comes before its descendants in allList.
        /// A null list ends that branch, and an empty list adds nothing.
        /// </summary>
        private async Task GetChildrenListByParentIdAsync(Guid parentId, List<ProductTreeTemplate> allList)
        {
            var list = await _productTreeTemplateRepository.GetListByParentIdAsync(parentId);
            if (list == null) return;
            allList.AddRange(list);
            foreach (var item in list)
            {
                await GetChildrenListByParentIdAsync(item.Id, allList);
            }
        }
        /// <summary>
        /// Same walk as the template overload, over nodes read from the product tree repository.
        /// </summary>
        private async Task GetChildrenListByParentIdAsync(Guid parentId, List<ProductTree> allList)
        {
            var list = await _productTreeRepository.GetListByParentIdAsync(parentId);
            if (list == null) return;
            allList.AddRange(list);
            foreach (var item in list)
            {
                await GetChildrenListByParentIdAsync(item.Id, allList);
            }
        }
        private async Task UpdateListDataAsync(Guid productTreeTemplateId, Guid productTreeId)
        {
            // Same copy as for a new product; lists the product nodes already hold are kept as they are.
            await LazyServiceProvider.LazyGetRequiredService<ProductTreeAppService>().CopySopAsync(productTreeTemplateId, productTreeId);
        }

        private async Task UpdateFailureModeAsync() { }
        /// <summary>
        /// 修改产品
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ProductDto> UpdateAsync(Guid id, UpdateProductDto input)
        {
            // Only ProductName is taken from the input; every other property is saved as it was
            // loaded.
            var model = await _productRepository.GetAsync(id);
            model.ProductName = input.ProductName;
            model = await _productRepository.UpdateAsync(model);
            return ObjectMapper.Map<Product, ProductDto>(model);
        }
        /// <summary>
        /// If the product's tree holds more than one loaded node, deletion is refused with the
        /// localized DeleteProuctError message. Otherwise the tree node whose Id is TreeId is
        /// deleted first, then the product, and each deletion is saved immediately.
        /// </summary>
        public async Task DeleteAsync(Guid id)
        {
            var product = await _productRepository.GetAsync(id);
            // A product with no TreeId skips the tree check and is deleted directly.
            if (product.TreeId != null)
            {
                var list = await _productTreeRepository.GetWithChildrenAsync(product.TreeId.Value, false);
                if (list.Count > 1)
                {
                    throw new UserFriendlyException(L["DeleteProuctError"]);
                }
                await _productTreeRepository.DeleteAsync(x => x.Id == product.TreeId.Value, true);
            }
            await _productRepository.DeleteAsync(id, true);

        }
    }
}
