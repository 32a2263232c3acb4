/*
 * Manages a tree of product nodes and the SOP lists attached to those nodes. Node writes check
 * that names are unique under one parent and give each new node a generated code. Creating a root
 * node also inserts a product, and renaming a root renames that product. Tree reads walk parent
 * links one level per repository query, either into nested Children lists or into one flat list.
 * SOP lists and their items are stored as list data keyed by
 * ProductTree.ExtendPropertyBusinessType and the node's entity id, with attachments linked through
 * the list data manager. Clearing a list's EntityId leaves it unoccupied until BindSopAsync gives
 * it a node again.
 */
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.Products.Dtos;
using Jalrinix.DeviceManagement.ProductTemplates;
using Jalrinix.DeviceManagement.Shared;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Jalrinix.WorkList.ListDefine;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.Products
{
    /// <summary>
    /// ABP's RemoteService attribute with true lets the framework expose the public methods of this
    /// application service as remote HTTP endpoints.
    /// </summary>
    [RemoteService(true)]
    public class ProductTreeAppService : DeviceManagementAppService, IProductTreeAppService
    {
        /// <summary>
        /// The repositories and the manager are injected once through the constructor and shared by
        /// every method; none of these fields is reassigned afterwards.
        /// </summary>
        private readonly IProductTreeRepository _productTreeRepository;
        private readonly IProductCategoryRepository _productCategories;
        private readonly IExtendPropertyRepository _extendPropertyRepository;
        private readonly IProductRepository _productRepository;
        private readonly IProductTreeAssetRepository _productTreeAssetRepository;
        private readonly IProductTreeTemplateRepository _productTreeTemplateRepository;
        private readonly IProductTemplateRepository _productTemplateRepository;
        /// <summary>
        /// The three list-data members carry the SOP feature: lists are rows of
        /// _listDataRepository, their steps are rows of _listDataItemRepository, and name lookups
        /// and attachment links go through _listDataManager.
        /// </summary>
        private readonly IListDataRepository _listDataRepository;
        private readonly IListDataItemRepository _listDataItemRepository;
        private readonly IListDataManager _listDataManager;

        /// <summary>
        /// Within this class it is used only by CreateAsync, to obtain the code stored on a new
        /// node.
        /// </summary>
        protected IProductTreeManager ProductTreeManager { get; }

        /// <summary>
        /// The parameter names differ from the field names (productTrees goes to
        /// _productTreeRepository, products goes to _productRepository), so match them by type when
        /// adding a dependency.
        /// </summary>
        public ProductTreeAppService(IProductTreeRepository productTrees,
            IProductCategoryRepository productCategories,
            IExtendPropertyRepository extendProperties,
            IProductRepository products,
            IProductTreeManager productTreeManager,
            IProductTreeAssetRepository productTreeAssetRepository,
            IListDataRepository listDataRepository,
            IListDataItemRepository listDataItemRepository,
            IListDataManager listDataManager,
            IProductTreeTemplateRepository productTreeTemplates,
            IProductTemplateRepository productTemplates)
        {
            _productTreeRepository = productTrees;
            _productCategories = productCategories;
            _extendPropertyRepository = extendProperties;
            ProductTreeManager = productTreeManager;
            _productTreeAssetRepository = productTreeAssetRepository;
            _productRepository = products;
            _listDataRepository = listDataRepository;
            _listDataItemRepository = listDataItemRepository;
            _listDataManager = listDataManager;
            _productTreeTemplateRepository = productTreeTemplates;
            _productTemplateRepository = productTemplates;
        }



        /// <summary>
        /// Throws a warning-level user-friendly error when a node with exactly this name already
        /// sits under the same parent; with a null parentId the query compares against nodes whose
        /// ParentId is null, so root names are unique among roots only.
        /// </summary>
        public virtual async Task CheckNodeNameExistsAsync(string nodeName, Guid? parentId)
        {
            // Any hit is enough to reject; the method returns nothing and is used purely as a
            // guard before inserts and renames.
            var productTree = await _productTreeRepository
                .FindAsync(t => t.NodeName == nodeName && t.ParentId == parentId);

            if (productTree != null)
            {
                throw new UserFriendlyException(L["ProductTreeAlreadyExists"], logLevel: LogLevel.Warning);
            }
        }

        /// <summary>
        /// Validation comes before any write: the name check, then the optional category lookup.
        /// Only after both pass is the entity mapped, given its id, versions, tenant and code, and
        /// inserted.
        /// </summary>
        [Authorize("ProductTreeManagement.Products.Create")]
        public virtual async Task<ProductTreeDto> CreateAsync(CreateProductTreeDto input)
        {
            await CheckNodeNameExistsAsync(input.NodeName, input.ParentId);
            // The category is optional; when an id is given it must resolve, and the error message
            // includes that id.
            if (input.ProductCategoryId != null)
            {
                var productCategory = await _productCategories.FindAsync(input.ProductCategoryId.Value);

                if (productCategory == null)
                {
                    throw new UserFriendlyException(L["ProductCategoryNotFound", input.ProductCategoryId.Value.ToString()], logLevel: LogLevel.Warning);
                }
            }


            var productTree = ObjectMapper.Map<CreateProductTreeDto, ProductTree>(input);
            // The id is assigned here, before the version loop, because each OptionalDeviceVersion
            // below stores productTree.Id as its owner and reads it at construction time.
            productTree.SetId(GuidGenerator.Create());
            // A null OptionalDeviceVersionDtos yields an empty list, so SetAccessoriesVersion
            // always receives a list and never null.
            List<OptionalDeviceVersion> optionalDeviceVersions = new List<OptionalDeviceVersion>();
            if (input.OptionalDeviceVersionDtos != null)
            {
                foreach (var optionalDeviceVersion in input.OptionalDeviceVersionDtos)
                {
                    optionalDeviceVersions.Add(new OptionalDeviceVersion(GuidGenerator.Create(), optionalDeviceVersion.DeviceName,
                        optionalDeviceVersion.DeviceBrand, optionalDeviceVersion.DeviceVersion, productTree.Id));

                }
            }
            productTree.SetAccessoriesVersion(optionalDeviceVersions);
            // The tenant comes from the current request context, not from the input DTO.
            productTree.SetTenantId(CurrentTenant.Id);
            // The code is fetched before the insert so that the node is stored with its code in
            // the same insert.
            var code = await ProductTreeManager.GenerateCodeAsync();
            productTree.SetCode(code);
            productTree = await _productTreeRepository.InsertAsync(productTree);
            // Only a root node, meaning ParentId is null, gets a matching Product built by
            // ToProduct. UpdateAsync later finds that product by TreeId to keep its name in step
            // with the root's NodeName.
            if (productTree.ParentId == null)
            {
                var product = productTree.ToProduct(GuidGenerator.Create());
                await _productRepository.InsertAsync(product);
            }


            return ObjectMapper.Map<ProductTree, ProductTreeDto>(productTree);
        }

        /// <summary>
        /// Deletes the node with this id through the repository; this method handles no other
        /// records.
        /// </summary>
        [Authorize("ProductTreeManagement.Products.Delete")]
        public async virtual Task DeleteAsync(Guid id)
        {
            await _productTreeRepository.DeleteAsync(id);
        }

        /// <summary>
        /// Uses FindAsync rather than GetAsync, so an unknown id does not raise ABP's
        /// entity-not-found exception; whatever was found is handed to the mapper.
        /// </summary>
        public async virtual Task<ProductTreeDto> GetAsync(Guid id)
        {
            var item = await _productTreeRepository.FindAsync(id);
            return ObjectMapper.Map<ProductTree, ProductTreeDto>(item);
        }
        /// <summary>
        /// Returns the first node whose Code equals the argument; no ordering is applied to the
        /// query.
        /// </summary>
        public async virtual Task<ProductTreeDto> GetByCodeAsync(string code)
        {
            var item = await _productTreeRepository.FirstOrDefaultAsync(x => x.Code == code);
            return ObjectMapper.Map<ProductTree, ProductTreeDto>(item);
        }
        /// <summary>
        /// The argument is matched against ProductNumber, not against Code.
        /// </summary>
        public async virtual Task<ProductTreeDto> GetByProductCodeAsync(string productNumber)
        {
            var item = await _productTreeRepository.FirstOrDefaultAsync(x => x.ProductNumber == productNumber);
            return ObjectMapper.Map<ProductTree, ProductTreeDto>(item);
        }
        /// <summary>
        /// Count and page use the same Filter and PositionNumber, so totalCount covers every match
        /// while items holds only the page picked by SkipCount and MaxResultCount. For example,
        /// SkipCount 20 and MaxResultCount 10 give rows 21 to 30.
        /// </summary>
        public async virtual Task<PagedResultDto<ProductTreeDto>> GetListAsync(GetProductTreeInput input)
        {
            var totalCount = await _productTreeRepository.GetCountAsync(input.Filter, input.PositionNumber);
            var items = await _productTreeRepository.GetListAsync(input.Filter, input.PositionNumber, input.Sorting,
                       input.MaxResultCount, input.SkipCount);


            return new PagedResultDto<ProductTreeDto>(
                  totalCount,
                  items.Select(x => ObjectMapper.Map<ProductTree, ProductTreeDto>(x)).ToList());
        }

        /// <summary>
        /// 获得产品所有的节点树
        /// </summary>
        /// <param name="treeId">产品根节点Id</param>
        /// <param name="recursive">是否级联</param>
        /// <returns></returns>
        public async virtual Task<ProductTreeChildrenDto> GetListAllAsync(Guid treeId, bool recursive = true)
        {
            // The root must exist; otherwise a warning-level ProductTreeNotFound error is raised
            // before any child query.
            var productTree = await _productTreeRepository.FindAsync(treeId);
            if (productTree == null)
            {
                throw new UserFriendlyException(L["ProductTreeNotFound"], logLevel: LogLevel.Warning);
            }
            var productParentTree = ObjectMapper.Map<ProductTree, ProductTreeChildrenDto>(productTree);
            // With recursive, Children is filled through the whole depth. For root A with child B
            // and grandchild C, A.Children holds B and B.Children holds C. Without it, this method
            // adds only B, one repository call for the direct level.
            if (recursive)
            {
                await GetChildrenListByParentIdAsync(treeId, productParentTree.Children);
            }
            else
            {
                var levelTrees = await _productTreeRepository.GetListByParentIdAsync(treeId);
                productParentTree.Children.AddRange(ObjectMapper.Map<List<ProductTree>, List<ProductTreeChildrenDto>>(levelTrees));
            }

            return productParentTree;
        }
        /// <summary>
        /// Returns the same nodes as GetListAllAsync, but flattened into one list with the root
        /// first.
        /// </summary>
        public async virtual Task<ListResultDto<ProductTreeDto>> GetListSameLevelAllAsync(Guid treeId, bool recursive = true)
        {
            var productTree = await _productTreeRepository.FindAsync(treeId);
            if (productTree == null)
            {
                throw new UserFriendlyException(L["ProductTreeNotFound"], logLevel: LogLevel.Warning);
            }
            List<ProductTree> productTrees = new List<ProductTree>();
            productTrees.Add(productTree);
            // The flat helper adds a whole level before descending. With root A, children B and D,
            // and C under B, the list becomes A, B, D, C, followed by D's children.
            if (recursive)
            {
                await GetChildrenListByParentIdAsync(treeId, productTrees);
            }
            else
            {
                var levelTrees = await _productTreeRepository.GetListByParentIdAsync(treeId);
                productTrees.AddRange(levelTrees);
            }
            return new ListResultDto<ProductTreeDto>(ObjectMapper.Map<List<ProductTree>, List<ProductTreeDto>>(productTrees));
        }
        /// <summary>
        /// Loads the node, handles a rename, then replaces the accessory versions, copies the input
        /// onto the entity and saves. A failing rename check or a missing product stops the update
        /// before anything is saved.
        /// </summary>
        [Authorize("ProductTreeManagement.Products.Edit")]
        public async virtual Task<ProductTreeDto> UpdateAsync(Guid id, UpdateProductTreeDto input)
        {
            var tree = await _productTreeRepository.FindAsync(id);
            if (tree == null)
            {
                throw new UserFriendlyException(L["ProductTreeNotFound"], logLevel: LogLevel.Warning);

            }
            // The uniqueness check runs only when the name really changes. Without this guard,
            // saving a node under its own name would find the node itself and be rejected.
            if (tree.NodeName != input.NodeName)
            {
                // The check uses the stored ParentId, because this update does not move the node
                // to another parent.
                await CheckNodeNameExistsAsync(input.NodeName, tree.ParentId);
                // For a root node, the product created alongside it in CreateAsync is renamed too.
                // If no product with this TreeId exists, the update fails with ProductNotFound.
                if (tree.ParentId == null)
                {
                    var product = await _productRepository.FindAsync(t => t.TreeId == tree.Id);
                    if (product == null)
                    {
                        throw new UserFriendlyException(L["ProductNotFound"], logLevel: LogLevel.Warning);
                    }
                    product.SetProductName(input.NodeName);
                    await _productRepository.UpdateAsync(product);
                }
            }
            List<OptionalDeviceVersion> optionalDeviceVersions = new List<OptionalDeviceVersion>();
            if (input.OptionalDeviceVersionDtos != null)
            {
                foreach (var optionalDeviceVersion in input.OptionalDeviceVersionDtos)
                {
                    // Every version gets a fresh Guid on each update, so the set of versions is
                    // rebuilt from the input rather than matched to existing rows. A null list of
                    // DTOs clears the versions.
                    optionalDeviceVersions.Add(new OptionalDeviceVersion(GuidGenerator.Create(), optionalDeviceVersion.DeviceName,
                        optionalDeviceVersion.DeviceBrand, optionalDeviceVersion.DeviceVersion, tree.Id));
                }
            }

            tree.SetAccessoriesVersion(optionalDeviceVersions);
            // This Map overload copies the input onto the loaded entity instead of creating a new
            // one, so Id and other properties the mapping does not set keep their stored values.
            tree = ObjectMapper.Map(input, tree);

            tree = await _productTreeRepository.UpdateAsync(tree);

            return ObjectMapper.Map<ProductTree, ProductTreeDto>(tree);
        }

        /// <summary>
        /// Category lookup for pickers: an optional Contains filter on Name, ordered by
        /// CreationTime, then paged.
        /// </summary>
        public async virtual Task<PagedResultDto<LookupDto<Guid>>> GetProductCategoryLookupAsync(LookupRequestDto input)
        {
            var query = (await _productCategories.GetQueryableAsync())
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter));

            // Paging is applied only to the item query; the count below runs on the filtered query
            // before paging, so TotalCount is the number of all matching categories.
            var items = await AsyncExecuter.ToListAsync(query.OrderBy(x => x.CreationTime).PageBy(input.SkipCount, input.MaxResultCount));

            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = await AsyncExecuter.CountAsync(query),
                Items = ObjectMapper.Map<List<ProductCategory>, List<LookupDto<Guid>>>(items)
            };
        }

        /// <summary>
        /// 添加扩展属性设置
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("ProductTreeManagement.Products.ManageExtendProperty")]
        public async virtual Task<ExtendPropertyDto> CreateExtendPropertyAsync(CreateProductTreeExtendPropertyDto input)
        {
            // Each property created here is tied to ProductTree.ExtendPropertyBusinessType and has
            // the Text data type. GetExtendPropertiesAsync filters on that same business type to
            // read them back.
            var extendProperty = new ExtendProperty(GuidGenerator.Create(),
              input.FieldName,
              ProductTree.ExtendPropertyBusinessType,
              "",
              input.DisplayName,
              ExtendPropertyDataTypes.Text,
              0,
              tenantId: CurrentTenant.Id);

            extendProperty = await _extendPropertyRepository.InsertAsync(extendProperty);

            return ObjectMapper.Map<ExtendProperty, ExtendPropertyDto>(extendProperty);


        }

        /// <summary>
        /// 根据资产编码查找所有节点树及子集
        /// </summary>
        /// <param name="assetCode"></param>
        /// <param name="recursive">是否递归</param>
        /// <returns></returns>
        public async Task<List<ProductTreeChildrenDto>> GetListByAssetCodeAsync(string assetCode, bool recursive = false)
        {
            // Resolves the asset code to its asset rows, then loads the nodes those rows point to.
            // Each node is mapped separately and gets its own subtree when recursive is set.
            var assets = await _productTreeAssetRepository.GetListAsync(assetCode);
            var treeIds = assets.Select(t => t.ProductTreeId).ToList();
            var trees = await _productTreeRepository.GetListByIdsAsync(treeIds);
            var treeDtos = ObjectMapper.Map<List<ProductTree>, List<ProductTreeChildrenDto>>(trees);
            if (recursive)
            {
                foreach (var treeDto in treeDtos)
                {
                    await GetChildrenListByParentIdAsync(treeDto.Id, treeDto.Children);
                }
            }
            return treeDtos;
        }

        /// <summary>
        /// Fills childrenAllList with the direct children of parentId, then recurses into each
        /// child's own Children list, so the nesting is built in place. It issues one repository
        /// query per visited node, and the recursion goes as deep as the tree.
        /// </summary>
        private async Task GetChildrenListByParentIdAsync(Guid parentId, List<ProductTreeChildrenDto> childrenAllList)
        {

            var levelTrees = await _productTreeRepository.GetListByParentIdAsync(parentId);
            // A null result ends this branch. An empty list ends it as well, because the loop
            // below then runs zero times.
            if (levelTrees == null)
            {
                return;
            }

            var childrenLevelList = ObjectMapper.Map<List<ProductTree>, List<ProductTreeChildrenDto>>(levelTrees);

            // The whole level is added before recursing, so a parent's Children list is complete
            // before any grandchildren are loaded.
            childrenAllList.AddRange(childrenLevelList);

            //继续查找下一个级儿女
            foreach (var subItem in childrenLevelList)
            {
                await GetChildrenListByParentIdAsync(subItem.Id, subItem.Children);
            }

        }

        /// <summary>
        /// 递归获取下属所有实体类
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="allList"></param>
        private async Task GetChildrenListByParentIdAsync(Guid parentId, List<ProductTree> allList)
        {
            // Flat variant: every descendant of parentId is appended to the same allList, level by
            // level within each branch, which gives the order shown in GetListSameLevelAllAsync.
            var levelTrees = await _productTreeRepository.GetListByParentIdAsync(parentId);
            if (levelTrees == null)
            {
                return;
            }
            allList.AddRange(levelTrees);
            //继续查找下一个级儿女
            foreach (var subItem in levelTrees)
            {
                await GetChildrenListByParentIdAsync(subItem.Id, allList);
            }

        }

        /// <summary>
        /// Detaches an asset code from the node; the entity's RemoveAsset does the change and
        /// UpdateAsync persists it. An unknown node id gives a warning-level error.
        /// </summary>
        public async Task<ProductTreeDto> UnBindAssetCodeAsync(Guid id, BindAssetCodeDto input)
        {
            var tree = await _productTreeRepository.FindAsync(id);
            if (tree == null)
                throw new UserFriendlyException("产品树节点不存在", logLevel: LogLevel.Warning);
            tree.RemoveAsset(input.AssetCode);
            tree = await _productTreeRepository.UpdateAsync(tree);
            return ObjectMapper.Map<ProductTree, ProductTreeDto>(tree);
        }
        /// <summary>
        /// Binds an asset code to a node. A code may belong to at most one node, and binding it
        /// again to the node that already holds it passes this check.
        /// </summary>
        public async Task<ProductTreeDto> BindAssetCodeAsync(Guid id, BindAssetCodeDto input)
        {
            var model = await _productTreeRepository.FindAsync(id);
            if (model == null)
                throw new UserFriendlyException("产品树节点不存在", logLevel: LogLevel.Warning);

            // FindByDeviceAsync looks for a node that already holds this asset code. For example,
            // if node N1 holds the code, binding it to N2 throws DonotBindAssetRepeat, while
            // binding it to N1 again goes on to AddAsset.
            var boundTree = await _productTreeRepository.FindByDeviceAsync(input.AssetCode);
            if (boundTree != null && boundTree.Id != model.Id)
                throw new UserFriendlyException(L["DonotBindAssetRepeat"], logLevel: LogLevel.Warning);
            model.AddAsset(input.AssetCode);
            model = await _productTreeRepository.UpdateAsync(model);
            return ObjectMapper.Map<ProductTree, ProductTreeDto>(model);
        }

        /// <summary>
        /// Returns every extend property defined for the ProductTree business type, unpaged, read
        /// back through the same key that CreateExtendPropertyAsync writes.
        /// </summary>
        public async Task<List<ExtendPropertyDto>> GetExtendPropertiesAsync()
        {
            var list = await (await _extendPropertyRepository.GetQueryableAsync())
                .Where(x => x.EntityTypeName == ProductTree.ExtendPropertyBusinessType).ToDynamicListAsync<ExtendProperty>();
            return ObjectMapper.Map<List<ExtendProperty>, List<ExtendPropertyDto>>(list);
        }

        /// <summary>
        /// 根据资产编码查找节点树及子集
        /// </summary>
        /// <param name="assetCode"></param>
        /// <param name="recursive">是否递归</param>
        /// <returns></returns>
        public async Task<ProductTreeChildrenDto> GetOneByAssetCodeAsync(string assetCode, bool recursive = false)
        {
            //根据资产编码查找节点树
            var assets = await _productTreeAssetRepository.GetListAsync(assetCode);
            // Same lookup as GetListByAssetCodeAsync, but only the first returned node is used;
            // null is returned when the code is bound to no node.
            var treeIds = assets.Select(t => t.ProductTreeId).ToList();
            var trees = await _productTreeRepository.GetListByIdsAsync(treeIds);
            var tree = trees.FirstOrDefault();
            if (tree != null)
            {
                var treeDto = ObjectMapper.Map<ProductTree, ProductTreeChildrenDto>(tree);
                if (recursive)
                {
                    await GetChildrenListByParentIdAsync(treeDto.Id, treeDto.Children);
                }
                return treeDto;
            }

            return null;
        }

        /// <summary>
        /// Creates an SOP list with its items, or edits one when List.Id is set. The whole call
        /// runs in one ABP unit of work, while autoSave makes each insert and update flush right
        /// away so that later steps can see the new rows.
        /// </summary>
        [UnitOfWork]
        public async Task<ProductTreeSopWithDetailDto> CreateSopAsync(CreateProductTreeSopDto input)
        {
            // Rejects a null List and a null or empty Items before any lookup. GetAsync below then
            // raises ABP's not-found exception for an unknown ProductTreeId.
            Check.NotNull(input.List, nameof(input.List));
            Check.NotNullOrEmpty(input.Items, nameof(input.Items));
            //获取产品树
            var productTree = await _productTreeRepository.GetAsync(input.List.ProductTreeId);

            //判断是否是编辑
            if (input.List.Id != null)
            {
                //检查名称是否重复
                var findList = await _listDataManager.FindByNameAsync(ProductTree.ExtendPropertyBusinessType, productTree.GetEntityId(), input.List.Name);
                // A list name must be unique per node, scoped by business type and the node's
                // entity id; the list being edited may keep its own name. For example, if lists
                // id1 "Setup" and id2 "Test" belong to one node, renaming id1 to "Test" finds id2,
                // which differs from id1, and throws.
                if (findList != null && findList.Id != input.List.Id.Value)
                    throw new UserFriendlyException("SOP清单名称必须唯一", logLevel: LogLevel.Warning);
                //获得SOP数据
                var listData = await _listDataRepository.FindAsync(input.List.Id.Value);
                // The list itself must still exist; the error message shows the requested id.
                if (listData == null)
                    throw new UserFriendlyException($"SOP清单【{input.List.Id!.Value}】不存在", logLevel: LogLevel.Warning);

                listData.Description = input.List.Description;
                listData.Name = input.List.Name;

                // The list is saved before its items so that the item writes below follow a stored
                // list.
                await _listDataRepository.UpdateAsync(listData, autoSave: true);
                //更新项目数据
                foreach (var item in input.Items)
                {
                    // An input item with ListDataItemId is updated in place and one without it is
                    // added. Stored items that are absent from the input are left as they are.
                    if (item.ListDataItemId != null)
                    {
                        // UpdateListDataItem checks the item name within this list and reconciles
                        // the item's attachments with the input.
                        await UpdateListDataItem(item, listData.Id);
                    }
                    else
                    {
                        //新增项目
                        await AddListDataItem(listData, productTree.GetEntityId(), productTree.NodeName, item);
                    }
                }
            }
            else
            {
                //新增SOP
                if (await _listDataManager.FindByNameAsync(ProductTree.ExtendPropertyBusinessType, productTree.GetEntityId(), input.List.Name) != null)
                    throw new UserFriendlyException("SOP清单名称必须唯一", logLevel: LogLevel.Warning);
                // A new list is typed "SOP" and owned through the business type and the node's
                // entity id. GetSopsAsync queries with the same three values, so the list appears
                // there.
                var listData = new ListData(GuidGenerator.Create(), input.List.Name, input.List.Description, true,
                    "SOP", ProductTree.ExtendPropertyBusinessType, productTree.GetEntityId(), tenantId: CurrentTenant.Id);

                // The list is inserted with autoSave before its items, because each item below is
                // built with listData.Id.
                await _listDataRepository.InsertAsync(listData, autoSave: true);
                // The generated id is written back into input.List because the response is built
                // from the input DTOs, not reread from storage. In that response, items with null
                // or empty Attachments get an empty list.
                input.List.Id = listData.Id;

                foreach (var item in input.Items)
                {
                    // AddListDataItem stores the node's NodeName as the item's group.
                    await AddListDataItem(listData, productTree.GetEntityId(), productTree.NodeName, item);
                }
            }




            //返回新的SOP
            return new ProductTreeSopWithDetailDto
            {
                List = input.List,
                Items = input.Items.Select(x => new ProductTreeSopItemDto
                {
                    Name = x.Name,
                    Description = x.Description,
                    Sort = x.Sort,
                    Attachments = x.Attachments.IsNullOrEmpty()
                                        ? new()
                                        : x.Attachments.Select(a => new AttachmentDto
                                        {
                                            FileName = a.FileName,
                                            FileSize = a.FileSize,
                                            FileToken = a.FileToken,
                                            FileType = a.FileType,
                                        }).ToList()
                }).ToList()
            };

        }

        /// <summary>
        /// Updates one stored item of listDataId from the input, then brings its attachments in
        /// line with the input. The caller must set ListDataItemId, because it is read with the
        /// null-forgiving operator.
        /// </summary>
        private async Task UpdateListDataItem(CreateProductTreeSopItemDto item, Guid listDataId)
        {
            var checkItem = await _listDataManager.FindItemByNameAsync(listDataId, item.Name);
            if (checkItem != null)
            {
                // Another item of the same list already holding this name is rejected. A match on
                // the item itself passes, so an item can keep its name.
                if (checkItem.Id != item.ListDataItemId!.Value)
                    throw new UserFriendlyException($"SOP清单项名称必须唯一", logLevel: LogLevel.Warning);
            }

            //更新项目
            var listDataItem = await _listDataItemRepository.FindAsync(item.ListDataItemId!.Value);
            // The item must exist; otherwise the error includes its id.
            if (listDataItem == null)
                throw new UserFriendlyException($"SOP清单项【{item.ListDataItemId!.Value}】不存在", logLevel: LogLevel.Warning);

            listDataItem.Description = item.Description;
            listDataItem.Sort = item.Sort;
            listDataItem.Name = item.Name;
            await _listDataItemRepository.UpdateAsync(listDataItem, autoSave: true);

            //处理附件
            var attachments = await _listDataManager.GetAttachmentsAsync(listDataItem);
            // Removal happens only when the input carries an attachment list. A null list keeps
            // every stored attachment, while an empty list removes them all.
            if (item.Attachments != null)
            {
                // Stored tokens missing from the input are collected. For example, stored a and b
                // with input b and c gives removeTokens a.
                var removeTokens = attachments.Select(a => a.FileToken)
                    .Where(x => !item.Attachments.Select(a => a.FileToken).Contains(x))
                    .ToArray();
                await _listDataManager.RemoveAttachmentAsync(listDataItem, removeTokens);
            }

            // The `?? new()` makes a null input loop zero times. The attachments list was read
            // before the removal, but the removed tokens are not in the input, so the comparison
            // below gives the same result.
            foreach (var att in item.Attachments ?? new())
            {
                // Only tokens that are not already stored are linked; continuing the example, c is
                // linked as a new Attachment and b is left untouched.
                if (!attachments.Any(x => x.FileToken == att.FileToken))
                {
                    var attachment = new Attachment(GuidGenerator.Create(), att.FileToken, att.FileName,
                        att.FileType, att.FileSize, att.SortNum, CurrentTenant.Id);
                    await _listDataManager.LinkAttachmentToItemAsync(listDataItem, attachment);
                }

            }
        }

        /// <summary>
        /// Inserts one item under the list, with group set to the given name and the owner entity
        /// id. Then each input attachment is created with a new id and linked to the item.
        /// </summary>
        private async Task<ListDataItem> AddListDataItem(ListData listData, string entityId, string group, CreateProductTreeSopItemDto item)
        {
            //添加一个SOP项目
            var listDataItem = new ListDataItem(GuidGenerator.Create(), listData.Id, item.Name,
                group, item.Description,
                ProductTree.ExtendPropertyBusinessType, entityId, item.Sort, CurrentTenant.Id);
            // The item is saved with autoSave before any attachment is linked to it.
            await _listDataItemRepository.InsertAsync(listDataItem, autoSave: true);
            //处理附件
            if (item.Attachments.IsNullOrEmpty())
                return listDataItem;

            //新增附件
            foreach (var att in item.Attachments)
            {
                var attachment = new Attachment(GuidGenerator.Create(), att.FileToken, att.FileName,
                    att.FileType, att.FileSize, att.SortNum, CurrentTenant.Id);

                await _listDataManager.LinkAttachmentToItemAsync(listDataItem, attachment);
            }
            return listDataItem;
        }

        /// <summary>
        /// Loads the node with GetAsync, which throws when the id is unknown. It then reads every
        /// SOP list of the node with details, narrowed by Filter.
        /// </summary>
        public async Task<ListResultDto<ProductTreeSopWithDetailDto>> GetSopsAsync(GetProductTreeSopInput input)
        {
            //获取产品树
            var productTree = await _productTreeRepository.GetAsync(input.ProductTreeId);
            var lists = await _listDataRepository.GetListWithDetailsByEntityTypeAsync(ProductTree.ExtendPropertyBusinessType, productTree.GetEntityId(), "SOP", input.Filter);
            List<ProductTreeSopWithDetailDto> result = new List<ProductTreeSopWithDetailDto>();
            foreach (var listData in lists)
            {
                var listDataWithDetailDto = ObjectMapper.Map<ListDataWithDetails, ProductTreeSopWithDetailDto>(listData);
                // ProductTreeId is filled from the input because the mapping from
                // ListDataWithDetails does not supply it here.
                listDataWithDetailDto.List.ProductTreeId = input.ProductTreeId;

                // Lists with no items skip the attachment lookups.
                if (!listData.Items.IsNullOrEmpty())
                {
                    //获取明细附件
                    foreach (var listDataItem in listDataWithDetailDto.Items)
                    {
                        // Each mapped item DTO is paired with its entity by Name, taking the first
                        // match, and that entity's attachments are loaded.
                        var item = listData.Items.FirstOrDefault(x => x.Name == listDataItem.Name);
                        var attachments = await _listDataManager.GetAttachmentsAsync(item);
                        listDataItem.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
                    }
                }
                result.Add(listDataWithDetailDto);
            }
            return new ListResultDto<ProductTreeSopWithDetailDto>(result);

        }

        /// <summary>
        /// 复制SOP
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        public async Task CopySopAsync(Guid productId)
        {
            //获取产品
            var product = await _productRepository.FindAsync(productId);
            // Each failed precondition in this method logs a warning and returns without throwing,
            // so a caller gets no error for a product that cannot be copied.
            if (product == null)
            {
                Logger.LogWarning($"产品不存在：{productId}");

                return;
            }

            // Only products created from a template have SOPs to copy.
            if (product.ProductTemplateId == null)
            {
                Logger.LogWarning($"产品【{productId}】并非从模板而来");

                return;
            }
            // The product must have a tree, whose root id is used as the copy target.
            if (product.TreeId == null)
            {
                Logger.LogWarning($"产品【{productId}】没有创建树结构");

                return;
            }
            //获取模板
            var productTemplate = await _productTemplateRepository.FindAsync(product.ProductTemplateId!.Value);
            // The template must still exist, because its ProductTreeTemplateId supplies the source
            // tree.
            if (productTemplate == null)
            {
                Logger.LogWarning($"产品模板{product.ProductTemplateId}可能已经删除");

                return;
            }
            // The null-forgiving operators are backed by the checks above.
            await CopySopAsync(productTemplate.ProductTreeTemplateId, product.TreeId!.Value);
        }

        /// <summary>
        /// Gives each product node the SOP lists of the template node it came from, except those
        /// whose name it already holds. Not exposed: the product sync calls it in-process.
        /// </summary>
        internal async Task CopySopAsync(Guid productTreeTemplateId, Guid productTreeId)
        {
            //获取产品树结构列表
            var productTrees = await _productTreeRepository.GetWithChildrenAsync(productTreeId);
            //获取模板树
            var productTreeTemplates = await _productTreeTemplateRepository.GetWithChildrenAsync(productTreeTemplateId);
            //逐一遍历树节点
            foreach (var item in productTreeTemplates)
            {
                //获取模板SOP
                var lists = await _listDataRepository.GetListWithDetailsByEntityTypeAsync(ProductTreeTemplate.FullTypeName, item.GetEntityId(), "SOP");
                // Product nodes are matched to template nodes through FromProductTreeId; template
                // nodes without a matching product node are skipped together with their SOPs.
                var productTree = productTrees.FirstOrDefault(x => x.FromProductTreeId == item.Id);
                if (productTree != null)
                {
                    foreach (var listData in lists)
                    {
                        // This uses the same name scope as CreateSopAsync, so a list name the
                        // product node already has is skipped instead of causing that method's
                        // uniqueness error.
                        if (await _listDataManager.FindByNameAsync(ProductTree.ExtendPropertyBusinessType, productTree.GetEntityId(), listData.List.Name) != null)
                            continue;
                        // The item DTOs carry no ListDataItemId, and the list DTO below carries no
                        // Id, so CreateSopAsync takes its create path and adds every item.
                        List<CreateProductTreeSopItemDto> createItems = new();
                        foreach (var listDataItem in listData.Items)
                        {

                            var createItem = new CreateProductTreeSopItemDto
                            {
                                Name = listDataItem.Name,
                                Description = listDataItem.Description,
                                Sort = listDataItem.Sort
                            };
                            //获取附件
                            var attachments = await _listDataManager.GetAttachmentsAsync(listDataItem);
                            // Each template attachment is copied as file name, size, token and
                            // type, and CreateSopAsync then links a new Attachment record with the
                            // same token to the copied item.
                            createItem.Attachments = attachments
                                .Select(x => new CreateAttachmentDto
                                {
                                    FileName = x.FileName,
                                    FileSize = x.FileSize,
                                    FileToken = x.FileToken,
                                    FileType = x.FileType,
                                }).ToList();
                            // A template list with no items gives an empty createItems, and
                            // CreateSopAsync's Check.NotNullOrEmpty then throws, which ends the
                            // whole copy.
                            createItems.Add(createItem);
                        }

                        //写入SOP
                        await CreateSopAsync(new CreateProductTreeSopDto
                        {
                            List = new ProductTreeSopDto
                            {
                                Name = listData.List.Name,
                                Description = listData.List.Description,
                                ProductTreeId = productTree.Id
                            },
                            Items = createItems
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Detaches a list from its node by clearing EntityId; the list and its items remain stored
        /// and GetUnoccupiedSopsAsync lists it until BindSopAsync assigns it again. GetAsync throws
        /// when either id is unknown.
        /// </summary>
        public async Task RemoveSopAsync(Guid treeId, Guid listDataId)
        {
            var productTree = await _productTreeRepository.GetAsync(treeId);
            var listData = await _listDataRepository.GetAsync(listDataId);
            listData.EntityId = null;
            await _listDataRepository.UpdateAsync(listData, autoSave: true);
        }

        /// <summary>
        /// Deletes one item by id; the two GetAsync calls before it throw when the node or the list
        /// does not exist.
        /// </summary>
        public async Task RemoveSopItemAsync(Guid treeId, Guid listDataId, Guid listDataItemId)
        {
            var productTree = await _productTreeRepository.GetAsync(treeId);
            var listData = await _listDataRepository.GetAsync(listDataId);
            await _listDataItemRepository.DeleteAsync(listDataItemId, autoSave: true);
        }

        /// <summary>
        /// Renames or redescribes a list under the same per-node uniqueness rule as the edit path
        /// of CreateSopAsync. A null Id throws InvalidOperationException when its Value is read.
        /// </summary>
        public async Task UpdateSopAsync(ProductTreeSopDto input)
        {
            var productTree = await _productTreeRepository.GetAsync(input.ProductTreeId);
            var findList = await _listDataManager.FindByNameAsync(ProductTree.ExtendPropertyBusinessType, productTree.GetEntityId(), input.Name);
            if (findList != null && findList.Id != input.Id!.Value)
                throw new UserFriendlyException("SOP清单名称必须唯一", logLevel: LogLevel.Warning);
            var listData = await _listDataRepository.FindAsync(input.Id!.Value);
            if (listData == null)
                throw new UserFriendlyException($"SOP清单【{input.Id!.Value}】不存在", logLevel: LogLevel.Warning);

            listData.Description = input.Description;
            listData.Name = input.Name;

            await _listDataRepository.UpdateAsync(listData, autoSave: true);
        }

        /// <summary>
        /// Checks that the node exists, then delegates to UpdateListDataItem, so
        /// input.ListDataItemId must be set and the item name must be unique within listDataId.
        /// </summary>
        public async Task UpdateSopItemAsync(Guid treeId, Guid listDataId, CreateProductTreeSopItemDto input)
        {
            var productTree = await _productTreeRepository.GetAsync(treeId);
            await UpdateListDataItem(input, listDataId);
        }

        /// <summary>
        /// Builds one list with its items. Unlike GetSopsAsync, it loads each item's attachments
        /// straight from that item's entity, so nothing is matched by name.
        /// </summary>
        public async Task<ProductTreeSopWithDetailDto> GetSopAsync(Guid treeId, Guid listDataId)
        {
            var productTree = await _productTreeRepository.GetAsync(treeId);
            var listData = await _listDataRepository.GetAsync(listDataId);
            // Items are selected only by ListDataId; no ordering is applied.
            var listDataItems = await (await _listDataItemRepository.GetQueryableAsync())
                .Where(x => x.ListDataId == listDataId)
                .ToDynamicListAsync<ListDataItem>();
            ProductTreeSopWithDetailDto result = new ProductTreeSopWithDetailDto
            {
            };
            var list = ObjectMapper.Map<ListData, ProductTreeSopDto>(listData);
            result.List = list;
            //获取附件
            foreach (var listDataItem in listDataItems)
            {
                var item = ObjectMapper.Map<ListDataItem, ProductTreeSopItemDto>(listDataItem);
                var attachments = await _listDataManager.GetAttachmentsAsync(listDataItem);
                item.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
                result.Items.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Adds one item to an existing list, using the node's NodeName as the group as
        /// CreateSopAsync does. GetAsync throws when the node or the list is unknown.
        /// </summary>
        public async Task AddSopItemAsync(Guid treeId, Guid listDataId, CreateProductTreeSopItemDto input)
        {
            //获取产品树
            var productTree = await _productTreeRepository.GetAsync(treeId);
            //是否存在该SOP
            var listData = await _listDataRepository.GetAsync(listDataId);
            await AddListDataItem(listData, productTree.GetEntityId(), productTree.NodeName, input);
        }

        /// <summary>
        /// Lists SOP lists of the ProductTree business type that have no owning node, that is, a
        /// null or empty EntityId, such as those cleared by RemoveSopAsync.
        /// </summary>
        public async Task<PagedResultDto<ListDataWithDetailsDto>> GetUnoccupiedSopsAsync(FilterPagedRequestDto input)
        {
            var query = (await _listDataRepository.GetQueryableAsync())
                .Where(x => x.EntityTypeName == ProductTree.ExtendPropertyBusinessType && string.IsNullOrEmpty(x.EntityId))
                .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Name.Contains(input.Filter));
            // Counted after the filter and before paging, so the total is that of the matching lists.
            var count = await query.CountAsync();
            // Only the counted, filtered query is paged, so count and page agree on which lists
            // match.
            var lists = await query
                .PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<ListData>();
            List<ListDataWithDetailsDto> result = new();
            foreach (var listData in lists)
            {
                var listDataWithDetailDto = new ListDataWithDetailsDto()
                {
                    List = ObjectMapper.Map<ListData, ListDataDto>(listData)
                };
                // Items are loaded per list, one manager call for each list on the page.
                var listDataItems = await _listDataManager.FindItemsAsync(listData.Id);
                var sopdtos = ObjectMapper.Map<List<ListDataItem>, List<ListDataItemDto>>(listDataItems);
                listDataWithDetailDto.Items = sopdtos;
                // The attachment loop runs only when the list has items.
                if (!listDataItems.IsNullOrEmpty())
                {
                    //获取明细附件
                    foreach (var listDataItem in listDataWithDetailDto.Items)
                    {
                        // As in GetSopsAsync, each item DTO is paired with its entity by Name,
                        // taking the first match.
                        var item = listDataItems.FirstOrDefault(x => x.Name == listDataItem.Name);
                        var attachments = await _listDataManager.GetAttachmentsAsync(item);
                        listDataItem.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
                    }
                }
                result.Add(listDataWithDetailDto);
            }
            return new PagedResultDto<ListDataWithDetailsDto>(count, result);
        }

        /// <summary>
        /// Assigns a list to a node by setting EntityId to the node's entity id. The list then
        /// leaves GetUnoccupiedSopsAsync and appears in GetSopsAsync for that node.
        /// </summary>
        public async Task BindSopAsync(Guid treeId, Guid listDataId)
        {
            //获取产品树
            var productTree = await _productTreeRepository.GetAsync(treeId);
            //是否存在该SOP
            var listData = await _listDataRepository.GetAsync(listDataId);
            listData.EntityId = productTree.GetEntityId();
            await _listDataRepository.UpdateAsync(listData, autoSave: true);
        }
    }
}
