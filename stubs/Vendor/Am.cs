// Stand-in for the remote asset-management service (Am): assets are rows of a small table in the same database.
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Am.AssetProperty
{
    public class Asset : Entity<Guid>
    {
        public virtual string Code { get; protected set; }

        protected Asset()
        {
        }

        public Asset(Guid id, string code = null) : base(id)
        {
            Code = code;
        }
    }

    public interface IAssetPropertyAppService
    {
        /// <summary>The asset, or null when no asset has the code.</summary>
        Task<Dto.AssetPropertyDto> GetByCodeAsync(string code);
    }
}

namespace Am.AssetProperty.Dto
{
    public class AssetPropertyDto : EntityDto<Guid>
    {
    }
}

// The same service under the vendor's newer namespace; its DTO is the one above.
namespace Jalrinix.Am.AssetProperty.Dto
{
    public class AssetPropertyDto : global::Am.AssetProperty.Dto.AssetPropertyDto
    {
    }
}

namespace Jalrinix.Am.AssetProperty
{
    public interface IAssetPropertyAppService
    {
        /// <summary>The asset, or null when there is none.</summary>
        Task<Dto.AssetPropertyDto> GetAssetPropertyById(Guid id);
    }

    public class AssetPropertyAppService : IAssetPropertyAppService, global::Am.AssetProperty.IAssetPropertyAppService, ITransientDependency
    {
        private readonly IRepository<global::Am.AssetProperty.Asset, Guid> _assets;

        public AssetPropertyAppService(IRepository<global::Am.AssetProperty.Asset, Guid> assets)
        {
            _assets = assets;
        }

        public async Task<Dto.AssetPropertyDto> GetAssetPropertyById(Guid id)
            => await _assets.FindAsync(id) == null ? null : new Dto.AssetPropertyDto { Id = id };

        public async Task<global::Am.AssetProperty.Dto.AssetPropertyDto> GetByCodeAsync(string code)
            => await _assets.FindAsync(x => x.Code == code) is { } asset ? new global::Am.AssetProperty.Dto.AssetPropertyDto { Id = asset.Id } : null;
    }
}
