/*
 * Manages SOP checklists for device models. Each checklist is a ListData tagged with
 * ModelInstanceDto's full type name and an entity id built from the device model id. Most
 * operations first fetch the device model through the asset model instance service. Lists and
 * items are read and written through the repositories, while name lookups, template removal and
 * attachment linking go through the list manager. A checklist belongs to a model while its
 * EntityId is set; clearing it leaves the list unbound so it can be listed and rebound later. Item
 * attachments are matched by FileToken when items are updated.
 */
using Castle.Core.Internal;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.DeviceModels.Dtos;
using Jalrinix.DeviceManagement.Shared;
using Jalrinix.WorkList.ListDefine;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RootModel.Instance;
using RootModel.Instance.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceModels;

[RemoteService(isEnabled: false)]
public class DeviceModelAppService : DeviceManagementAppService, IDeviceModelAppService
{
    /// <summary>
    /// The two repositories handle plain reads and writes; the manager handles name lookups,
    /// template removal and attachment links.
    /// </summary>
    private readonly IListDataRepository _listDataRepository;
    private readonly IListDataItemRepository _listDataItemRepository;
    private readonly IListDataManager _listDataManager;
    private readonly IAssetModelInstanceAppService _assetModelInstanceAppService;

    public DeviceModelAppService(IListDataRepository listDataRepository, IListDataItemRepository listDataItemRepository, IListDataManager listDataManager, IAssetModelInstanceAppService assetModelInstanceAppService)
    {
        _listDataRepository = listDataRepository;
        _listDataItemRepository = listDataItemRepository;
        _listDataManager = listDataManager;
        _assetModelInstanceAppService = assetModelInstanceAppService;
    }




    /// <summary>
    /// Adds one item to an existing list, grouped under the list's name and tagged with the device
    /// model's EntityId.
    /// </summary>
    public async Task AddSopItemAsync(Guid deviceModelId, Guid listDataId, CreateDeviceModelSopItemDto input)
    {
        var deviceModel = await _assetModelInstanceAppService.GetAsync(deviceModelId);

        var listData = await _listDataRepository.GetAsync(listDataId);

        await AddListDataItem(listData, deviceModel.EntityId(), listData.Name, input);
    }

    /// <summary>
    /// Binds a list to the model by setting its EntityId; RemoveSopAsync reverses this by clearing
    /// it.
    /// </summary>
    public async Task BindSopAsync(Guid deviceModelId, Guid listDataId)
    {
        var deviceModel = await _assetModelInstanceAppService.GetAsync(deviceModelId);

        var listData = await _listDataRepository.GetAsync(listDataId);
        listData.EntityId = deviceModel.EntityId();

        await _listDataRepository.UpdateAsync(listData);
    }

    /// <summary>
    /// Creates a new checklist, or updates one when input.List.Id is set. Items must not be empty.
    /// The returned DTO echoes the input, with the new checklist's Id, rather than reloading saved data.
    /// </summary>
    public async Task<DeviceModelSopWithDetailDto> CreateSopAsync(CreateDeviceModelSopDto input)
    {
        // Check.NotNullOrEmpty rejects both a null and an empty Items collection, so every saved
        // checklist starts with at least one item.
        Check.NotNull(input.List, nameof(input.List));
        Check.NotNullOrEmpty(input.Items, nameof(input.Items));

        // The template is removed before the model is fetched or the name is checked, so it is
        // already gone if either of those steps throws.
        if (input.SourceListId.HasValue)
        {
            //如果是基于模板创建，则先删除模板
            await _listDataManager.RemoveListAsync(input.SourceListId.Value);
        }

        // The model's EntityId scopes the name uniqueness check, so two different models may each
        // have a list with the same name.
        var deviceModel = await _assetModelInstanceAppService.GetAsync(input.List.DeviceModelId);

        ListData listData;
        if (input.List.Id.HasValue)
        {
            //查找SOP是否已经存在
            listData = await _listDataManager.FindByNameAsync(GetDeviceModelSopEntityTypeName(), deviceModel.EntityId(), input.List.Name);
            // Finding the same name on the same Id is allowed, so a list can keep its own name
            // while other fields change.
            if (listData != null)
            {
                if (listData.Id != input.List.Id.Value)
                {
                    throw new UserFriendlyException("SOP清单名称必须唯一", logLevel: LogLevel.Warning);
                }
            }

            listData = await _listDataRepository.FindAsync(input.List.Id.Value);
            if (listData == null)
            {
                throw new UserFriendlyException($"SOP清单【{input.List.Id!.Value}】不存在", logLevel: LogLevel.Warning);
            }

            listData.Description = input.List.Description;
            listData.Name = input.List.Name;

            await _listDataRepository.UpdateAsync(listData);


            // Items with an id are updated in place and items without one are inserted; existing
            // items missing from the input are left untouched.
            foreach (var item in input.Items)
            {
                if (item.ListDataItemId.HasValue)
                {
                    await UpdateListDataItem(item, listData.Id);
                }
                else
                {
                    await AddListDataItem(listData, deviceModel.EntityId(), listData.Name, item);
                }
            }
        }
        else
        {
            if (await _listDataManager.FindByNameAsync(GetDeviceModelSopEntityTypeName(), deviceModel.EntityId(), input.List.Name) != null)
            {
                throw new UserFriendlyException("SOP清单名称必须唯一", logLevel: LogLevel.Warning);
            }
            // A new list gets the tag "SOP" and is bound to the model at once through
            // deviceModel.EntityId().
            listData = new ListData(GuidGenerator.Create(), input.List.Name, input.List.Description, true, "SOP", GetDeviceModelSopEntityTypeName(), deviceModel.EntityId(), null, null, CurrentTenant.Id);
            await _listDataRepository.InsertAsync(listData);
            // Writing the generated Id back into input.List lets the returned DTO carry the new
            // list's Id.
            input.List.Id = listData.Id;

            foreach (var item in input.Items)
            {
                await AddListDataItem(listData, deviceModel.EntityId(), listData.Name, item);
            }
        }

        return new DeviceModelSopWithDetailDto()
        {
            List = input.List,

            Items = input.Items.Select(x => new DeviceModelSopItemDto()
            {
                Name = x.Name,
                Description = x.Description,
                Sort = x.Sort,
                Attachments = x.Attachments.IsNullOrEmpty()
                    ? new List<AttachmentDto>()
                    : x.Attachments.Select(a => new Jalrinix.AttachmentManagement.Attachments.AttachmentDto()
                    {
                        FileName = a.FileName,
                        FileSize = a.FileSize,
                        FileToken = a.FileToken,
                        FileType = a.FileType
                    }).ToList()
            }).ToList()
        };
    }

    /// <summary>
    /// Creates an item under listData and links each supplied attachment to it. The group argument
    /// is the list name at the time of the call. Each attachment gets a fresh Guid and keeps the
    /// caller's FileToken, name, type, size and SortNum.
    /// </summary>
    async Task<ListDataItem> AddListDataItem(ListData listData, string entityId, string group, CreateDeviceModelSopItemDto item)
    {
        var listdataItem = new ListDataItem(GuidGenerator.Create(), listData.Id, item.Name, group,
            item.Description, GetDeviceModelSopEntityTypeName(), entityId, item.Sort, CurrentTenant.Id);

        // The item is inserted before any attachment is linked, so a failed link leaves the item
        // saved without all of its attachments.
        await _listDataItemRepository.InsertAsync(listdataItem);

        if (item.Attachments.IsNullOrEmpty())
        {
            return listdataItem;
        }

        foreach (var attachment in item.Attachments)
        {
            var attach = new Attachment(GuidGenerator.Create(), attachment.FileToken, attachment.FileName, attachment.FileType,
                attachment.FileSize,
                attachment.SortNum, CurrentTenant.Id);

            attach = await _listDataManager.LinkAttachmentToItemAsync(listdataItem, attach);
        }

        return listdataItem;
    }

    /// <summary>
    /// Updates one item's fields and reconciles its attachments by FileToken. Example: stored
    /// tokens {A, B} and supplied {B, C} remove A, leave B and link C. Item names must be unique
    /// within listDataId.
    /// </summary>
    async Task UpdateListDataItem(CreateDeviceModelSopItemDto item, Guid listDataId)
    {
        var listdataItem = await _listDataManager.FindItemByNameAsync(listDataId, item.Name);
        if (listdataItem != null)
        {
            // Item names are unique within one list only, because the lookup is scoped to
            // listDataId.
            if (listdataItem.Id != item.ListDataItemId!.Value)
            {
                throw new UserFriendlyException("SOP清单项名称必须唯一", logLevel: LogLevel.Warning);
            }
        }

        listdataItem = await _listDataItemRepository.FindAsync(item.ListDataItemId!.Value);
        if (listdataItem == null)
        {
            throw new UserFriendlyException($"SOP清单项【{item.ListDataItemId!.Value}】不存在", logLevel: LogLevel.Warning);
        }

        listdataItem.Description = item.Description;
        listdataItem.Sort = item.Sort;
        listdataItem.Name = item.Name;
        await _listDataItemRepository.UpdateAsync(listdataItem);


        // Attachments are read once before any removal, and this snapshot is what decides which
        // supplied tokens count as new.
        var attachments = await _listDataManager.GetAttachmentsAsync(listdataItem);

        // Removal runs whenever an attachment list is supplied, so an empty list clears every
        // existing attachment; a null list keeps them.
        if (item.Attachments != null)
        {
            //先移除不再需要的附件

            var removeFileTokens = attachments.Select(a => a.FileToken).Where(x => !item.Attachments.Select(a => a.FileToken).Contains(x)).ToArray();
            await _listDataManager.RemoveAttachmentAsync(listdataItem, removeFileTokens);
        }


        //添加新附件
        foreach (var att in item.Attachments ?? new())
        {
            // Tokens that are already linked are skipped, so only the names and sizes of new
            // attachments are saved; changed metadata for an existing token is not applied.
            if (attachments.Any(x => x.FileToken == att.FileToken) == false)
            {
                var attach = new Attachment(GuidGenerator.Create(), att.FileToken, att.FileName, att.FileType,
                    att.FileSize,
                    att.SortNum, CurrentTenant.Id);


                attach = await _listDataManager.LinkAttachmentToItemAsync(listdataItem, attach);
            }
        }
    }


    /// <summary>
    /// Every list and item created here carries this type name, and the name lookups and list
    /// queries filter on it.
    /// </summary>
    string GetDeviceModelSopEntityTypeName()
    {
        return typeof(ModelInstanceDto).FullName!;
    }

    public async Task<DeviceModelSopWithDetailDto> GetSopAsync(Guid deviceModelId, Guid listDataId)
    {
        //先判断设备模型是否存在

        await _assetModelInstanceAppService.GetAsync(deviceModelId);
        //includeDetails 当我们需要获取到sop明细时，需要将此参数设置为true
        var listData = await _listDataRepository.GetAsync(listDataId, true);

        // Items are loaded by ListDataId, and attachments are then fetched with one call per item.
        var items =
            await (await _listDataItemRepository.GetQueryableAsync()).Where(x => x.ListDataId == listDataId)
                .ToDynamicListAsync<ListDataItem>();

        //转化dto

        var result = new DeviceModelSopWithDetailDto();

        // The list comes from GetAsync, with includeDetails set to true, and is then mapped by
        // ObjectMapper.
        var sop = ObjectMapper.Map<ListData, DeviceModelSopDto>(listData);
        result.List = sop;


        foreach (var item in items)
        {
            var deviceModelSop = ObjectMapper.Map<ListDataItem, DeviceModelSopItemDto>(item);

            var attachments = await _listDataManager.GetAttachmentsAsync(item);

            deviceModelSop.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);

            result.Items.Add(deviceModelSop);
        }

        return result;
    }

    /// <summary>
    /// Returns every "SOP" list bound to the model that matches input.Filter, each with its items
    /// and their attachments.
    /// </summary>
    public async Task<ListResultDto<DeviceModelSopWithDetailDto>> GetSopsAsync(GetDeviceModelSopInput input)
    {
        //先判断是否存在
        var deviceModel = await _assetModelInstanceAppService.GetAsync(input.DeviceModelId);

        var listData = await _listDataRepository.GetListWithDetailsByEntityTypeAsync(GetDeviceModelSopEntityTypeName(),
            deviceModel.EntityId(), "SOP", input.Filter);

        var result = new List<DeviceModelSopWithDetailDto>();
        foreach (var list in listData)
        {
            var listDataWithDetailDto = ObjectMapper.Map<ListDataWithDetails, DeviceModelSopWithDetailDto>(list);

            // DeviceModelId is set from the input rather than left to the mapper.
            listDataWithDetailDto.List.DeviceModelId = input.DeviceModelId;

            if (!list.Items.IsNullOrEmpty())
            {
                // Each mapped item is paired with its entity by Name, so when two items share a
                // name, the first one's attachments are used for both.
                foreach (var listDataItem in listDataWithDetailDto.Items)
                {
                    //获取附件信息
                    var item = list.Items.FirstOrDefault(x => x.Name == listDataItem.Name);
                    var attachments = await _listDataManager.GetAttachmentsAsync(item);
                    listDataItem.Attachments =
                        ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
                }
            }

            result.Add(listDataWithDetailDto);
        }

        return new ListResultDto<DeviceModelSopWithDetailDto>(result);
    }

    /// <summary>
    /// A list is unoccupied when its EntityId is null or empty, which is the state RemoveSopAsync
    /// leaves behind.
    /// </summary>
    public async Task<PagedResultDto<ListDataWithDetailsDto>> GetUnoccupiedSopsAsync(FilterPagedRequestDto input)
    {
        //查询未被占有SOP清单

        var query = (await _listDataRepository.GetQueryableAsync())
            .Where(x => x.EntityTypeName == GetDeviceModelSopEntityTypeName()).Where(x => string.IsNullOrEmpty(x.EntityId))
            .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter));

        // The count runs before paging, so it covers every filtered match. Example: with 25
        // matches, SkipCount 20 and MaxResultCount 10, totalCount is 25 and five lists are
        // returned.
        var totalCount = await query.CountAsync();

        var items = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<ListData>();

        List<ListDataWithDetailsDto> result = new List<ListDataWithDetailsDto>();

        foreach (var list in items)
        {
            var listDataWithDetailDto = new ListDataWithDetailsDto()
            {
                List = ObjectMapper.Map<ListData, ListDataDto>(list),
            };

            // Items and attachments are loaded per list on the current page only, with one manager
            // call per list and one per item.
            var listItems = await _listDataManager.FindItemsAsync(list.Id);
            var itemsDto = ObjectMapper.Map<List<ListDataItem>, List<ListDataItemDto>>(listItems);
            listDataWithDetailDto.Items = itemsDto;

            if (!listItems.IsNullOrEmpty())
            {
                foreach (var listDataItem in listDataWithDetailDto.Items)
                {
                    //获取附件信息
                    var item = listItems.FirstOrDefault(x => x.Name == listDataItem.Name);
                    var attachments = await _listDataManager.GetAttachmentsAsync(item);
                    listDataItem.Attachments =
                        ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(attachments);
                }
            }

            result.Add(listDataWithDetailDto);
        }

        return new PagedResultDto<ListDataWithDetailsDto>(totalCount, result);
    }
    /// <summary>
    /// Unbinds the list rather than deleting it; the list and its items stay stored and show up
    /// again in GetUnoccupiedSopsAsync.
    /// </summary>
    public async Task RemoveSopAsync(Guid deviceModelId, Guid listDataId)
    {
        await _assetModelInstanceAppService.GetAsync(deviceModelId);

        var listData = await _listDataRepository.GetAsync(listDataId, true);
        listData.EntityId = null;

        await _listDataRepository.UpdateAsync(listData);
    }

    /// <summary>
    /// The model and list are fetched but their results are not used; the item is deleted by its
    /// own id.
    /// </summary>
    public async Task RemoveSopItemAsync(Guid deviceModelId, Guid listDataId, Guid listDataItemId)
    {
        await _assetModelInstanceAppService.GetAsync(deviceModelId);

        await _listDataRepository.GetAsync(listDataId);

        await _listDataItemRepository.DeleteAsync(listDataItemId);
    }

    /// <summary>
    /// Renames a list and changes its description. It uses the same model-scoped name check as the
    /// update branch of CreateSopAsync, but does not touch the items.
    /// </summary>
    public async Task UpdateSopAsync(DeviceModelSopDto input)
    {
        var deviceModel = await _assetModelInstanceAppService.GetAsync(input.DeviceModelId);

        if (input.Id.HasValue == false)
        {
            throw new UserFriendlyException("必须指定SOP清单ID", logLevel: LogLevel.Warning);
        }


        //查找SOP是否已经存在
        var list = await _listDataManager.FindByNameAsync(GetDeviceModelSopEntityTypeName(), deviceModel.EntityId(), input.Name);
        if (list != null)
        {
            if (list.Id != input.Id.Value)
            {
                throw new UserFriendlyException("SOP清单名称必须唯一", logLevel: LogLevel.Warning);
            }
        }


        list = await _listDataRepository.FindAsync(input.Id.Value);
        if (list == null)
        {
            throw new UserFriendlyException($"SOP清单【{input.Id!.Value}】不存在", logLevel: LogLevel.Warning);
        }

        list.Description = input.Description;
        list.Name = input.Name;

        await _listDataRepository.UpdateAsync(list);
    }

    /// <summary>
    /// The model lookup's result is discarded, and listDataId scopes the item name check in
    /// UpdateListDataItem.
    /// </summary>
    public async Task UpdateSopItemAsync(Guid deviceModelId, Guid listDataId, CreateDeviceModelSopItemDto input)
    {
        await _assetModelInstanceAppService.GetAsync(deviceModelId);

        await UpdateListDataItem(input, listDataId);
    }
}
