// Stand-in for the vendor's attachment module: embedded, it keeps file metadata only (the file itself is named by its token).
using AutoMapper;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AttachmentManagement.Attachments
{
    /// <summary>A file's metadata, bound to at most one owner (EntityTypeName, EntityId).</summary>
    public class Attachment : Entity<Guid>, IMultiTenant
    {
        public virtual string FileToken { get; protected set; }
        public virtual string FileName { get; protected set; }
        public virtual string FileType { get; protected set; }
        public virtual long FileSize { get; protected set; }
        public virtual int SortNum { get; protected set; }
        public virtual string EntityTypeName { get; internal set; }
        public virtual string EntityId { get; internal set; }
        public virtual Guid? TenantId { get; protected set; }

        protected Attachment()
        {
        }

        public Attachment(Guid id, string fileToken, string fileName, string fileType, long fileSize, int sortNum, Guid? tenantId) : base(id)
        {
            FileToken = fileToken;
            FileName = fileName;
            FileType = fileType;
            FileSize = fileSize;
            SortNum = sortNum;
            TenantId = tenantId;
        }
    }

    public class AttachmentDto : EntityDto<Guid>
    {
        public string FileToken { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public long FileSize { get; set; }
        public int SortNum { get; set; }
    }

    public class CreateAttachmentDto
    {
        public string FileToken { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public long FileSize { get; set; }
        public int SortNum { get; set; }
    }

    public class GetAttachmentInput
    {
        public IEnumerable<Guid> Ids { get; set; }
    }

    public interface IAttachmentManager
    {
        Task<Attachment> LinkAsync(Attachment attachment, string entityTypeName, string entityId);
        Task<List<Attachment>> GetListAsync(string entityTypeName, string entityId);
        Task RemoveAsync(string entityTypeName, string entityId, string[] fileTokens);
    }

    public class AttachmentManager : IAttachmentManager, ITransientDependency
    {
        private readonly IRepository<Attachment, Guid> _attachments;

        public AttachmentManager(IRepository<Attachment, Guid> attachments)
        {
            _attachments = attachments;
        }

        /// <summary>Binds the new attachment to the owner and stores it.</summary>
        public Task<Attachment> LinkAsync(Attachment attachment, string entityTypeName, string entityId)
        {
            attachment.EntityTypeName = entityTypeName;
            attachment.EntityId = entityId;
            return _attachments.InsertAsync(attachment);
        }

        public async Task<List<Attachment>> GetListAsync(string entityTypeName, string entityId)
            => (await _attachments.GetListAsync(x => x.EntityTypeName == entityTypeName && x.EntityId == entityId)).OrderBy(x => x.SortNum).ToList();

        public Task RemoveAsync(string entityTypeName, string entityId, string[] fileTokens)
            => _attachments.DeleteAsync(x => x.EntityTypeName == entityTypeName && x.EntityId == entityId && fileTokens.Contains(x.FileToken));
    }

    public interface IAttachmentAppService : IApplicationService
    {
        Task<AttachmentDto> CreateAsync(CreateAttachmentDto input);
        Task<ListResultDto<AttachmentDto>> GetListAsync(GetAttachmentInput input);
        Task<ListResultDto<AttachmentDto>> GetListByEntityAsync(string entityTypeName, string entityId);
    }

    public class AttachmentAppService : ApplicationService, IAttachmentAppService
    {
        private readonly IRepository<Attachment, Guid> _attachments;
        private readonly IAttachmentManager _attachmentManager;

        public AttachmentAppService(IRepository<Attachment, Guid> attachments, IAttachmentManager attachmentManager)
        {
            _attachments = attachments;
            _attachmentManager = attachmentManager;
        }

        /// <summary>Stores an attachment bound to no owner; callers keep its Id.</summary>
        public async Task<AttachmentDto> CreateAsync(CreateAttachmentDto input)
            => ObjectMapper.Map<Attachment, AttachmentDto>(await _attachments.InsertAsync(
                new Attachment(GuidGenerator.Create(), input.FileToken, input.FileName, input.FileType, input.FileSize, input.SortNum, CurrentTenant.Id), autoSave: true));

        public async Task<ListResultDto<AttachmentDto>> GetListAsync(GetAttachmentInput input)
        {
            var ids = input.Ids.ToList();
            return new ListResultDto<AttachmentDto>(ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(
                (await _attachments.GetListAsync(x => ids.Contains(x.Id))).OrderBy(x => x.SortNum).ToList()));
        }

        public async Task<ListResultDto<AttachmentDto>> GetListByEntityAsync(string entityTypeName, string entityId)
            => new ListResultDto<AttachmentDto>(ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(await _attachmentManager.GetListAsync(entityTypeName, entityId)));
    }

    public class AttachmentManagementAutoMapperProfile : Profile
    {
        public AttachmentManagementAutoMapperProfile()
        {
            CreateMap<Attachment, AttachmentDto>();
        }
    }
}
