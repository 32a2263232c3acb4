// Stand-in for Volo.Abp.Ddd.Application(.Contracts): application service bases, DTOs and the DDD modules (the domain one registers repositories, data filters and the localizer).
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application
{
    [DependsOn(typeof(Volo.Abp.Domain.AbpDddDomainModule))]
    public class AbpDddApplicationModule : AbpModule
    {
    }
}

namespace Volo.Abp.Domain
{
    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddTransient(typeof(IRepository<>), typeof(EfCoreRepository<>));
            context.Services.AddTransient(typeof(IRepository<,>), typeof(EfCoreRepository<,>));
            context.Services.AddTransient(typeof(IReadOnlyRepository<>), typeof(EfCoreRepository<>));
            context.Services.AddSingleton(typeof(IDataFilter<>), typeof(DataFilter<>));
            context.Services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, Volo.Abp.Localization.JsonStringLocalizerFactory>());
        }
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService
    {
    }

    /// <summary>
    /// Unlike ABP's ApplicationService, this stub offers no AuthorizationService or
    /// CheckPolicyAsync of its own.
    /// </summary>
    public abstract class ApplicationService : IApplicationService, ITransientDependency, IUnitOfWorkEnabled
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        protected Type ObjectMapperContext { get; set; }
        protected Type LocalizationResource { get; set; }

        protected IServiceProvider ServiceProvider => LazyServiceProvider.LazyGetRequiredService<IServiceProvider>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetService<IGuidGenerator>(SimpleGuidGenerator.Instance);
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected ILoggerFactory LoggerFactory => LazyServiceProvider.LazyGetService<ILoggerFactory>();
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILogger>(_ => LoggerFactory?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance);

        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetService<IObjectMapper>(provider =>
            ObjectMapperContext == null
                ? provider.GetRequiredService<IObjectMapper>()
                : (IObjectMapper)provider.GetRequiredService(typeof(IObjectMapper<>).MakeGenericType(ObjectMapperContext)));

        private IStringLocalizer _localizer;
        protected IStringLocalizer L => _localizer ??= LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>()
            .Create(LocalizationResource ?? typeof(ApplicationService));
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput> : IApplicationService
    {
        Task<TEntityDto> GetAsync(TKey id);
        Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
        Task<TEntityDto> CreateAsync(TCreateInput input);
        Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
        Task DeleteAsync(TKey id);
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput>
        : ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput>
    {
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        : ApplicationService, ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected IRepository<TEntity, TKey> Repository { get; }

        protected CrudAppService(IRepository<TEntity, TKey> repository)
        {
            Repository = repository;
        }

        public virtual async Task<TEntityDto> GetAsync(TKey id)
            => ObjectMapper.Map<TEntity, TEntityDto>(await Repository.GetAsync(id));

        public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
        {
            var query = await Repository.GetQueryableAsync();
            var totalCount = await AsyncExecuter.CountAsync(query);
            if (input is ISortedResultRequest sorted && !string.IsNullOrWhiteSpace(sorted.Sorting))
            {
                query = query.OrderBy(sorted.Sorting);
            }
            else if (typeof(Volo.Abp.Domain.Entities.Auditing.IHasCreationTime).IsAssignableFrom(typeof(TEntity)))
            {
                query = query.OrderBy("CreationTime desc");
            }
            else
            {
                query = query.OrderBy("Id");
            }
            if (input is IPagedResultRequest paged)
            {
                query = query.Skip(paged.SkipCount).Take(paged.MaxResultCount);
            }
            else if (input is ILimitedResultRequest limited)
            {
                query = query.Take(limited.MaxResultCount);
            }
            var entities = await AsyncExecuter.ToListAsync(query);
            return new PagedResultDto<TEntityDto>(totalCount, entities.Select(e => ObjectMapper.Map<TEntity, TEntityDto>(e)).ToList());
        }

        public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
        {
            var entity = ObjectMapper.Map<TCreateInput, TEntity>(input);
            if (entity is Entity<Guid> && typeof(TKey) == typeof(Guid))
            {
                typeof(Entity<Guid>).GetProperty(nameof(Entity<Guid>.Id))!.SetValue(entity, GuidGenerator.Create());
            }
            var tenantId = typeof(TEntity).GetProperty("TenantId");
            if (entity is IMultiTenant && tenantId?.SetMethod != null)
            {
                tenantId.SetValue(entity, CurrentTenant.Id);
            }
            await Repository.InsertAsync(entity, autoSave: true);
            return ObjectMapper.Map<TEntity, TEntityDto>(entity);
        }

        public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            var entity = await Repository.GetAsync(id);
            if (input is IEntityDto<TKey> entityDto)
            {
                entityDto.Id = entity.Id;
            }
            ObjectMapper.Map(input, entity);
            await Repository.UpdateAsync(entity, autoSave: true);
            return ObjectMapper.Map<TEntity, TEntityDto>(entity);
        }

        public virtual Task DeleteAsync(TKey id) => Repository.DeleteAsync(id);
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput>
        : CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected CrudAppService(IRepository<TEntity, TKey> repository) : base(repository)
        {
        }
    }
}

namespace Volo.Abp.Application.Dtos
{
    public interface IEntityDto
    {
    }

    public interface IEntityDto<TKey> : IEntityDto
    {
        TKey Id { get; set; }
    }

    [Serializable]
    public abstract class EntityDto : IEntityDto
    {
    }

    [Serializable]
    public abstract class EntityDto<TKey> : EntityDto, IEntityDto<TKey>
    {
        public TKey Id { get; set; }
    }

    [Serializable]
    public class ExtensibleObject : IHasExtraProperties
    {
        public ExtraPropertyDictionary ExtraProperties { get; set; } = new ExtraPropertyDictionary();
    }

    [Serializable]
    public abstract class ExtensibleEntityDto<TKey> : ExtensibleObject, IEntityDto<TKey>
    {
        public TKey Id { get; set; }
    }

    [Serializable]
    public abstract class ExtensibleEntityDto : ExtensibleObject, IEntityDto
    {
    }

    public interface IHasTotalCount { long TotalCount { get; set; } }
    public interface IListResult<T> { IReadOnlyList<T> Items { get; set; } }
    public interface ILimitedResultRequest { int MaxResultCount { get; set; } }
    public interface IPagedResultRequest : ILimitedResultRequest { int SkipCount { get; set; } }
    public interface ISortedResultRequest { string Sorting { get; set; } }

    [Serializable]
    public class ListResultDto<T> : IListResult<T>
    {
        private IReadOnlyList<T> _items;

        public IReadOnlyList<T> Items
        {
            get => _items ??= new List<T>();
            set => _items = value;
        }

        public ListResultDto()
        {
        }

        public ListResultDto(IReadOnlyList<T> items)
        {
            Items = items;
        }
    }

    [Serializable]
    public class PagedResultDto<T> : ListResultDto<T>, IHasTotalCount
    {
        public long TotalCount { get; set; }

        public PagedResultDto()
        {
        }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items)
        {
            TotalCount = totalCount;
        }
    }

    [Serializable]
    public class LimitedResultRequestDto : ILimitedResultRequest
    {
        public static int DefaultMaxResultCount { get; set; } = 10;
        /// <summary>
        /// This stub never checks MaxResultCount against MaxMaxResultCount; ABP's class implements
        /// IValidatableObject and rejects larger values.
        /// </summary>
        public static int MaxMaxResultCount { get; set; } = 1000;

        [System.ComponentModel.DataAnnotations.Range(1, int.MaxValue)]
        public virtual int MaxResultCount { get; set; } = DefaultMaxResultCount;
    }

    [Serializable]
    public class PagedResultRequestDto : LimitedResultRequestDto, IPagedResultRequest
    {
        [System.ComponentModel.DataAnnotations.Range(0, int.MaxValue)]
        public virtual int SkipCount { get; set; }
    }

    [Serializable]
    public class PagedAndSortedResultRequestDto : PagedResultRequestDto, ISortedResultRequest
    {
        public virtual string Sorting { get; set; }
    }
}
