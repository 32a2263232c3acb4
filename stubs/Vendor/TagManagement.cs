// Stand-in for the tag-management service (Abp.TagManagement): tags are rows of a small table in the same database.
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Abp.TagManagement.Tagging
{
    public class Tag : Entity<Guid>
    {
        public virtual string Name { get; set; }

        public Tag(Guid id) : base(id)
        {
        }
    }

    public class TagDto : EntityDto<Guid>
    {
        public string Name { get; set; }
    }

    public class GetTagListInput
    {
        public Guid[] Ids { get; set; }
    }

    public interface ITagAppService
    {
        Task<TagDto> GetAsync(Guid id);

        Task<ListResultDto<TagDto>> GetListAsync(GetTagListInput input);
    }

    public class TagAppService : ITagAppService, ITransientDependency
    {
        private readonly IRepository<Tag, Guid> _repository;

        public TagAppService(IRepository<Tag, Guid> repository)
        {
            _repository = repository;
        }

        public async Task<TagDto> GetAsync(Guid id) => new TagDto { Id = id, Name = (await _repository.GetAsync(id)).Name };

        public async Task<ListResultDto<TagDto>> GetListAsync(GetTagListInput input)
            => new((await _repository.GetListAsync(x => input.Ids.Contains(x.Id))).Select(x => new TagDto { Id = x.Id, Name = x.Name }).ToList());
    }
}
