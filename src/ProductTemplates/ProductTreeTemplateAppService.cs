/*
 * Application service for product tree template nodes and the SOP lists attached to them. Node
 * create, update and delete check sibling name uniqueness and child or instance links, then ask
 * the product manager to regenerate codes before the node is written. SOP lists are ListData rows
 * keyed by ProductTreeTemplate.FullTypeName plus the node's entity id, and their items own
 * attachments through the list data manager. A list is detached by clearing its EntityId. Detached
 * lists show up in GetUnoccupiedSopsAsync, and BindSopAsync can attach one to a node again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using System.Linq.Dynamic.Core;
using Jalrinix.DeviceManagement.Products;
using Jalrinix.DeviceManagement.ProductTemplates.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Jalrinix.DeviceManagement.Shared;
using Jalrinix.WorkList.ListDefine;
using Jalrinix.AttachmentManagement.Attachments;
using Castle.Core.Internal;
using Jalrinix.WorkList;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.DeviceManagement.ProductTemplates;

[Authorize("ProductTreeManagement.ProductTreeTemplate")]
public class ProductTreeTemplateAppService : DeviceManagementAppService, IProductTreeTemplateAppService
{
    /// <summary>
    /// Repositories and managers are assigned once in the constructor and shared by every method.
    /// Nodes, SOP lists, list items and attachments are each reached only through these.
    /// </summary>
    private readonly IProductTreeTemplateRepository _productTreeTemplateRepository;
    private readonly IProductTemplateRepository _productTemplateRepository;
    private readonly IProductTreeManager _productTreeManager;
    private readonly IProductManager _productManager;
    private readonly IProductTreeRepository _productTreeRepository;
    private readonly IListDataRepository _listDataRepository;
    private readonly IListDataItemRepository _listDataItemRepository;
    private readonly IAttachmentManager _attachmentManager;
    private readonly IListDataManager _listDataManager;

    public ProductTreeTemplateAppService(IProductTreeTemplateRepository productTreeTemplateRepository,IProductTemplateRepository productTemplateRepository, 
                                          IProductTreeManager productTreeManager,
                                          IProductRepository productRepository,
                                          IProductManager productManager,
                                          IProductTreeRepository productTreeRepository,
                                          IListDataRepository listDataRepository,
                                          IListDataItemRepository listDataItemRepository,
                                          IAttachmentManager attachmentManager,
                                          IListDataManager listDataManager)
    {
        _productTreeTemplateRepository = productTreeTemplateRepository;
        _productTreeManager = productTreeManager;
        _productManager = productManager;
        _productTreeRepository = productTreeRepository;
        _productTemplateRepository = productTemplateRepository;
        _listDataRepository = listDataRepository;
        _listDataItemRepository = listDataItemRepository;
        _attachmentManager = attachmentManager;
        _listDataManager = listDataManager;
    }

    /// <summary>
    /// Names must be unique among siblings, meaning nodes with the same ParentId. A null parentId
    /// compares against root nodes only, so two children of different parents may share a name.
    /// </summary>
    private async Task CheckNodeNameExistsAsync(string nodeName, Guid? parentId)
    {
        if (await _productTreeTemplateRepository.FindAsync(t => t.NodeName == nodeName && t.ParentId == parentId) != null)
        {
            throw new UserFriendlyException(L["ProductTreeTemplateAlreadyExists"]);
        }
    }

    [Authorize("ProductTreeManagement.ProductTreeTemplate.Create")]
    public async Task<ProductTreeTemplateDto> CreateAsync(CreateProductTreeTemplateDto input)
    {

        // The duplicate check runs before a code is generated or anything is built, so a clash
        // stops the call with nothing written.
        await CheckNodeNameExistsAsync(input.NodeName, input.ParentId);

        //获取下一个编码
        var code =await _productTreeManager.GenerateCodeAsync();

        var model = new ProductTreeTemplate(
            GuidGenerator.Create(),
            input.NodeName,
            input.Function,
            input.PositionNumber,
            input.NodeNumber,
            input.Level,
            input.Profession,
            input.DeviceSpecAskFor,
            code,
            input.SortNum,
            input.ParentId,
            input.ManufacturerId,
            CurrentTenant.Id
        );

        // Every requested device version becomes a new entity with a fresh id tied to model.Id. A
        // null list yields an empty set rather than an error.
        List<OptionalDeviceVersionTemplate> optionalDeviceVersions = new List<OptionalDeviceVersionTemplate>();
        if (input.OptionalDeviceVersionDtos != null)
        {
            foreach (var optionalDeviceVersionDto in input.OptionalDeviceVersionDtos)
            {
                optionalDeviceVersions.Add(new OptionalDeviceVersionTemplate(GuidGenerator.Create(), optionalDeviceVersionDto.DeviceName, optionalDeviceVersionDto.DeviceBrand, optionalDeviceVersionDto.DeviceVersion, model.Id));
            }
        }
        model.SetAccessoriesVersion(optionalDeviceVersions);

        // Only child nodes can be created here; a request without ParentId is rejected. The model
        // was built only in memory, so nothing has been persisted at this point.
        if (model.ParentId==null)
        {
            throw new UserFriendlyException(L["MultiplePrimaryTreeNodes"]);
        }
        else
        {   //修改父节点的编码
            // The parent's code is regenerated before the insert, because adding a child changes
            // the parent node.
            await _productManager.ProductUpdateCodeAsync((Guid)input.ParentId, ProductUpdateState.ChangeProduct);
        }

        // The returned entity, not the local instance, is mapped so the DTO reflects what the
        // repository produced.
        model = await _productTreeTemplateRepository.InsertAsync(model);
        return MapTo(model);
    }
    
    

    [Authorize("ProductTreeManagement.ProductTreeTemplate.Delete")]
    public async Task DeleteAsync(Guid id)
    {

        // GetAsync throws when the id is unknown, so the instance and child checks below always
        // see an existing node.
        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(id);

        // A node that any product tree instance was created from cannot be deleted.
        if (await _productTreeRepository.FindByTemplateIdAsync(id) != null)
        {
            throw new UserFriendlyException(L["DeleteProuctTreeInstanceError"]);
        }

        //校验如果存在子项则不允许删除
        var children = await _productTreeTemplateRepository.GetListByParentIdAsync(productTreeTemplate.Id);
        // Only leaf nodes may be removed; deleting a parent would orphan its subtree.
        if (children != null && children.Any())
        {
            throw new UserFriendlyException(L["DeleteProuctTreeError"]);
        }

        // For a child node the parent's code is regenerated. A root node has no parent, so its own
        // id is passed instead, before the row is deleted on the next step.
        var changedNodeId = id;
        if (productTreeTemplate.ParentId != null)
        {
            //修改父节点的编码
            changedNodeId = productTreeTemplate.ParentId.Value;
        }

        await _productManager.ProductUpdateCodeAsync(changedNodeId, ProductUpdateState.ChangeProduct);
        await _productTreeTemplateRepository.DeleteAsync(id);


    }

    public async Task<ProductTreeTemplateDto> GetAsync(Guid id)
    {
        // FindAsync returns null for an unknown id, and that null is passed straight to the
        // mapper.
        var model = await _productTreeTemplateRepository.FindAsync(id);
        return MapTo(model);
    }

    /// <summary>
    /// Builds the whole subtree under one node. The root DTO's Children list is filled in place by
    /// the recursive helper, level by level.
    /// </summary>
    public async Task<ProductTreeTemplateChildrenDto> GetListAllAsync(Guid productTreeTemplateId)
    {
        var parentTreeTemplate = await _productTreeTemplateRepository.FindAsync(productTreeTemplateId);

        if (parentTreeTemplate==null)
        {
            throw new UserFriendlyException(L["ProductTreeTemplateNotFound"]);
        }
        

        // Mapping yields an empty Children list, which the recursive call then appends to.
        var parentTreeTemplateDto=ObjectMapper.Map<ProductTreeTemplate, ProductTreeTemplateChildrenDto>(parentTreeTemplate);

        //递归获取子节点
        await GetChildrenListByParentIdAsync(productTreeTemplateId, parentTreeTemplateDto.Children);

        return parentTreeTemplateDto;
    }

    /// <summary>
    /// Depth-first walk that issues one repository query per visited node. Example: a root with two
    /// children, each with one grandchild, takes five queries, including three that return nothing
    /// for the leaves. Each level's DTOs are added to the caller's list before their own Children
    /// are filled.
    /// </summary>
    private async Task GetChildrenListByParentIdAsync(Guid parentId, List<ProductTreeTemplateChildrenDto> childrenAllList)
    {
        //获取当前节点的所有子节点
        var children = await _productTreeTemplateRepository.GetListByParentIdAsync(parentId);

        // A leaf ends the recursion, leaving its Children list as the mapper produced it.
        if (children == null || !children.Any())
        {
            return;
        }

        var childrenDtos=ObjectMapper.Map<List<ProductTreeTemplate>, List<ProductTreeTemplateChildrenDto>>(children);

        //添加至结果集
        childrenAllList.AddRange(childrenDtos);

        //查询下一级子节点
        foreach (var productTreeTemplateDto in childrenDtos)
        {
            // Each child DTO passes its own Children list, so results nest rather than flatten.
            await GetChildrenListByParentIdAsync(productTreeTemplateDto.Id, productTreeTemplateDto.Children);
        }

    }

    [Authorize("ProductTreeManagement.ProductTreeTemplate.Edit")]
    public async Task<ProductTreeTemplateDto> UpdateAsync(Guid id, CreateProductTreeTemplateDto input)
    {

        var model = await _productTreeTemplateRepository.FindAsync(id);
        
        // Unlike GetAsync, a missing node here raises a user-facing error instead of mapping null.
        if (model == null)
        {
            throw new UserFriendlyException(L["ProductTreeTemplateNotFound"]);
        }

        //如果是修改节点名称 则需要判断是否已存在 存在则显示已存在
        if (model.NodeName != input.NodeName)
        {
            // The sibling check is scoped to the node's current ParentId, because an update never
            // moves a node.
            await CheckNodeNameExistsAsync(input.NodeName, model.ParentId);

            // Renaming a root node also renames the product template linked to it through
            // ProductTreeTemplateId. That template must exist, or the update stops before the node
            // is changed.
            if (model.ParentId==null)
            {
                var productTemplate = await _productTemplateRepository.FindAsync(t => t.ProductTreeTemplateId == model.Id);

                if (productTemplate == null)
                {
                    throw new UserFriendlyException(L["ProductTemplateNotFound"]);
                }

                productTemplate.SetProductName(input.NodeName);
                await _productTemplateRepository.UpdateAsync(productTemplate);


            }
           
        }
        // Update does not take ParentId or the generated code, so both keep their stored values.
        model.Update(
            input.NodeName,
            input.Function,
            input.PositionNumber,
            input.NodeNumber,
            input.SortNum,
            input.Level,
            input.Profession,
            input.DeviceSpecAskFor,
            input.ManufacturerId
        );

        // The device version set is rebuilt from the request on every update with new ids. A null
        // list therefore ends with an empty set.
        List<OptionalDeviceVersionTemplate> optionalDeviceVersions = new List<OptionalDeviceVersionTemplate>();
        if (input.OptionalDeviceVersionDtos != null)
        {
            foreach (var optionalDeviceVersionDto in input.OptionalDeviceVersionDtos)
            {
                optionalDeviceVersions.Add(new OptionalDeviceVersionTemplate(GuidGenerator.Create(), optionalDeviceVersionDto.DeviceName, optionalDeviceVersionDto.DeviceBrand, optionalDeviceVersionDto.DeviceVersion, model.Id));

            }
        }
        model.SetAccessoriesVersion(optionalDeviceVersions);
        // Here the node's own id is passed, whereas create and delete pass the parent's id.
        await _productManager.ProductUpdateCodeAsync(id, ProductUpdateState.ChangeProduct);
        model = await _productTreeTemplateRepository.UpdateAsync(model);
        return MapTo(model);
    }


    private ProductTreeTemplateDto MapTo(ProductTreeTemplate model)
    {
        return ObjectMapper.Map<ProductTreeTemplate, ProductTreeTemplateDto>(model);
    }

    /// <summary>
    /// A list belongs to a node only when both the entity type name and the entity id string match.
    /// A detached list with a null EntityId never matches.
    /// </summary>
    private static bool BelongsToTemplate(ListData listData, ProductTreeTemplate template)
    {
        return listData.EntityTypeName == ProductTreeTemplate.FullTypeName
               && listData.EntityId == template.GetEntityId();
    }

    /// <summary>
    /// Loads a list and checks ownership. GetAsync already throws for an unknown id, and a list
    /// owned by another node is reported with the same not-found exception.
    /// </summary>
    private async Task<ListData> GetSopOfTemplateAsync(ProductTreeTemplate template, Guid listDataId)
    {
        var listData = await _listDataRepository.GetAsync(listDataId);
        if (!BelongsToTemplate(listData, template))
        {
            throw new EntityNotFoundException(typeof(ListData), listDataId);
        }
        return listData;
    }

    /// <summary>
    /// One call either creates a list with its items or updates an existing list. Input.List.Id
    /// chooses the path, and on the update path each item's ListDataItemId decides whether that
    /// item is updated or added.
    /// </summary>
    public async Task<ProductTreeTemplateSopWithDetailDto> CreateSopAsync(CreateProductTreeTemplateSopDto input)
    {
        // Both checks run before any lookup; an empty item array is rejected as well as a null
        // one.
        Check.NotNull(input.List, nameof(input.List));
        Check.NotNullOrEmpty(input.Items, nameof(input.Items));
        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(input.List.ProductTreeTemplateId);

        if (input.List.Id!=null)
        {
            //验证
            var sameNameList=await _listDataManager.FindByNameAsync(ProductTreeTemplate.FullTypeName, productTreeTemplate.GetEntityId(), input.List.Name);
            // A list with the same name under this node is allowed only if it is the list being
            // edited.
            if (sameNameList!=null&& sameNameList.Id!=input.List.Id.Value)
            {
                throw new UserFriendlyException("SOP清单名称必须唯一");
            }
            var listData = await _listDataRepository.FindAsync(input.List.Id.Value);
            if (listData == null || !BelongsToTemplate(listData, productTreeTemplate))
            {
                throw new UserFriendlyException($"SOP清单【{input.List.Id.Value}】不存在");
            }
            //修改
            listData.Description = input.List.Description;
            listData.Name = input.List.Name;
            await _listDataRepository.UpdateAsync(listData, autoSave: true);

            // Items missing from the request are left in place; this loop only updates or adds.
            foreach (var listDataItem in input.Items)
            {
                if (listDataItem.ListDataItemId != null)
                {//修改
                    await UpdateListDataItem(listDataItem, listData.Id);
                }
                else//新增
                {
                    await AddListDataItem(listData, productTreeTemplate.GetEntityId(), productTreeTemplate.NodeName, listDataItem);
                }
            }
        }
        else
        {
            //Id为空新增Sop以及子项
            if (await _listDataManager.FindByNameAsync(ProductTreeTemplate.FullTypeName, productTreeTemplate.GetEntityId(), input.List.Name) != null)
            {
                throw new UserFriendlyException("SOP清单名称必须唯一");
            }
            // The node's NodeName is later used as each item's group, and the list is scoped by
            // FullTypeName plus the node's entity id.
            var listData = new ListData(GuidGenerator.Create(), input.List.Name, input.List.Description,
                true, "SOP", ProductTreeTemplate.FullTypeName, productTreeTemplate.GetEntityId(), null, null, CurrentTenant.Id);

            // autoSave is set so the list row exists before items reference its id.
            await _listDataRepository.InsertAsync(listData, autoSave: true);
            // The generated id is written back into the request so that the returned DTO carries
            // it.
            input.List.Id = listData.Id;
            foreach (var listDataItem in input.Items)
            {
                //新增
                await AddListDataItem(listData, productTreeTemplate.GetEntityId(), productTreeTemplate.NodeName, listDataItem);

            }
        }

        //返回最新的sop和子项
        return new ProductTreeTemplateSopWithDetailDto()
        {
            List = input.List,
            Items = input.Items.Select(x => new ProductTreeTemplateSopItemDto()
            {
               
                Name = x.Name,
                Description = x.Description,
                Sort= x.Sort,
                Attachments = x.Attachments.IsNullOrEmpty() ? new List<AttachmentDto>() : x.Attachments.Select(a => new AttachmentDto()
                {
                    FileName = a.FileName,
                    FileSize = a.FileSize,
                    FileToken = a.FileToken,
                    FileType = a.FileType
                }).ToList(),
            }).ToList()
        };
    }

    /// <summary>
    /// Updates one item's fields and brings its attachments in line with the request. The caller
    /// must have checked that listDataId belongs to the right node.
    /// </summary>
    private async Task UpdateListDataItem(CreateProductTreeTemplateSopItemDto item, Guid listDataId)
    {
        // Another item of the same list with the same name is rejected; finding the item itself is
        // fine.
        var sameNameItem = await _listDataManager.FindItemByNameAsync(listDataId, item.Name);
        if (sameNameItem != null)
        {
            if (sameNameItem.Id != item.ListDataItemId!.Value)
            {
                throw new UserFriendlyException("SOP清单项名称必须唯一");
            }
        }

        var listDataItem = await _listDataItemRepository.FindAsync(item.ListDataItemId!.Value);
        // An item that exists under a different list is treated as missing, so ids cannot be used
        // across lists.
        if (listDataItem == null || listDataItem.ListDataId != listDataId)
        {
            throw new UserFriendlyException($"SOP清单项【{item.ListDataItemId.Value}】不存在");
        }

        listDataItem.Description = item.Description;
        listDataItem.Sort = item.Sort;
        listDataItem.Name = item.Name;
        await _listDataItemRepository.UpdateAsync(listDataItem, autoSave: true);
        var attachments = await _listDataManager.GetAttachmentsAsync(listDataItem);


        // Example: stored tokens A and B, requested tokens B and C. A is removed, C is linked as a
        // new attachment, and B is left as it is.
        if (item.Attachments != null)
        {
            // Tokens already stored but absent from the request are removed, so an empty list
            // removes them all; a null list leaves existing attachments untouched.
            var attTokens = attachments.Select(a => a.FileToken).Where(x => !item.Attachments.Select(a => a.FileToken).Contains(x)).ToArray();

            await _listDataManager.RemoveAttachmentAsync(listDataItem, attTokens);

            foreach (var att in item.Attachments)
            {
                // Attachments are matched by FileToken only, so a changed file name on an existing
                // token is not applied.
                if (!attachments.Any(x => x.FileToken == att.FileToken))
                {
                    var attachment = new Attachment(GuidGenerator.Create(), att.FileToken, att.FileName, att.FileType, att.FileSize, att.SortNum, CurrentTenant.Id);
                    attachment = await _listDataManager.LinkAttachmentToItemAsync(listDataItem, attachment);
                }
            }
        }
    }
    /// <summary>
    /// Inserts the item with autoSave so it has a stored row before attachments are linked to it.
    /// No name uniqueness check is made here.
    /// </summary>
    private async Task<ListDataItem> AddListDataItem(ListData listData, string entityId, string group, CreateProductTreeTemplateSopItemDto item)
    {
        var listDataItem = new ListDataItem(GuidGenerator.Create(),
            listData.Id, item.Name, group, item.Description,
            ProductTreeTemplate.FullTypeName, entityId, item.Sort, CurrentTenant.Id);
        await _listDataItemRepository.InsertAsync(listDataItem, autoSave: true);

        // A null or empty attachment list skips linking altogether.
        if (!item.Attachments.IsNullOrEmpty())
        {
            foreach (var att in item.Attachments)
            {
                var attachment = new Attachment(GuidGenerator.Create(), att.FileToken,
                    att.FileName, att.FileType, att.FileSize, att.SortNum, CurrentTenant.Id);
                attachment = await _listDataManager.LinkAttachmentToItemAsync(listDataItem, attachment);
            }
        }

        return listDataItem;
    }


    public async Task<ListResultDto<ProductTreeTemplateSopWithDetailDto>> GetSopsAsync(GetProductTreeTemplateSopInput input)
    {

        // GetAsync throws for an unknown node before any list query runs.
        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(input.ProductTreeTemplateId);

        // The query uses the "SOP" list type and the optional filter, with lists returned together
        // with their items.
        var sops = await _listDataRepository.GetListWithDetailsByEntityTypeAsync(ProductTreeTemplate.FullTypeName, productTreeTemplate.GetEntityId(), "SOP", input.Filter);

        var result = new List<ProductTreeTemplateSopWithDetailDto>();

        foreach (var listData in sops)
        {
            var listDataWithDetailDto = ObjectMapper.Map<ListDataWithDetails, ProductTreeTemplateSopWithDetailDto>(listData);

            // The template id comes from the request and is written into each mapped list.
            listDataWithDetailDto.List.ProductTreeTemplateId=input.ProductTreeTemplateId;

            if (!listData.Items.IsNullOrEmpty())
            {
                foreach (var listDataItem in listDataWithDetailDto.Items)
                {
                    // Mapped items are paired with their source entities by Name, so the first
                    // entity with a given name supplies the attachments.
                    var item = listData.Items.FirstOrDefault(x => x.Name == listDataItem.Name);

                    var attachments = await _listDataManager.GetAttachmentsAsync(item);


                    listDataItem.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
                }
            }

            result.Add(listDataWithDetailDto);
        }

        return new ListResultDto<ProductTreeTemplateSopWithDetailDto>(result);
    }

    public async Task RemoveSopAsync(Guid treeTemplateId, Guid listDataId)
    {
        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(treeTemplateId);

        var sop = await GetSopOfTemplateAsync(productTreeTemplate, listDataId);
        // Removing a list only clears its owner; the list and its items remain, and it then
        // appears among unoccupied lists.
        sop.EntityId = null;
        await _listDataRepository.UpdateAsync(sop, autoSave: true);
    }
    public async Task RemoveSopItemAsync(Guid treeTemplateId, Guid listDataId, Guid listDataItemId)
    {
        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(treeTemplateId);
        await GetSopOfTemplateAsync(productTreeTemplate, listDataId);
        var listDataItem = await _listDataItemRepository.FindAsync(listDataItemId);
        // This only rejects an item found under another list. An id that matches no item still
        // reaches the delete call.
        if (listDataItem != null && listDataItem.ListDataId != listDataId)
        {
            throw new EntityNotFoundException(typeof(ListDataItem), listDataItemId);
        }
        await _listDataItemRepository.DeleteAsync(listDataItemId, autoSave: true);
    }

    public async Task UpdateSopAsync(ProductTreeTemplateSopDto input)
    {
        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(input.ProductTreeTemplateId);

        //验证
        var sameNameList = await _listDataManager.FindByNameAsync(ProductTreeTemplate.FullTypeName, productTreeTemplate.GetEntityId(), input.Name);
        // The name check runs before the list is loaded and treats the list being edited as no
        // clash. Input.Id is assumed to have a value.
        if (sameNameList != null && sameNameList.Id != input.Id!.Value)
        {
            throw new UserFriendlyException("SOP清单名称必须唯一");
        }

        //修改主体

        var listData = await _listDataRepository.FindAsync(input.Id!.Value);
        if (listData == null || !BelongsToTemplate(listData, productTreeTemplate))
        {
            throw new UserFriendlyException($"SOP清单【{input.Id!.Value}】不存在");
        }

        listData.Description = input.Description;
        listData.Name = input.Name;
        await _listDataRepository.UpdateAsync(listData, autoSave: true);
    }

    public async Task UpdateSopItemAsync(Guid treeTemplateId, Guid listDataId, CreateProductTreeTemplateSopItemDto input)
    {

        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(treeTemplateId);
        // Verifies that the list belongs to the node before the item helper runs; that helper then
        // checks the item against the list.
        await GetSopOfTemplateAsync(productTreeTemplate, listDataId);

        //修改

        await UpdateListDataItem(input,listDataId);
    }

    public async Task<ProductTreeTemplateSopWithDetailDto> GetSopAsync(Guid treeTemplateId, Guid listDataId)
    {
        //返回最新的sop和子项
        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(treeTemplateId);

        var listData = await GetSopOfTemplateAsync(productTreeTemplate, listDataId);
        // Items are read through the queryable filtered by list id, and each one's attachments are
        // then fetched separately.
        var items = await (await _listDataItemRepository.GetQueryableAsync()).Where(x => x.ListDataId == listDataId).ToDynamicListAsync<ListDataItem>();

        var result = new ProductTreeTemplateSopWithDetailDto();

        var list = ObjectMapper.Map<ListData, ProductTreeTemplateSopDto>(listData);

        result.List = list;

        foreach (var listDataItem in items)
        {
            var item = ObjectMapper.Map<ListDataItem, ProductTreeTemplateSopItemDto>(listDataItem);

            var attachments = await _listDataManager.GetAttachmentsAsync(listDataItem);

            item.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
            result.Items.Add(item);

        }

        return result;
    }

    public async Task AddSopItemAsync(Guid treeTemplateId, Guid listDataId, CreateProductTreeTemplateSopItemDto input)
    {
        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(treeTemplateId);

        // The ownership check comes before the insert, so an item cannot be added to another
        // node's list.
        var listData = await GetSopOfTemplateAsync(productTreeTemplate, listDataId);
        await AddListDataItem(listData, productTreeTemplate.GetEntityId(), productTreeTemplate.NodeName, input);

    }

    public async Task<PagedResultDto<ListDataWithDetailsDto>> GetUnoccupiedSopsAsync(FilterPagedRequestDto input)
    {
        List<ListData> listDatas;


        // Unoccupied means the list has this entity type but an empty or null EntityId, as left by
        // RemoveSopAsync.
        IQueryable<ListData> query = from x in await _listDataRepository.GetQueryableAsync()
                                    where x.EntityTypeName==ProductTreeTemplate.FullTypeName
                                         && string.IsNullOrEmpty(x.EntityId)
                                     select x ;

        if (!input.Filter.IsNullOrWhiteSpace())
        {
            query = query.WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter));
        }


        // The count is taken before paging, so totalCount covers all matches. Example: SkipCount
        // 20 and MaxResultCount 10 return matches 21 to 30 while the total stays complete.
        var totalCount = await query.CountAsync();

        listDatas =
             await query

                .PageBy(input.SkipCount, input.MaxResultCount)
                .ToDynamicListAsync<ListData>();

        var result = new List<ListDataWithDetailsDto>();

        foreach (var listData in listDatas)
        {
            var listDataWithDetailDto = new ListDataWithDetailsDto
            {
                List = ObjectMapper.Map<ListData, ListDataDto>(listData),
            };

            // Items and their attachments are loaded per list, so each page costs extra queries
            // for every list and item.
            var items = await _listDataManager.FindItemsAsync(listData.Id);
            var itemDtos = ObjectMapper.Map<List<ListDataItem>, List<ListDataItemDto>>(items);

            listDataWithDetailDto.Items = itemDtos;

            if (!items.IsNullOrEmpty())
            {
                foreach (var itemDto in listDataWithDetailDto.Items)
                {
                    // As in GetSopsAsync, attachments are looked up by the first item with a
                    // matching Name.
                    var item = items.FirstOrDefault(x => x.Name == itemDto.Name);

                    var attachments = await _listDataManager.GetAttachmentsAsync(item);

                    itemDto.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
                }
            }

            result.Add(listDataWithDetailDto);
        }

        return new PagedResultDto<ListDataWithDetailsDto>(totalCount, result);
    }

    public async Task BindSopAsync(Guid treeTemplateId, Guid listDataId)
    {
        var productTreeTemplate = await _productTreeTemplateRepository.GetAsync(treeTemplateId);

        var listData = await _listDataRepository.GetAsync(listDataId);
        // A list may be bound when it is unowned or already owned by this node. A different entity
        // type, or ownership by another node, is reported as not found.
        if (listData.EntityTypeName != ProductTreeTemplate.FullTypeName
            || (!string.IsNullOrEmpty(listData.EntityId) && listData.EntityId != productTreeTemplate.GetEntityId()))
        {
            throw new EntityNotFoundException(typeof(ListData), listDataId);
        }

        // Binding a list that already belongs to this node rewrites the same value.
        listData.EntityId = productTreeTemplate.GetEntityId();
        await _listDataRepository.UpdateAsync(listData, autoSave: true);
    }
}
