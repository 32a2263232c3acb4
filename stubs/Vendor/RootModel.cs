// Stand-in for the remote model-instance service (RootModel): device models are rows of a small table in the same database.
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace RootModel.Instance
{
    public class ModelInstance : Entity<Guid>
    {
        protected ModelInstance()
        {
        }

        public ModelInstance(Guid id) : base(id)
        {
        }
    }

    public interface IAssetModelInstanceAppService
    {
        /// <summary>Throws EntityNotFoundException for an unknown id.</summary>
        Task<Dto.ModelInstanceDto> GetAsync(Guid id);
    }

    public class AssetModelInstanceAppService : IAssetModelInstanceAppService, ITransientDependency
    {
        private readonly IRepository<ModelInstance, Guid> _instances;

        public AssetModelInstanceAppService(IRepository<ModelInstance, Guid> instances)
        {
            _instances = instances;
        }

        public async Task<Dto.ModelInstanceDto> GetAsync(Guid id)
            => new Dto.ModelInstanceDto { Id = (await _instances.GetAsync(id)).Id };
    }
}

namespace RootModel.Instance.Dto
{
    public class ModelInstanceDto : EntityDto<Guid>
    {
    }
}
