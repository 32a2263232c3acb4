// Stand-in for the vendor's remote base-data service: base data (places, work centers) are rows of a small table in the same database.
using Jalrinix.Basals.BaseDatas.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.Basals.BaseDatas
{
    public class BaseData : Entity<Guid>
    {
        public virtual string Name { get; set; }

        public BaseData(Guid id) : base(id)
        {
        }
    }

    public interface IBaseDataAppService
    {
        Task<BaseDataDto> GetAsync(Guid id);
    }

    public class BaseDataAppService : IBaseDataAppService, ITransientDependency
    {
        private readonly IRepository<BaseData, Guid> _repository;

        public BaseDataAppService(IRepository<BaseData, Guid> repository)
        {
            _repository = repository;
        }

        public async Task<BaseDataDto> GetAsync(Guid id) => new BaseDataDto { Name = (await _repository.GetAsync(id)).Name };
    }
}

namespace Jalrinix.Basals.BaseDatas.Dtos
{
    public class BaseDataDto
    {
        public string Name { get; set; }
    }
}
