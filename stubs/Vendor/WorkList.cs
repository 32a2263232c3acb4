// Stand-in for the vendor's WorkList module (lists, list options, company lists, SOPs, work lists): embedded, its data in the application's database.
using AutoMapper.Configuration.Annotations;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.WorkList.CompanyListDatas;
using Jalrinix.WorkList.CompanyListDatas.Dtos;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.WorkList.ListDefine
{
    public class ListData : AggregateRoot<Guid>, IMultiTenant
    {
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual bool IsRelease { get; protected set; }
        public virtual string BusinessName { get; protected set; }
        public virtual string EntityTypeName { get; protected set; }
        /// <summary>The owner's id; null while the list is bound to no owner.</summary>
        public virtual string EntityId { get; set; }
        public virtual Guid? SourceListDataId { get; protected set; }
        public virtual string SourceListType { get; protected set; }
        public virtual Guid? TenantId { get; protected set; }

        protected ListData()
        {
        }

        public ListData(Guid id, string name, string description, bool isRelease, string businessName, string entityTypeName, string entityId,
            Guid? sourceListDataId = null, string sourceListType = null, Guid? tenantId = null) : base(id)
        {
            Name = name;
            Description = description;
            IsRelease = isRelease;
            BusinessName = businessName;
            EntityTypeName = entityTypeName;
            EntityId = entityId;
            SourceListDataId = sourceListDataId;
            SourceListType = sourceListType;
            TenantId = tenantId;
        }
    }

    public class ListDataItem : AggregateRoot<Guid>, IMultiTenant
    {
        public static readonly string FullTypeName = typeof(ListDataItem).FullName;

        public virtual Guid ListDataId { get; protected set; }
        public virtual string Name { get; set; }
        public virtual string Group { get; set; }
        public virtual string Description { get; set; }
        public virtual string EntityTypeName { get; protected set; }
        public virtual string EntityId { get; protected set; }
        public virtual int Sort { get; set; }
        public virtual Guid? TenantId { get; protected set; }

        protected ListDataItem()
        {
        }

        public ListDataItem(Guid id, Guid listDataId, string name, string group, string description, string entityTypeName, string entityId, int sort, Guid? tenantId) : base(id)
        {
            ListDataId = listDataId;
            Name = name;
            Group = group;
            Description = description;
            EntityTypeName = entityTypeName;
            EntityId = entityId;
            Sort = sort;
            TenantId = tenantId;
        }

        /// <summary>The item's key as other modules store it (tools, spare parts).</summary>
        public virtual string GetEntityId() => Id.ToString();
    }

    public class ListDataWithDetails
    {
        public ListData List { get; set; }
        public List<ListDataItem> Items { get; set; } = new();
    }

    public class ListDataDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsRelease { get; set; }
        public string BusinessName { get; set; }
        public string EntityTypeName { get; set; }
        public string EntityId { get; set; }
        public List<string> Tags { get; set; }
    }

    public class ListDataItemDto : EntityDto<Guid>
    {
        public Guid ListDataId { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public string EntityTypeName { get; set; }
        public string EntityId { get; set; }
        public int Sort { get; set; }
        /// <summary>Filled by the caller from the list manager.</summary>
        [Ignore]
        public List<AttachmentDto> Attachments { get; set; } = new();
    }

    public class ListDataWithDetailsDto
    {
        public ListDataDto List { get; set; }
        public List<ListDataItemDto> Items { get; set; } = new();
    }

    public interface IListDataRepository : IRepository<ListData, Guid>
    {
        Task<List<ListDataWithDetails>> GetListWithDetailsByEntityTypeAsync(string entityTypeName, string entityId, string businessName, string filter = null);

        Task<List<ListData>> GetListByBusinessAsync(string businessName, string entityTypeName, string entityId);
    }

    public interface IListDataItemRepository : IRepository<ListDataItem, Guid>
    {
        Task<List<ListDataItem>> GetListAsync(Guid listDataId);
    }

    public class EfCoreListDataRepository : EfCoreRepository<ListData, Guid>, IListDataRepository, ITransientDependency
    {
        public EfCoreListDataRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        public async Task<List<ListDataWithDetails>> GetListWithDetailsByEntityTypeAsync(string entityTypeName, string entityId, string businessName, string filter = null)
        {
            var lists = await (await GetListByBusinessQueryAsync(businessName, entityTypeName, entityId))
                .Where(x => string.IsNullOrEmpty(filter) || x.Name.Contains(filter))
                .ToListAsync();
            var ids = lists.Select(x => x.Id).ToList();
            var items = await DbContext.Set<ListDataItem>().Where(x => ids.Contains(x.ListDataId)).OrderBy(x => x.Sort).ToListAsync();
            return lists.Select(x => new ListDataWithDetails { List = x, Items = items.Where(i => i.ListDataId == x.Id).ToList() }).ToList();
        }

        public async Task<List<ListData>> GetListByBusinessAsync(string businessName, string entityTypeName, string entityId)
            => await (await GetListByBusinessQueryAsync(businessName, entityTypeName, entityId)).ToListAsync();

        private async Task<IQueryable<ListData>> GetListByBusinessQueryAsync(string businessName, string entityTypeName, string entityId)
            => (await GetQueryableAsync()).Where(x => x.BusinessName == businessName && x.EntityTypeName == entityTypeName && x.EntityId == entityId);
    }

    public class EfCoreListDataItemRepository : EfCoreRepository<ListDataItem, Guid>, IListDataItemRepository, ITransientDependency
    {
        public EfCoreListDataItemRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        public Task<List<ListDataItem>> GetListAsync(Guid listDataId)
            => DbSet.Where(x => x.ListDataId == listDataId).OrderBy(x => x.Sort).ToListAsync();
    }

    public interface IListDataManager
    {
        Task<ListData> FindAsync(string entityTypeName, string entityId);
        Task<ListData> FindByNameAsync(string entityTypeName, string entityId, string name);
        Task<ListDataItem> FindItemByNameAsync(Guid listDataId, string name);
        Task<List<ListDataItem>> FindItemsAsync(Guid listDataId);
        Task<List<Attachment>> GetAttachmentsAsync(ListDataItem item);
        Task RemoveAttachmentAsync(ListDataItem item, string[] fileTokens);
        Task<Attachment> LinkAttachmentToItemAsync(ListDataItem item, Attachment attachment);
        Task RemoveListAsync(Guid listDataId);
    }

    /// <summary>Lists and their items; an item's attachments are bound to (ListDataItem.FullTypeName, item id).</summary>
    public class ListDataManager : IListDataManager, ITransientDependency
    {
        private readonly IListDataRepository _lists;
        private readonly IListDataItemRepository _items;
        private readonly IAttachmentManager _attachmentManager;

        public ListDataManager(IListDataRepository lists, IListDataItemRepository items, IAttachmentManager attachmentManager)
        {
            _lists = lists;
            _items = items;
            _attachmentManager = attachmentManager;
        }

        public Task<ListData> FindAsync(string entityTypeName, string entityId)
            => _lists.FindAsync(x => x.EntityTypeName == entityTypeName && x.EntityId == entityId);

        public async Task<ListData> FindByNameAsync(string entityTypeName, string entityId, string name)
            => (await _lists.GetListAsync(x => x.EntityTypeName == entityTypeName && x.EntityId == entityId && x.Name == name)).FirstOrDefault();

        public async Task<ListDataItem> FindItemByNameAsync(Guid listDataId, string name)
            => (await _items.GetListAsync(x => x.ListDataId == listDataId && x.Name == name)).FirstOrDefault();

        public Task<List<ListDataItem>> FindItemsAsync(Guid listDataId) => _items.GetListAsync(listDataId);

        public async Task<List<Attachment>> GetAttachmentsAsync(ListDataItem item)
            => item == null ? new List<Attachment>() : await _attachmentManager.GetListAsync(ListDataItem.FullTypeName, item.Id.ToString());

        public Task RemoveAttachmentAsync(ListDataItem item, string[] fileTokens)
            => _attachmentManager.RemoveAsync(ListDataItem.FullTypeName, item.Id.ToString(), fileTokens);

        public Task<Attachment> LinkAttachmentToItemAsync(ListDataItem item, Attachment attachment)
            => _attachmentManager.LinkAsync(attachment, ListDataItem.FullTypeName, item.Id.ToString());

        public async Task RemoveListAsync(Guid listDataId)
        {
            await _items.DeleteAsync(x => x.ListDataId == listDataId);
            await _lists.DeleteAsync(listDataId);
        }
    }
}

namespace Jalrinix.WorkList.ListOptions
{
    public class ListOption
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class ListOptionItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Jalrinix.WorkList.ListOptions.Dtos
{
    public class ListOptionDto : EntityDto<Guid>
    {
        public string Name { get; set; }
    }

    public class ListOptionItemDto : EntityDto<Guid>
    {
        public string Name { get; set; }
    }
}

namespace Jalrinix.WorkList.CompanyListDatas
{
    /// <summary>A company's own list; an SOP is one bound to an entity (EntityId) and copied from a source list.</summary>
    public class CompanyListData : AggregateRoot<Guid>, IMultiTenant
    {
        public virtual string Name { get; protected set; }
        public virtual string BusinessName { get; protected set; }
        public virtual bool IsEnabled { get; protected set; }
        public virtual string Description { get; protected set; }
        public virtual Guid? SourceListDataId { get; protected set; }
        public virtual string SourceListType { get; protected set; }
        public virtual Guid? CategoryId { get; protected set; }
        public virtual string EntityId { get; set; }
        public virtual Guid? TenantId { get; protected set; }

        protected CompanyListData()
        {
        }

        public CompanyListData(Guid id, string name, string businessName, bool isEnabled, string description, Guid? sourceListDataId, string sourceListType, Guid? categoryId, Guid? tenantId) : base(id)
        {
            Name = name;
            BusinessName = businessName;
            IsEnabled = isEnabled;
            Description = description;
            SourceListDataId = sourceListDataId;
            SourceListType = sourceListType;
            CategoryId = categoryId;
            TenantId = tenantId;
        }
    }

    public class CompanyListDataItem : Entity<Guid>, IMultiTenant
    {
        public virtual Guid CompanyListDataId { get; protected set; }
        public virtual string Group { get; protected set; }
        public virtual string Name { get; protected set; }
        public virtual string Description { get; protected set; }
        public virtual int Sort { get; protected set; }
        public virtual Guid? TenantId { get; protected set; }
        public virtual string EntityTypeName { get; protected set; }
        public virtual string EntityId { get; protected set; }

        protected CompanyListDataItem()
        {
        }

        public CompanyListDataItem(Guid id, Guid companyListDataId, string group, string name, string description, int sort, Guid? tenantId, string entityTypeName, string entityId) : base(id)
        {
            CompanyListDataId = companyListDataId;
            Group = group;
            Name = name;
            Description = description;
            Sort = sort;
            TenantId = tenantId;
            EntityTypeName = entityTypeName;
            EntityId = entityId;
        }
    }

    public class CompanyListDataWithDetails
    {
        public CompanyListData List { get; set; }
        public IEnumerable<CompanyListDataItem> Items { get; set; } = new List<CompanyListDataItem>();
    }

    public interface IWorkListProvider
    {
        Task<CompanyListDataWithDetails> GetListData(Guid id, Guid deviceId);
        Task<CompanyListDataWithDetails> GetListData(Guid id);
        Task<CompanyListDataWithDetails> GetListDataByDevice(Guid sourceListDataId, Guid deviceId);
        Task<bool> CheckItemAsync(Guid listDataId, Guid listDataItemId);
        Task<List<Attachment>> GetAttachmentsAsync(CompanyListDataItem item);
    }

    public interface ICompanyListDataAppService : IApplicationService
    {
        Task<CompanyListDataDto> GetAsync(Guid id);
        Task<ListResultDto<CompanyListDataItemDto>> GetItemsAsync(Guid id);
    }

    public interface ICompanyListDataItemAppService : IApplicationService
    {
    }

    public class CompanyListDataAppService : ApplicationService, ICompanyListDataAppService
    {
        private readonly IRepository<CompanyListData, Guid> _lists;
        private readonly IRepository<CompanyListDataItem, Guid> _items;
        private readonly IAttachmentManager _attachmentManager;

        public CompanyListDataAppService(IRepository<CompanyListData, Guid> lists, IRepository<CompanyListDataItem, Guid> items, IAttachmentManager attachmentManager)
        {
            _lists = lists;
            _items = items;
            _attachmentManager = attachmentManager;
        }

        public async Task<CompanyListDataDto> GetAsync(Guid id) => ObjectMapper.Map<CompanyListData, CompanyListDataDto>(await _lists.GetAsync(id));

        /// <summary>The list's items in Sort order, each with its attachments (bound to the item's type name and id).</summary>
        public async Task<ListResultDto<CompanyListDataItemDto>> GetItemsAsync(Guid id)
        {
            var items = (await _items.GetListAsync(x => x.CompanyListDataId == id)).OrderBy(x => x.Sort).ToList();
            var dtos = ObjectMapper.Map<List<CompanyListDataItem>, List<CompanyListDataItemDto>>(items);
            foreach (var dto in dtos)
            {
                dto.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(
                    await _attachmentManager.GetListAsync(typeof(CompanyListDataItem).FullName, dto.Id.ToString()));
            }
            return new ListResultDto<CompanyListDataItemDto>(dtos);
        }
    }

    public class CompanyListDataItemAppService : ApplicationService, ICompanyListDataItemAppService
    {
    }
}

namespace Jalrinix.WorkList.CompanyListDatas.Dtos
{
    public class CompanyListDataDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string BusinessName { get; set; }
        public bool IsEnabled { get; set; }
        public string Description { get; set; }
        public Guid? SourceListDataId { get; set; }
        public string SourceListType { get; set; }
        public Guid? CategoryId { get; set; }
        public string EntityType { get; set; }
    }

    public class CompanyListDataItemDto : EntityDto<Guid>
    {
        public Guid CompanyListDataId { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Sort { get; set; }
        public string EntityType { get; set; }
        public string SopObject { get; set; }
        public string SopObjectId { get; set; }
        [Ignore]
        public List<AttachmentDto> Attachments { get; set; } = new();
    }

    public class CompanyListDataWithDetailsDto
    {
        public CompanyListDataDto List { get; set; }
        public List<CompanyListDataItemDto> Items { get; set; } = new();
    }
}

namespace Jalrinix.WorkList.Sops
{
    public interface ISopAppService : IApplicationService
    {
        Task<List<CompanyListDataWithDetailsDto>> GetListBySourceDataAsync(Guid sourceListDataId, string entityId);
    }

    /// <summary>SOPs: company lists copied from a source list and bound to an entity.</summary>
    public class SopAppService : ApplicationService, ISopAppService
    {
        private readonly IRepository<CompanyListData, Guid> _lists;
        private readonly ICompanyListDataAppService _companyListDataAppService;

        public SopAppService(IRepository<CompanyListData, Guid> lists, ICompanyListDataAppService companyListDataAppService)
        {
            _lists = lists;
            _companyListDataAppService = companyListDataAppService;
        }

        public async Task<List<CompanyListDataWithDetailsDto>> GetListBySourceDataAsync(Guid sourceListDataId, string entityId)
        {
            var result = new List<CompanyListDataWithDetailsDto>();
            foreach (var list in await _lists.GetListAsync(x => x.SourceListDataId == sourceListDataId && x.EntityId == entityId))
            {
                result.Add(new CompanyListDataWithDetailsDto
                {
                    List = ObjectMapper.Map<CompanyListData, CompanyListDataDto>(list),
                    Items = (await _companyListDataAppService.GetItemsAsync(list.Id)).Items.ToList()
                });
            }
            return result;
        }
    }
}

namespace Jalrinix.WorkList.Sops.Dtos
{
    public static class SopDtosNamespace
    {
    }
}

namespace Jalrinix.WorkList.Works
{
    /// <summary>A work list handed to an executor; built from a list's items.</summary>
    public class Work : AggregateRoot<Guid>, IMultiTenant
    {
        public virtual string Name { get; protected set; }
        public virtual string EntityTypeName { get; protected set; }
        public virtual string EntityId { get; protected set; }
        public virtual DateTime? BeginTime { get; protected set; }
        public virtual DateTime? EndTime { get; protected set; }
        public virtual Guid? Executor { get; protected set; }
        public virtual string ExecutorName { get; protected set; }
        public virtual Guid? TenantId { get; protected set; }

        protected Work()
        {
        }

        public Work(Guid id, CreateWorkListDto input, Guid? tenantId) : base(id)
        {
            Name = input.Name;
            EntityTypeName = input.EntityTypeName;
            EntityId = input.EntityId;
            BeginTime = input.BeginTime;
            EndTime = input.EndTime;
            Executor = input.Executor;
            ExecutorName = input.ExecutorName;
            TenantId = tenantId;
            foreach (var item in input.ExtraProperties ?? new Dictionary<string, string>())
            {
                ExtraProperties[item.Key] = item.Value;
            }
        }
    }

    /// <summary>An item of a work list; the executor's result is set on it (CompletedTime marks it done).</summary>
    public class WorkListItem : AggregateRoot<Guid>, IMultiTenant
    {
        public const string ExtendPropertyEntityTypeName = "Jalrinix.WorkList.Works.WorkListItem";

        public virtual Guid WorkId { get; protected set; }
        public virtual string Name { get; protected set; }
        public virtual string Description { get; protected set; }
        public virtual string Content { get; protected set; }
        public virtual string Group { get; protected set; }
        public virtual int Sort { get; protected set; }
        public virtual string EntityTypeName { get; protected set; }
        public virtual string EntityId { get; protected set; }
        public virtual string DataType { get; protected set; }
        public virtual string DataId { get; protected set; }
        public virtual Guid? TenantId { get; protected set; }
        public virtual DateTime? CompletedTime { get; set; }
        public virtual WorkListItemResultState ResultState { get; set; }
        public virtual string Remark { get; set; }
        public virtual string ExtraResult { get; set; }

        protected WorkListItem()
        {
        }

        public WorkListItem(Guid id, Guid workId, CreateWorkListItemDto input, Guid? tenantId) : base(id)
        {
            WorkId = workId;
            Name = input.Name;
            Description = input.Description;
            Content = input.Content;
            Group = input.Group;
            Sort = input.Sort;
            EntityTypeName = input.EntityTypeName;
            EntityId = input.EntityId;
            DataType = input.DataType;
            DataId = input.DataId;
            TenantId = tenantId;
            foreach (var item in input.ExtraProperties ?? new ExtraPropertyDictionary())
            {
                ExtraProperties[item.Key] = item.Value?.ToString();
            }
        }
    }

    /// <summary>Same values as the work orders' result state (converted by number).</summary>
    public enum WorkListItemResultState
    {
        None = 0,
        Normal = 1,
        Abnormal = 2
    }

    public class CreateWorkListDto
    {
        public string Name { get; set; }
        public string EntityTypeName { get; set; }
        public string EntityId { get; set; }
        public DateTime? BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public Guid? Executor { get; set; }
        public string ExecutorName { get; set; }
        public List<CreateWorkListItemDto> Items { get; set; } = new();
        public Dictionary<string, string> ExtraProperties { get; set; } = new();
    }

    public class CreateWorkListItemDto
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Sort { get; set; }
        public string Content { get; set; }
        public string Group { get; set; }
        public bool RequireRemark { get; set; }
        public bool RequirePicture { get; set; }
        public List<CreateAttachmentDto> Attachments { get; set; } = new();
        /// <summary>Extend-property values for the item; the stand-in keeps none.</summary>
        public object ExtendProperties { get; set; }
        public ExtraPropertyDictionary ExtraProperties { get; set; } = new();
        public string EntityTypeName { get; set; }
        public string EntityId { get; set; }
        public string DataType { get; set; }
        public string DataId { get; set; }
    }

    public class WorkListDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        /// <summary>The latest item completion, once every item has a result.</summary>
        public DateTime? RealEndTime { get; set; }
    }

    /// <summary>Published when an executor submits an item's result.</summary>
    public class SubmitWorkListItemResultEventData
    {
        public WorkListEto WorkList { get; set; }
        public WorkListItemEto WorkListItem { get; set; }
        public WorkListItemResultEto Result { get; set; }
    }

    public class WorkListEto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string EntityTypeName { get; set; }
        public string EntityId { get; set; }
    }

    public class WorkListItemEto
    {
        public Guid Id { get; set; }
        public string EntityTypeName { get; set; }
        public string EntityId { get; set; }
        public string DataType { get; set; }
        public string DataId { get; set; }
    }

    public class WorkListItemResultEto
    {
        public DateTime? CompletedTime { get; set; }
        public WorkListItemResultState ResultState { get; set; }
        public string Remark { get; set; }
        public string ExtraResult { get; set; }
        public List<AttachmentDto> Attachments { get; set; } = new();
        public List<WorkListCoExecutorEto> CoExecutors { get; set; } = new();
    }

    public class WorkListCoExecutorEto
    {
        public Guid? UserId { get; set; }
        public string UserName { get; set; }
    }

    public interface IWorkListManagementAppService : IApplicationService
    {
        Task<WorkListDto> CreateAsync(CreateWorkListDto input);
        Task<WorkListDto> GetAsync(Guid id);
        Task ReDoAsync(Guid id);
        Task<SubmitWorkListItemResultEventData> GetWorkListResultAsync(string workListId, string listDataItemId);
        Task SubmitResultAsync(Guid workListItemId, WorkListItemResultEto result);
    }

    /// <summary>
    /// Work lists built from lists. An item's result is the one set on it; the attachments of a work list
    /// item are bound to (WorkListItem's type name, item id). Items are found by their "ListDataItemId" extra property.
    /// </summary>
    public class WorkListManagementAppService : ApplicationService, IWorkListManagementAppService
    {
        private static readonly string ItemTypeName = typeof(WorkListItem).FullName;
        private readonly IRepository<Work, Guid> _works;
        private readonly IRepository<WorkListItem, Guid> _items;
        private readonly IAttachmentManager _attachmentManager;

        public WorkListManagementAppService(IRepository<Work, Guid> works, IRepository<WorkListItem, Guid> items, IAttachmentManager attachmentManager)
        {
            _works = works;
            _items = items;
            _attachmentManager = attachmentManager;
        }

        public async Task<WorkListDto> CreateAsync(CreateWorkListDto input)
        {
            var work = await _works.InsertAsync(new Work(GuidGenerator.Create(), input, CurrentTenant.Id), autoSave: true);
            foreach (var itemDto in input.Items)
            {
                var item = await _items.InsertAsync(new WorkListItem(GuidGenerator.Create(), work.Id, itemDto, CurrentTenant.Id), autoSave: true);
                foreach (var attachment in itemDto.Attachments)
                {
                    await _attachmentManager.LinkAsync(new Attachment(GuidGenerator.Create(), attachment.FileToken, attachment.FileName, attachment.FileType, attachment.FileSize, attachment.SortNum, CurrentTenant.Id),
                        ItemTypeName, item.Id.ToString());
                }
            }
            return await GetAsync(work.Id);
        }

        public async Task<WorkListDto> GetAsync(Guid id)
        {
            var work = await _works.GetAsync(id);
            var items = await _items.GetListAsync(x => x.WorkId == id);
            return new WorkListDto
            {
                Id = work.Id,
                Name = work.Name,
                RealEndTime = items.Count > 0 && items.All(x => x.CompletedTime != null) ? items.Max(x => x.CompletedTime) : null
            };
        }

        /// <summary>Sends the work list back to its executor: every item's result is cleared.</summary>
        public async Task ReDoAsync(Guid id)
        {
            foreach (var item in await _items.GetListAsync(x => x.WorkId == id))
            {
                item.CompletedTime = null;
                item.Remark = null;
                item.ExtraResult = null;
            }
        }

        /// <summary>The result of the work list's item made from the list item; null while that item has none.</summary>
        public async Task<SubmitWorkListItemResultEventData> GetWorkListResultAsync(string workListId, string listDataItemId)
        {
            var work = await _works.GetAsync(Guid.Parse(workListId));
            var item = (await _items.GetListAsync(x => x.WorkId == work.Id))
                .FirstOrDefault(x => x.GetProperty("ListDataItemId")?.ToString() == listDataItemId);
            if (item?.CompletedTime == null)
            {
                return null;
            }
            return ToEventData(work, item, new WorkListItemResultEto
            {
                CompletedTime = item.CompletedTime,
                ResultState = item.ResultState,
                Remark = item.Remark,
                ExtraResult = item.ExtraResult,
                Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(await _attachmentManager.GetListAsync(ItemTypeName, item.Id.ToString()))
            });
        }

        /// <summary>The executor submits an item's result: it is kept on the item and published on the distributed bus.</summary>
        public async Task SubmitResultAsync(Guid workListItemId, WorkListItemResultEto result)
        {
            var item = await _items.GetAsync(workListItemId);
            item.CompletedTime = result.CompletedTime ??= Clock.Now;
            item.ResultState = result.ResultState;
            item.Remark = result.Remark;
            item.ExtraResult = result.ExtraResult;
            foreach (var attachment in result.Attachments)
            {
                await _attachmentManager.LinkAsync(new Attachment(GuidGenerator.Create(), attachment.FileToken, attachment.FileName, attachment.FileType, attachment.FileSize, attachment.SortNum, CurrentTenant.Id),
                    ItemTypeName, item.Id.ToString());
            }
            await LazyServiceProvider.LazyGetRequiredService<IDistributedEventBus>().PublishAsync(ToEventData(await _works.GetAsync(item.WorkId), item, result));
        }

        private static SubmitWorkListItemResultEventData ToEventData(Work work, WorkListItem item, WorkListItemResultEto result) => new()
        {
            WorkList = new WorkListEto { Id = work.Id, TenantId = work.TenantId, EntityTypeName = work.EntityTypeName, EntityId = work.EntityId },
            WorkListItem = new WorkListItemEto { Id = item.Id, EntityTypeName = item.EntityTypeName, EntityId = item.EntityId, DataType = item.DataType, DataId = item.DataId },
            Result = result
        };
    }
}

// Namespaces that src imports without using a type of them.
namespace Jalrinix.WorkList.Lists
{
    public static class ListsNamespace
    {
    }
}

namespace Jalrinix.WorkList.Jobs
{
    public static class JobsNamespace
    {
    }
}

namespace Jalrinix.WorkList.Categorys.Dtos
{
    public static class CategoryDtosNamespace
    {
    }
}
