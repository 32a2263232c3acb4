// Stand-in for ABP's small service packages: Users, Guids, Timing, Json, ObjectMapping/AutoMapper, Localization, Caching.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using AutoMapper;
using AutoMapper.Internal;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.AutoMapper;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string UserName { get; }
        string Name { get; }
        string SurName { get; }
        Guid? TenantId { get; }
        string[] Roles { get; }
        Claim FindClaim(string claimType);
    }

    /// <summary>The caller of the current async flow; the host's sign-in stand-in sets it.</summary>
    public class CurrentUser : ICurrentUser, ISingletonDependency
    {
        /// <summary>
        /// The principal is kept in a static async-local value set through Change, so every
        /// instance reads the same caller, unlike ABP's CurrentUser, which reads it from
        /// ICurrentPrincipalAccessor.
        /// </summary>
        private static readonly AsyncLocal<ClaimsPrincipal> PrincipalValue = new AsyncLocal<ClaimsPrincipal>();

        public static ClaimsPrincipal Principal => PrincipalValue.Value;

        public static IDisposable Change(ClaimsPrincipal principal)
        {
            var previous = PrincipalValue.Value;
            PrincipalValue.Value = principal;
            return new DisposeAction(() => PrincipalValue.Value = previous);
        }

        public bool IsAuthenticated => Id.HasValue;
        public Guid? Id => PrincipalValue.Value?.FindUserId();
        public string UserName => FindClaim(ClaimTypes.Name)?.Value;
        public string Name => FindClaim(ClaimTypes.GivenName)?.Value;
        public string SurName => FindClaim(ClaimTypes.Surname)?.Value;
        public Guid? TenantId => Guid.TryParse(FindClaim("tenantid")?.Value, out var id) ? id : null;
        public string[] Roles => PrincipalValue.Value?.FindAll(ClaimTypes.Role).Select(c => c.Value).ToArray() ?? Array.Empty<string>();
        public Claim FindClaim(string claimType) => PrincipalValue.Value?.FindFirst(claimType);
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser)
            => currentUser.Id ?? throw new AbpException("The current user is not signed in.");
    }
}

namespace System.Security.Principal
{
    public static class AbpClaimsIdentityExtensions
    {
        public static Guid? FindUserId(this ClaimsPrincipal principal)
        {
            var value = principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            return Guid.TryParse(value, out var id) ? id : null;
        }
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class SimpleGuidGenerator : IGuidGenerator, ITransientDependency
    {
        public static SimpleGuidGenerator Instance { get; } = new SimpleGuidGenerator();
        public virtual Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    /// <summary>
    /// Now is always the local DateTime.Now, and there is no Kind option or Normalize method,
    /// unlike ABP's Clock, whose AbpClockOptions can switch it to UTC.
    /// </summary>
    public class Clock : IClock, ISingletonDependency
    {
        public virtual DateTime Now => DateTime.Now;
    }
}

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
        string Serialize(object obj, bool camelCase = true, bool indented = false);
        T Deserialize<T>(string jsonString, bool camelCase = true);
        object Deserialize(Type type, string jsonString, bool camelCase = true);
    }

    public class SystemTextJsonSerializer : IJsonSerializer, ITransientDependency
    {
        private static JsonSerializerOptions Options(bool camelCase, bool indented) => new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = camelCase ? JsonNamingPolicy.CamelCase : null,
            WriteIndented = indented,
            ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles
        };

        public string Serialize(object obj, bool camelCase = true, bool indented = false)
            => JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), Options(camelCase, indented));

        public T Deserialize<T>(string jsonString, bool camelCase = true) => JsonSerializer.Deserialize<T>(jsonString, Options(camelCase, false));

        public object Deserialize(Type type, string jsonString, bool camelCase = true) => JsonSerializer.Deserialize(jsonString, type, Options(camelCase, false));
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }

    public interface IObjectMapper<TContext> : IObjectMapper
    {
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<Action<IMapperConfigurationExpression>> Configurators { get; } = new List<Action<IMapperConfigurationExpression>>();
        public List<Type> ValidatingProfiles { get; } = new List<Type>();

        public void AddMaps<TModule>(bool validate = false)
        {
            // Only concrete Profile subclasses with a parameterless constructor are picked up,
            // unlike AutoMapper's own AddMaps assembly scan, which ABP calls and which also reads
            // [AutoMap] attributes.
            var profiles = typeof(TModule).Assembly.GetTypes()
                .Where(t => typeof(Profile).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .ToList();
            Configurators.Add(c =>
            {
                foreach (var profile in profiles)
                {
                    c.AddProfile(profile);
                }
            });
            if (validate)
            {
                ValidatingProfiles.AddRange(profiles);
            }
        }
    }

    public class AbpAutoMapperModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.TryAddSingleton(sp =>
            {
                var options = sp.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value;
                var configuration = new MapperConfiguration(c =>
                {
                    c.ConstructServicesUsing(sp.GetService);
                    foreach (var configurator in options.Configurators)
                    {
                        configurator(c);
                    }
                });
                foreach (var profile in options.ValidatingProfiles.Distinct())
                {
                    ((IGlobalConfiguration)configuration).AssertConfigurationIsValid(profile.FullName);
                }
                return configuration;
            });
            context.Services.TryAddSingleton<IMapper>(sp => sp.GetRequiredService<MapperConfiguration>().CreateMapper(sp.GetService));
            context.Services.TryAddTransient<IObjectMapper, AutoMapperObjectMapper>();
        }

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            // Builds and asserts the mapping configuration at start.
            context.ServiceProvider.GetRequiredService<MapperConfiguration>();
        }
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IMapper mapper)
        {
            _mapper = mapper;
        }

        public TDestination Map<TSource, TDestination>(TSource source)
            => source == null ? default : _mapper.Map<TSource, TDestination>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
            => source == null ? default : _mapper.Map(source, destination);
    }

    public class AutoMapperObjectMapper<TContext> : AutoMapperObjectMapper, IObjectMapper<TContext>
    {
        public AutoMapperObjectMapper(IMapper mapper) : base(mapper)
        {
        }
    }

    public static class AutoMapperExpressionExtensions
    {
        public static IMappingExpression<TSource, TDestination> Ignore<TSource, TDestination, TMember>(
            this IMappingExpression<TSource, TDestination> mappingExpression, Expression<Func<TDestination, TMember>> destinationMember)
            => mappingExpression.ForMember(destinationMember, opts => opts.Ignore());

        public static IMappingExpression<TSource, TDestination> IgnoreFullAuditedObjectProperties<TSource, TDestination>(
            this IMappingExpression<TSource, TDestination> mappingExpression)
            where TDestination : IFullAuditedObject
        {
            foreach (var name in new[] { "CreationTime", "CreatorId", "LastModificationTime", "LastModifierId", "IsDeleted", "DeleterId", "DeletionTime" })
            {
                mappingExpression.ForMember(name, opts => opts.Ignore());
            }
            return mappingExpression;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
            => services.AddTransient<IObjectMapper<TContext>, AutoMapperObjectMapper<TContext>>();
    }
}

namespace Volo.Abp.Localization
{
    /// <summary>Localizer over a resource type's texts: the embedded "{Name}.json" and "{Name}.{Part}.json" objects of key/text pairs beside the type.</summary>
    public class JsonStringLocalizerFactory : IStringLocalizerFactory
    {
        private readonly ConcurrentDictionary<Type, IStringLocalizer> _localizers = new ConcurrentDictionary<Type, IStringLocalizer>();

        /// <summary>
        /// Texts are loaded once per type and cached, whatever the current culture, and every
        /// matching resource is merged, so a key in a later resource overwrites an earlier one;
        /// ABP's localization picks texts by culture instead.
        /// </summary>
        public IStringLocalizer Create(Type resourceSource) => _localizers.GetOrAdd(resourceSource, t => new JsonStringLocalizer(Load(t)));

        /// <summary>
        /// Any base name and location give an empty localizer, so every key comes back as its own
        /// name, marked as not found.
        /// </summary>
        public IStringLocalizer Create(string baseName, string location) => new JsonStringLocalizer(new Dictionary<string, string>());

        private static Dictionary<string, string> Load(Type resourceType)
        {
            var assembly = resourceType.Assembly;
            var texts = new Dictionary<string, string>();
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.Contains("." + resourceType.Name + ".") && n.EndsWith(".json")))
            {
                using var stream = assembly.GetManifestResourceStream(name)!;
                foreach (var text in JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>())
                {
                    texts[text.Key] = text.Value;
                }
            }
            return texts;
        }
    }

    public class JsonStringLocalizer : IStringLocalizer
    {
        private readonly Dictionary<string, string> _texts;

        public JsonStringLocalizer(Dictionary<string, string> texts)
        {
            _texts = texts;
        }

        public LocalizedString this[string name]
            => _texts.TryGetValue(name, out var text) ? new LocalizedString(name, text) : new LocalizedString(name, name, true);

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var text = this[name];
                return new LocalizedString(name, string.Format(text.Value, arguments), text.ResourceNotFound);
            }
        }

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
            => _texts.Select(t => new LocalizedString(t.Key, t.Value));
    }
}

namespace Volo.Abp.Caching
{
    public class AbpCachingModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddMemoryCache();
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(MemoryDistributedCache<>));
        }
    }

    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem> GetAsync(string key);
        Task SetAsync(string key, TCacheItem value);
        Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory);
        Task RemoveAsync(string key);
    }

    /// <summary>
    /// Items are held as object references in IMemoryCache with no expiration, so a caller gets the
    /// stored instance back and sees its later changes, unlike ABP's distributed cache, which
    /// serializes items and applies a sliding expiry by default.
    /// </summary>
    public class MemoryDistributedCache<TCacheItem> : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        private readonly IMemoryCache _cache;

        public MemoryDistributedCache(IMemoryCache cache)
        {
            _cache = cache;
        }

        private static string Key(string key) => typeof(TCacheItem).FullName + ":" + key;

        public Task<TCacheItem> GetAsync(string key) => Task.FromResult(_cache.Get<TCacheItem>(Key(key)));

        public Task SetAsync(string key, TCacheItem value)
        {
            _cache.Set(Key(key), value);
            return Task.CompletedTask;
        }

        /// <summary>
        /// No lock guards the factory, so two concurrent misses on one key can both run it and the
        /// later store wins, unlike ABP's GetOrAddAsync, which takes a lock around it.
        /// </summary>
        public async Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory)
        {
            var value = await GetAsync(key);
            if (value != null)
            {
                return value;
            }
            value = await factory();
            if (value != null)
            {
                await SetAsync(key, value);
            }
            return value;
        }

        public Task RemoveAsync(string key)
        {
            _cache.Remove(Key(key));
            return Task.CompletedTask;
        }
    }
}
