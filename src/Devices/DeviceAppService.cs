/*
 * Application service for devices and their SOP checklists. It handles device create, read, update
 * and delete, paged name lookups for categories and suppliers, and the checklists themselves,
 * which are stored as list data (a header plus items, each item with file attachments). Each SOP
 * operation that takes a device id first loads the asset property through the asset service and
 * stops with CheckAsset if none exists, before any write. Lists and items are tied to a device by
 * the entity type name from AssetSopEntityTypeName plus the asset's EntityId(). Binding and
 * unbinding only set or clear the header's EntityId, and a header with an empty EntityId shows up
 * in GetUnoccupiedSopsAsync.
 */
using AutoMapper.Internal.Mappers;
using Jalrinix.Am.AssetProperty;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.CodeSequences;
using Jalrinix.DeviceManagement.Devices.Dtos;
using Jalrinix.DeviceManagement.Permissions;
using Jalrinix.DeviceManagement.Shared;
using Jalrinix.WorkList.ListDefine;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.Devices
{
    /// <summary>
    /// In ABP, RemoteService(false) keeps this service from being exposed automatically as an HTTP
    /// API controller.
    /// </summary>
    [RemoteService(false)]
    public class DeviceAppService : ApplicationService, IDeviceAppService
    {
        private readonly IDeviceRepository _deviceRepository;
        private readonly IRepository<DeviceCategory, Guid> _categoryRepository;
        private readonly IRepository<Suppliers.Supplier, Guid> _supplierRepository;
        private readonly IAssetPropertyAppService _assetPropertyAppService;
        /// <summary>
        /// Holds the SOP checklist headers. Their EntityId links a header to a device; when it is
        /// empty the header is unbound.
        /// </summary>
        private readonly IListDataRepository _listDataRepository;
        /// <summary>
        /// Holds checklist items, which are inserted, updated and deleted one by one.
        /// </summary>
        private readonly IListDataItemRepository _listDataItemRepository;
        private readonly IAttachmentManager _attachmentManager;
        /// <summary>
        /// Handles name lookups that are scoped to an entity or a list, and reads, links and
        /// unlinks item attachments.
        /// </summary>
        private readonly IListDataManager _listDataManager;

        /// <summary>
        /// Supplies the code that CreateAsync stamps on each new device.
        /// </summary>
        protected IDeviceManager DeviceManager { get; }

        public DeviceAppService(
            IDeviceRepository deviceRepository,
            IRepository<DeviceCategory, Guid> categoryRepository,
            IRepository<Suppliers.Supplier, Guid> supplierRepository,
            IDeviceManager deviceManager,
            IAssetPropertyAppService assetPropertyAppService,
            IListDataRepository listDataRepository,
            IListDataItemRepository listDataItemRepository,
            IAttachmentManager attachmentManager,
            IListDataManager listDataManager)
        {
            _deviceRepository = deviceRepository;
            _categoryRepository = categoryRepository;
            _supplierRepository = supplierRepository;
            DeviceManager = deviceManager;
            _assetPropertyAppService = assetPropertyAppService;
            _listDataRepository = listDataRepository;
            _listDataItemRepository = listDataItemRepository;
            _attachmentManager = attachmentManager;
            _listDataManager = listDataManager;
        }

        [Obsolete]
        public virtual async Task<DeviceDto> GetAsync(Guid id)
        {
            // ABP's repository GetAsync throws an entity-not-found exception for an unknown id, so
            // this never maps null.
            var device = await _deviceRepository.GetAsync(id);

            return ObjectMapper.Map<Device, DeviceDto>(device);
        }

        public virtual async Task<PagedResultDto<LookupDto<Guid?>>> GetCategoryLookupAsync(LookupRequestDto input)
        {
            // The substring filter applies only when Filter has non-whitespace text; otherwise
            // every category is a candidate.
            var query = (await _categoryRepository.GetQueryableAsync()).WhereIf(
                !string.IsNullOrWhiteSpace(input.Filter),
                    x => x.Name != null && x.Name.Contains(input.Filter));

            // Paging is applied after the filter. For example, with 45 matches, SkipCount 20 and
            // MaxResultCount 10, this returns matches 21 to 30.
            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<DeviceCategory>();

            // The count runs on the filtered but unpaged query, so in the example above TotalCount
            // is 45 even though 10 items are returned.
            var totalCount = query.Count();

            return new PagedResultDto<LookupDto<Guid?>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<DeviceCategory>, List<LookupDto<Guid?>>>(lookupData)
            };
        }

        public virtual async Task<PagedResultDto<LookupDto<Guid?>>> GetSupplierLookupAsync(LookupRequestDto input)
        {
            // Same filter, paging and total-count pattern as the category lookup, run over
            // suppliers.
            var query = (await _supplierRepository.GetQueryableAsync()).WhereIf(
                !string.IsNullOrWhiteSpace(input.Filter),
                    x => x.Name != null && x.Name.Contains(input.Filter));

            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Suppliers.Supplier>();

            var totalCount = query.Count();

            return new PagedResultDto<LookupDto<Guid?>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<Suppliers.Supplier>, List<LookupDto<Guid?>>>(lookupData)
            };
        }

        public virtual async Task DeleteAsync(Guid id)
        {
            await _deviceRepository.DeleteAsync(id);
        }

        public virtual async Task<DeviceDto> CreateAsync(DeviceCreateDto input)
        {
            // Tenant and code are set on the mapped entity before the insert, so the row is saved
            // with both.
            var device = ObjectMapper.Map<DeviceCreateDto, Device>(input);
            device.SetTenantId(CurrentTenant.Id);
            device.SetCode(await DeviceManager.GenerateNextCodeAsync());
            // The insert passes autoSave true, and the DTO is mapped from the returned entity.
            device = await _deviceRepository.InsertAsync(device, true);

            return ObjectMapper.Map<Device, DeviceDto>(device);
        }

        public virtual async Task<DeviceDto> UpdateAsync(Guid id, DeviceUpdateDto input)
        {
            var device = await _deviceRepository.GetAsync(id);
            // Maps the input onto the loaded entity in place, so any field the mapping does not
            // set keeps its stored value.
            ObjectMapper.Map(input, device);
            device = await _deviceRepository.UpdateAsync(device);

            return ObjectMapper.Map<Device, DeviceDto>(device);
        }

        /// <summary>
        /// Creates a checklist or updates one. List must be non-null and Items must be non-empty,
        /// otherwise the call fails before any lookup. When List.Id is set, the header is renamed
        /// or re-described; items that carry a ListDataItemId are updated and the rest are added.
        /// Stored items that are not in the request are left as they are. When List.Id is null, a
        /// new header is created for the device and all items are added to it.
        /// </summary>
        public async Task<DeviceSopWithDetailDto> CreateSopAsync(CreateDeviceSopDto input)
        {
            Volo.Abp.Check.NotNull(input.List, nameof(input.List));
            Volo.Abp.Check.NotNullOrEmpty(input.Items, nameof(input.Items));
            var asset = await _assetPropertyAppService.GetAssetPropertyById(input.List.DeviceId);
            CheckAsset(asset, input.List.DeviceId);
            ListData listData;
            if (input.List.Id != null)
            {
                // Header names are unique per device: the lookup is scoped to the SOP entity type
                // and this asset's EntityId.
                var list = await _listDataManager.FindByNameAsync(AssetSopEntityTypeName(), asset.EntityId(), input.List.Name);
                // A match that is this same list is allowed, so resubmitting an unchanged name
                // passes. Only a different list with that name is rejected.
                if (list != null && list.Id != input.List.Id.Value) throw new UserFriendlyException("SOP清单名称必须唯一", null, null, null, Microsoft.Extensions.Logging.LogLevel.Warning);
                listData = await _listDataRepository.FindAsync(input.List.Id.Value);
                if (listData == null) throw new UserFriendlyException($"SOP清单【{input.List.Id.Value}】不存在", null, null, null, Microsoft.Extensions.Logging.LogLevel.Warning);

                listData.Description = input.List.Description;
                listData.Name = input.List.Name;
                // The header is saved before its items, so items added below carry the updated
                // Name as their group.
                await _listDataRepository.UpdateAsync(listData, true);

                foreach (var item in input.Items)
                {
                    // Whether ListDataItemId is set decides the branch: update in place, or insert
                    // as a new item.
                    if (item.ListDataItemId != null)
                        await UpdateListDataItem(item, listData.Id);
                    else
                        await AddListDataItem(listData, asset.EntityId(), listData.Name, item);
                }
            }
            else
            {
                // On the create path, any existing list with this name for the device is a
                // conflict.
                if (await _listDataManager.FindByNameAsync(AssetSopEntityTypeName(), asset.EntityId(), input.List.Name) != null) throw new UserFriendlyException("SOP清单名称必须唯一", null, null, null, Microsoft.Extensions.Logging.LogLevel.Warning);
                // Created with the fixed type "SOP", the asset entity type name and this asset's
                // EntityId; GetSopsAsync filters on the same values.
                listData = new ListData(GuidGenerator.Create(), input.List.Name, input.List.Description, true, "SOP", AssetSopEntityTypeName(), asset.EntityId(), null, null, CurrentTenant.Id);
                await _listDataRepository.InsertAsync(listData, true);
                // Writes the new id back into the request, because the result is built from the
                // request, not reloaded.
                input.List.Id = listData.Id;
                foreach (var item in input.Items)
                    await AddListDataItem(listData, asset.EntityId(), listData.Name, item);
            }
            // The result echoes the request, with the new checklist's Id, instead of reloading from
            // storage. New item ids are not returned, and a null Attachments list comes back as an
            // empty list.
            return new DeviceSopWithDetailDto() { List = input.List, Items = input.Items.Select(x => new DeviceSopItemDto() { Name = x.Name, Description = x.Description, Sort = x.Sort, Attachments = x.Attachments.IsNullOrEmpty() ? new List<AttachmentDto>() : x.Attachments.Select(a => new AttachmentDto() { FileName = a.FileName, FileSize = a.FileSize, FileToken = a.FileToken, FileType = a.FileType }).ToList() }).ToList() };
        }

        /// <summary>
        /// Shared guard for the SOP methods. A null asset becomes a warning-level user-friendly
        /// error that contains the requested id.
        /// </summary>
        private static void CheckAsset(Am.AssetProperty.Dto.AssetPropertyDto asset, Guid assetId)
        {
            if (asset == null) throw new UserFriendlyException($"设备{assetId}未找到", null, null, null, Microsoft.Extensions.Logging.LogLevel.Warning);
        }

        /// <summary>
        /// The header and its items are not deleted. Only EntityId is cleared, which unbinds the
        /// list from the device and makes it show up in GetUnoccupiedSopsAsync.
        /// </summary>
        public async Task RemoveSopAsync(Guid deviceId, Guid listDataId)
        {
            var asset = await _assetPropertyAppService.GetAssetPropertyById(deviceId);
            CheckAsset(asset, deviceId);
            var entity = await _listDataRepository.GetAsync(listDataId);
            entity.EntityId = null;
            await _listDataRepository.UpdateAsync(entity, true);

        }

        public async Task RemoveSopItemAsync(Guid deviceId, Guid listDataId, Guid listDataItemId)
        {
            var asset = await _assetPropertyAppService.GetAssetPropertyById(deviceId);
            CheckAsset(asset, deviceId);
            // The result is discarded; the call only makes an unknown listDataId throw before the
            // item is deleted.
            await _listDataRepository.GetAsync(listDataId);
            await _listDataItemRepository.DeleteAsync(listDataItemId, true);
        }

        /// <summary>
        /// Updates only the header's name and description; items and attachments are not touched.
        /// An Id is required, and the name check matches CreateSopAsync's update path.
        /// </summary>
        public async Task UpdateSopAsync(DeviceSopDto input)
        {
            var asset = await _assetPropertyAppService.GetAssetPropertyById(input.DeviceId);
            CheckAsset(asset, input.DeviceId);

            if (!input.Id.HasValue)
            {
                throw new UserFriendlyException("必须指定SOP清单ID");
            }

            var list = await _listDataManager.FindByNameAsync(AssetSopEntityTypeName(), asset.EntityId(), input.Name);
            if (list != null && list.Id != input.Id.Value) throw new UserFriendlyException("SOP清单名称必须唯一", null, null, null, Microsoft.Extensions.Logging.LogLevel.Warning);

            var listData = await _listDataRepository.FindAsync(input.Id.Value);
            if (listData == null) throw new UserFriendlyException($"SOP清单【{input.Id.Value}】不存在", null, null, null, Microsoft.Extensions.Logging.LogLevel.Warning);


            listData.Description = input.Description;
            listData.Name = input.Name;
            await _listDataRepository.UpdateAsync(listData, true);
        }

        /// <summary>
        /// input.ListDataItemId must be set; UpdateListDataItem reads it with the null-forgiving
        /// operator. listDataId scopes the item-name uniqueness check.
        /// </summary>
        public async Task UpdateSopItemAsync(Guid deviceId, Guid listDataId, CreateDeviceSopItemDto input)
        {
            var asset = await _assetPropertyAppService.GetAssetPropertyById(deviceId);
            CheckAsset(asset, deviceId);
            await UpdateListDataItem(input, listDataId);
        }

        /// <summary>
        /// GetAsync throws for an unknown list. The new item takes the list's current Name as its
        /// group.
        /// </summary>
        public async Task AddSopItemAsync(Guid deviceId, Guid listDataId, CreateDeviceSopItemDto input)
        {
            var asset = await _assetPropertyAppService.GetAssetPropertyById(deviceId);
            CheckAsset(asset, deviceId);
            var listData = await _listDataRepository.GetAsync(listDataId);
            await AddListDataItem(listData, asset.EntityId(), listData.Name, input);
        }

        public async Task<DeviceSopWithDetailDto> GetSopAsync(Guid deviceId, Guid listDataId)
        {
            var asset = await _assetPropertyAppService.GetAssetPropertyById(deviceId);
            CheckAsset(asset, deviceId);
            var listData = await _listDataRepository.GetAsync(listDataId);
            // Loads all items of this list without paging. Attachments are then fetched with one
            // manager call per item.
            var items = await (await _listDataItemRepository.GetQueryableAsync()).Where(x => x.ListDataId == listDataId).ToDynamicListAsync<ListDataItem>();
            DeviceSopWithDetailDto result = new();
            var list = ObjectMapper.Map<ListData, DeviceSopDto>(listData);
            result.List = list;
            foreach (var item in items)
            {
                var listDataItem = ObjectMapper.Map<ListDataItem, DeviceSopItemDto>(item);
                var itemAttachments = await _listDataManager.GetAttachmentsAsync(item);
                // Each DTO's Attachments is replaced with that item's stored attachments, mapped
                // to AttachmentDto.
                listDataItem.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(itemAttachments);
                result.Items.Add(listDataItem);
            }

            return result;
        }

        public async Task<ListResultDto<DeviceSopWithDetailDto>> GetSopsAsync(GetDeviceSopInput input)
        {
            var asset = await _assetPropertyAppService.GetAssetPropertyById(input.DeviceId);
            CheckAsset(asset, input.DeviceId);
            // Fetches headers with their items, restricted to the SOP entity type, this asset, the
            // "SOP" type and the optional filter.
            var listData = await this._listDataRepository.GetListWithDetailsByEntityTypeAsync(AssetSopEntityTypeName(), asset.EntityId(), "SOP", input.Filter);
            List<DeviceSopWithDetailDto> result = new();
            foreach (var item in listData)
            {
                var listDataWithDetailDto = ObjectMapper.Map<ListDataWithDetails, DeviceSopWithDetailDto>(item);
                // DeviceId is filled from the request on every returned list.
                listDataWithDetailDto.List.DeviceId = input.DeviceId;
                // When a list has no stored items, the attachment pass is skipped and the mapped
                // item DTOs are returned unchanged.
                if (!item.Items.IsNullOrEmpty())
                {
                    foreach (var listDataItem in listDataWithDetailDto.Items)
                    {
                        // Stored items are matched to mapped DTOs by position, so same-named items
                        // each keep their own files.
                        var itemData = item.Items[listDataWithDetailDto.Items.IndexOf(listDataItem)];
                        var itemAttachments = await _listDataManager.GetAttachmentsAsync(itemData);
                        listDataItem.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(itemAttachments);
                    }
                }
                result.Add(listDataWithDetailDto);
            }

            return new(result);
        }

        public async Task<PagedResultDto<ListDataWithDetailsDto>> GetUnoccupiedSopsAsync(FilterPagedRequestDto input)
        {
            // "Unoccupied" means a header of the SOP entity type whose EntityId is null or empty:
            // never bound, or unbound by RemoveSopAsync.
            var query = (await _listDataRepository.GetQueryableAsync())
                .Where(x => x.EntityTypeName == AssetSopEntityTypeName())
                .Where(x => string.IsNullOrEmpty(x.EntityId))
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter!));
            // Counted before paging. For example, 12 unbound lists with MaxResultCount 5 give
            // TotalCount 12 and at most 5 items.
            var totalCount = await query.CountAsync();
            var lists = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<ListData>();
            List<ListDataWithDetailsDto> result = new();
            foreach (var list in lists)
            {
                var listDataWithDetailDto = new ListDataWithDetailsDto() { List = ObjectMapper.Map<ListData, ListDataDto>(list) };
                // Items are loaded per list, and the attachment lookups below run once per item.
                var items = await _listDataManager.FindItemsAsync(list.Id);
                var mapItems = ObjectMapper.Map<List<ListDataItem>, List<ListDataItemDto>>(items);
                listDataWithDetailDto.Items = mapItems;
                if (!items.IsNullOrEmpty())
                {
                    foreach (var listDataItem in listDataWithDetailDto.Items)
                    {
                        // The same position-based match as GetSopsAsync.
                        var itemData = items[listDataWithDetailDto.Items.IndexOf(listDataItem)];
                        var itemAttachments = await _listDataManager.GetAttachmentsAsync(itemData);
                        listDataItem.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(itemAttachments);
                    }
                }
                result.Add(listDataWithDetailDto);
            }

            return new PagedResultDto<ListDataWithDetailsDto>(totalCount, result);
        }

        /// <summary>
        /// Sets the header's EntityId to this asset's EntityId. The list then shows up under this
        /// device in GetSopsAsync and no longer counts as unoccupied.
        /// </summary>
        public async Task BindSopAsync(Guid deviceId, Guid listDataId)
        {
            var asset = await _assetPropertyAppService.GetAssetPropertyById(deviceId);
            CheckAsset(asset, deviceId);
            var listData = await _listDataRepository.GetAsync(listDataId);
            listData.EntityId = asset.EntityId();
            await _listDataRepository.UpdateAsync(listData, true);
        }

        /// <summary>
        /// Precondition: item.ListDataItemId is non-null. The name check is scoped to listDataId.
        /// For example, renaming item 1 to "Clean" when item 2 in the same list is already "Clean"
        /// throws, but keeping item 1's own name passes. The item is then loaded by its own id,
        /// which throws if missing. Description, sort and name are saved, and finally its
        /// attachments are synced with the request.
        /// </summary>
        private async Task UpdateListDataItem(CreateDeviceSopItemDto item, Guid listDataId)
        {
            var listDataItem = await _listDataManager.FindItemByNameAsync(listDataId, item.Name);
            if (listDataItem != null && listDataItem.Id != item.ListDataItemId!.Value)
                throw new UserFriendlyException("SOP清单项名称必须唯一", null, null, null, Microsoft.Extensions.Logging.LogLevel.Warning);

            listDataItem = await _listDataItemRepository.FindAsync(item.ListDataItemId!.Value);
            if (listDataItem == null)
                throw new UserFriendlyException($"SOP清单项【{item.ListDataItemId!.Value}】不存在", null, null, null, Microsoft.Extensions.Logging.LogLevel.Warning);

            listDataItem.Description = item.Description;
            listDataItem.Sort = item.Sort;
            listDataItem.Name = item.Name;
            await _listDataItemRepository.UpdateAsync(listDataItem, true);

            // The stored attachments are read once here and used both for the removals and for the
            // duplicate check below.
            var attachments = await _listDataManager.GetAttachmentsAsync(listDataItem);
            // Removal runs when the caller sends an attachment list: tokens missing from it are
            // unlinked, so an empty list unlinks every file. A null list leaves them linked.
            if (item.Attachments != null)
            {
                // Builds the list of stored file tokens that do not appear among the request's
                // attachment tokens.
                var removeAtts = attachments.Select(a => a.FileToken).Where(x => !item.Attachments.Select(a => a.FileToken).Contains(x)).ToArray();
                await _listDataManager.RemoveAttachmentAsync(listDataItem, removeAtts);
            }
            // Files already linked are skipped by token, so resending the same token creates no
            // duplicate link.
            foreach (var att in item.Attachments ?? new())
            {
                if (attachments.Any(x => x.FileToken == att.FileToken)) continue;
                // Each new link gets a fresh id and the current tenant, and keeps the request's
                // SortNum.
                Attachment attachment = new Attachment(GuidGenerator.Create(), att.FileToken, att.FileName, att.FileType, att.FileSize,att.SortNum, CurrentTenant.Id);
                await _listDataManager.LinkAttachmentToItemAsync(listDataItem, attachment);
            }
        }

        /// <summary>
        /// Inserts a new item under listData, with group as its group and the SOP entity type and
        /// entityId as its owner. The insert passes autoSave true, and the item's attachments are
        /// linked only after it is saved. Unlike UpdateListDataItem, no item-name check is made
        /// here.
        /// </summary>
        private async Task<ListDataItem> AddListDataItem(ListData listData, string entityId, string group, CreateDeviceSopItemDto item)
        {
            ListDataItem listDataItem = new ListDataItem(GuidGenerator.Create(), listData.Id, item.Name, group, item.Description, AssetSopEntityTypeName(), entityId, item.Sort, CurrentTenant.Id);
            await _listDataItemRepository.InsertAsync(listDataItem, true);
            // Null or empty attachment lists skip linking; the saved item is still returned.
            if (item.Attachments.IsNullOrEmpty()) return listDataItem;
            foreach (var att in item.Attachments)
            {
                Attachment attachment = new Attachment(GuidGenerator.Create(), att.FileToken, att.FileName, att.FileType, att.FileSize, att.SortNum, CurrentTenant.Id);
                await _listDataManager.LinkAttachmentToItemAsync(listDataItem, attachment);
            }
            return listDataItem;
        }

        /// <summary>
        /// The entity type key used by every SOP query and write here is the full name of the asset
        /// property DTO type. Stored lists and items match on this string, so changing it would
        /// stop existing records from matching these queries.
        /// </summary>
        private string AssetSopEntityTypeName()
        {
            return typeof(Am.AssetProperty.Dto.AssetPropertyDto).FullName!;
        }
    }
}
