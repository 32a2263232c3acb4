/*
 * Answers read-only queries over product tree nodes for any authenticated caller. Besides a paged,
 * filtered list, it returns a node's subtree in one of two shapes. The nested shape is a DTO whose
 * Children hold further DTOs, and the flat shape is one list headed by the node itself. Both
 * shapes come from two private overloads of the same recursive walk, which asks the repository for
 * each node's direct children. A last query gathers the SOP list data attached to a set of nodes
 * and fills in each list item's attachments through the list data manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Castle.Core.Internal;
using Jalrinix.AbpExtensions.Utils;
using Jalrinix.AbpExtensions.Permissions;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.Products.Dtos;
using Jalrinix.WorkList.ListDefine;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.Products
{
    [Authorize]
    public class ProductTreeLookupAppService : DeviceManagementAppService, IProductTreeLookupAppService
    {
        private readonly IProductTreeRepository _productTrees;
        private readonly IListDataRepository _listDataRepository;
        private readonly IListDataItemRepository _listDataItemRepository;
        private readonly IListDataManager _listDataManager;

        protected IProductTreeManager ProductTreeManager { get; }
        
        public ProductTreeLookupAppService(IProductTreeRepository productTrees, IProductTreeManager productTreeManager, IListDataRepository listDatas, IListDataItemRepository listDataItems, IListDataManager listDataManager) 
        {
            _productTrees = productTrees;
            ProductTreeManager = productTreeManager;
            _listDataRepository = listDatas;
            _listDataItemRepository = listDataItems;
            _listDataManager = listDataManager;
        }

        public async Task<PagedResultDto<ProductTreeDto>> GetListAsync(GetProductTreeInput input)
        {
            // Count and page share the filter and position number, so the total covers every match
            // while the page itself is cut by SkipCount and MaxResultCount.
            int resultCount = await _productTrees.GetCountAsync(
                input.Filter, input.PositionNumber);
            var result = await _productTrees.GetListAsync(
                input.Filter, input.PositionNumber, input.Sorting, input.MaxResultCount, input.SkipCount);
            return new PagedResultDto<ProductTreeDto>(
                resultCount,
                result.Select(x =>
                {
                    return ObjectMapper.Map<ProductTree, ProductTreeDto>(x);
                }).ToList()
            );
        }
        
        /// <summary>
        /// 根据Id查询该产品节点的下级所有
        /// </summary>
        /// <param name="treeId"></param>
        /// <param name="recursive">true 递归查询所有的下级 ，多层父子级关系，</param>
        /// <returns></returns>
        public async Task<ProductTreeChildrenDto> GetListAllAsync(Guid treeId,bool recursive=true)
        {
            // An unknown id raises a user-facing error logged at warning level instead of
            // returning null.
            var productTree = await _productTrees.FindAsync(treeId);
            if (productTree == null)
            {
                throw new UserFriendlyException(L["ProductTreeNotFound"], logLevel: LogLevel.Warning);
            }
            //不清除查询掉主元素，先新建
            ProductTreeChildrenDto productParentTree =ObjectMapper.Map<ProductTree,ProductTreeChildrenDto>(productTree);

            
            // With recursive set, every level below the node is nested under Children. For a root
            // R with children A and B, where A has child C, the result is R with A (holding C) and
            // B. Without it, only the direct children A and B are added, and C is never fetched.
            if (recursive)
            {
                // Relies on the mapped DTO's Children being a non-null list, since the walk
                // appends to it.
                await GetChildrenListByParentIdAsync(treeId,productParentTree.Children);
            }
            else
            {
                var trees = await _productTrees.GetListByParentIdAsync(treeId);
                productParentTree.Children.AddRange(ObjectMapper.Map< List<ProductTree>,List< ProductTreeChildrenDto>>(trees));
            }
            return productParentTree;
        }
        
        public async Task<ListResultDto<ProductTreeDto>> GetListSameLevelAllAsync(Guid treeId,bool recursive=true)
        {
            var productTree = await _productTrees.FindAsync(treeId);
            if (productTree == null)
            {
                throw new UserFriendlyException(L["ProductTreeNotFound"], logLevel: LogLevel.Warning);
            }
            //不清除查询掉主元素，先新建
            List<ProductTree> productTrees = new List<ProductTree>();
            // The requested node goes in first, so callers get it together with its descendants in
            // one list.
            productTrees.Add(productTree);
            //递归查询子集
            if (recursive)
            {
                // In flat order, each level's children are appended together before the walk
                // descends into the first of them. For R with children A and B, where A has child
                // C, the list reads R, A, B, C.
                await GetChildrenListByParentIdAsync(treeId,productTrees);
            }
            else
            {
                var trees = await _productTrees.GetListByParentIdAsync(treeId);
                productTrees.AddRange(trees);
            }
            return new ListResultDto<ProductTreeDto>(ObjectMapper.Map<List<ProductTree>, List< ProductTreeDto>>(productTrees));
        }
        /// <summary>
        /// 查询树的子集
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="childrenAllList"></param>
        /// <returns></returns>
        private async Task GetChildrenListByParentIdAsync(Guid parentId,List<ProductTreeChildrenDto> childrenAllList)
        {
            // The walk stops at a node without children. A null result returns at once, and an
            // empty one leaves the loop below with nothing to do.
            var childrenList = await _productTrees.GetListByParentIdAsync(parentId);
            if (childrenList==null)
            {
                return;
            }

            var childrenDtoList = ObjectMapper.Map<List<ProductTree>, List<ProductTreeChildrenDto>>(childrenList);
            // The children are linked into the parent's Children before recursing, so the
            // recursion fills the same DTO instances already hanging in the result.
            childrenAllList.AddRange(childrenDtoList);
            foreach (var childrenDto in childrenDtoList)
            {
                await GetChildrenListByParentIdAsync(childrenDto.Id,childrenDto.Children);
            }
        }
        
        /// <summary>
        /// 查询树的子集
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="allList"></param>
        /// <returns></returns>
        private async Task GetChildrenListByParentIdAsync(Guid parentId,List<ProductTree> allList)
        {
            // Same stopping rule as the nested overload, but entities are collected as they are
            // rather than mapped.
            var childrenList = await _productTrees.GetListByParentIdAsync(parentId);

            if (childrenList==null)
            {
                return;
            }

            // Appending all siblings before recursing gives the sibling-first order traced in
            // GetListSameLevelAllAsync.
            allList.AddRange(childrenList);
            foreach (var child in childrenList)
            {
                await GetChildrenListByParentIdAsync(child.Id, allList);
            }
        }

        /// <summary>
        /// 获取产品树SOP
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ListResultDto<ProductTreeSopWithDetailDto>> GetSopsByTreeIdAsync(GetSopsByTreeIdRequestDto input)
        {
            // Loads only the nodes whose Id is in TreeIds. Ids with no node are dropped, and a
            // repeated id does not repeat its node. Nothing here orders the result by TreeIds.
            var productTrees = await (await _productTrees.GetQueryableAsync()).Where(x => input.TreeIds.Contains(x.Id)).ToDynamicListAsync<ProductTree>();
            var result = new List<ProductTreeSopWithDetailDto>();
            foreach (var productTree in productTrees)
            {
                // List data is fetched by the tree's business type, the node's entity id and the
                // list kind "SOP". A node may have several such lists, and each one becomes its
                // own result entry.
                var listDatas=await  _listDataRepository.GetListWithDetailsByEntityTypeAsync(ProductTree.ExtendPropertyBusinessType,productTree.GetEntityId(),"SOP");
                  foreach (var listData in listDatas)
                  {
                      var listDataWithDetailDto = ObjectMapper.Map<ListDataWithDetails, ProductTreeSopWithDetailDto>(listData);
                      // The node id is set after mapping, so each entry can be traced back to its
                      // node when several nodes are requested.
                      listDataWithDetailDto.List.ProductTreeId = productTree.Id;//加入产品树id

                      // Castle's IsNullOrEmpty treats both a null and an empty item list as
                      // nothing to enrich, so attachments are filled in only when the source list
                      // has items.
                      if (!listData.Items.IsNullOrEmpty())
                      {
                          foreach (var listDataItem in listDataWithDetailDto.Items)
                          {
                              // DTO items are matched back to source items by Name, taking the
                              // first match. Two items sharing a name therefore both receive the
                              // attachments of the first.
                              var listDataItemVo = listData.Items.FirstOrDefault(x => x.Name == listDataItem.Name);
                              var attachments= await _listDataManager.GetAttachmentsAsync( listDataItemVo);
                              listDataItem.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
                          }
                        
                      }
                      result.Add(listDataWithDetailDto);
                  }
            }
            return new ListResultDto<ProductTreeSopWithDetailDto>(result);
        }
    }
}
