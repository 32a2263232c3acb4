// Stand-in for Volo.Abp.EntityFrameworkCore: the DbContext base (filters, audit, soft delete, extra properties, events).
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore
{
    public class AbpDbContextOptions
    {
        public Func<IServiceProvider, DbContext> Factory { get; set; }
    }

    public abstract class AbpDbContextBase : DbContext
    {
        private readonly List<object> _localEvents = new List<object>();
        private readonly List<object> _distributedEvents = new List<object>();

        public IServiceProvider ServiceProvider { get; set; }

        protected AbpDbContextBase(DbContextOptions options) : base(options)
        {
            // As ABP does, an entity gets its tenant and creation audit properties as soon as it is added, not only on save.
            ChangeTracker.Tracked += (_, e) =>
            {
                if (e.Entry.State == EntityState.Added)
                {
                    SetCreationProperties(e.Entry, ServiceProvider?.GetService<IClock>()?.Now ?? DateTime.Now, ServiceProvider?.GetService<ICurrentUser>()?.Id);
                }
            };
        }

        protected bool IsSoftDeleteFilterEnabled => ServiceProvider?.GetService<IDataFilter<ISoftDelete>>()?.IsEnabled ?? true;
        protected bool IsMultiTenantFilterEnabled => ServiceProvider?.GetService<IDataFilter<IMultiTenant>>()?.IsEnabled ?? true;
        protected Guid? CurrentTenantId => ServiceProvider?.GetService<ICurrentTenant>()?.Id;

        /// <summary>
        /// Events gathered on save wait in these lists until a caller takes them, and each take
        /// empties the list. ABP's own context instead adds entity and domain events to the current
        /// unit of work during save.
        /// </summary>
        public IEnumerable<object> TakeLocalEvents()
        {
            var events = _localEvents.ToList();
            _localEvents.Clear();
            return events;
        }

        public IEnumerable<object> TakeDistributedEvents()
        {
            var events = _distributedEvents.ToList();
            _distributedEvents.Clear();
            return events;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Ignore<ExtraPropertyDictionary>();
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                ConfigureAbpConcepts(modelBuilder, entityType);
            }
        }

        protected virtual void ConfigureAbpConcepts(ModelBuilder modelBuilder, IMutableEntityType entityType)
        {
            var clrType = entityType.ClrType;
            var builder = modelBuilder.Entity(clrType);
            if (entityType.BaseType != null)
            {
                return;
            }
            var idProperty = clrType.GetProperty("Id");
            if (idProperty != null && entityType.FindPrimaryKey()?.Properties.Count == 1 && idProperty.PropertyType == typeof(Guid))
            {
                builder.Property("Id").ValueGeneratedNever();
            }
            if (typeof(IHasExtraProperties).IsAssignableFrom(clrType))
            {
                builder.Property(nameof(IHasExtraProperties.ExtraProperties))
                    .HasConversion(new ValueConverter<ExtraPropertyDictionary, string>(
                        d => ExtraPropertiesJson.Serialize(d), s => ExtraPropertiesJson.Deserialize(s)))
                    .Metadata.SetValueComparer(new ValueComparer<ExtraPropertyDictionary>(
                        (a, b) => ExtraPropertiesJson.Serialize(a) == ExtraPropertiesJson.Serialize(b),
                        d => ExtraPropertiesJson.Serialize(d).GetHashCode(),
                        d => ExtraPropertiesJson.Deserialize(ExtraPropertiesJson.Serialize(d))));
            }
            typeof(AbpDbContextBase).GetMethod(nameof(ConfigureGlobalFilters), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .MakeGenericMethod(clrType).Invoke(this, new object[] { modelBuilder });
        }

        protected void ConfigureGlobalFilters<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            var softDelete = typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity));
            var multiTenant = typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity));
            Expression<Func<TEntity, bool>> filter = null;
            if (softDelete && multiTenant)
            {
                filter = e => (!IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, "IsDeleted"))
                              && (!IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, "TenantId") == CurrentTenantId);
            }
            else if (softDelete)
            {
                filter = e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, "IsDeleted");
            }
            else if (multiTenant)
            {
                filter = e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, "TenantId") == CurrentTenantId;
            }
            if (filter != null)
            {
                modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
            }
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ApplyAbpConcepts();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ApplyAbpConcepts();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        protected virtual void ApplyAbpConcepts()
        {
            ChangeTracker.DetectChanges();
            var now = ServiceProvider?.GetService<IClock>()?.Now ?? DateTime.Now;
            var userId = ServiceProvider?.GetService<ICurrentUser>()?.Id;
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                var entity = entry.Entity;
                switch (entry.State)
                {
                    case EntityState.Added:
                        SetCreationProperties(entry, now, userId);
                        AddEntityEvent(typeof(EntityCreatedEventData<>), entity);
                        break;
                    case EntityState.Modified:
                        SetModificationAuditProperties(entry, now, userId);
                        if (entity is ISoftDelete softDeleted && softDeleted.IsDeleted && entry.Property("IsDeleted").IsModified)
                        {
                            AddEntityEvent(typeof(EntityDeletedEventData<>), entity);
                        }
                        else
                        {
                            AddEntityEvent(typeof(EntityUpdatedEventData<>), entity);
                        }
                        break;
                    case EntityState.Deleted:
                        // Every ISoftDelete entity that is removed becomes an update with
                        // IsDeleted set. This stub has no hard-delete path, whereas ABP lets
                        // entities marked by its HardDeleteAsync really be deleted.
                        if (entity is ISoftDelete)
                        {
                            entry.State = EntityState.Modified;
                            entry.Property("IsDeleted").CurrentValue = true;
                            if (entity is IHasDeletionTime)
                            {
                                entry.Property("DeletionTime").CurrentValue = now;
                            }
                            if (entity is IDeletionAuditedObject)
                            {
                                entry.Property("DeleterId").CurrentValue = userId;
                            }
                        }
                        AddEntityEvent(typeof(EntityDeletedEventData<>), entity);
                        break;
                }
                if (entity is IGeneratesDomainEvents generator)
                {
                    _localEvents.AddRange(generator.GetLocalEvents());
                    _distributedEvents.AddRange(generator.GetDistributedEvents());
                    generator.ClearLocalEvents();
                    generator.ClearDistributedEvents();
                }
            }
        }

        private void SetCreationProperties(EntityEntry entry, DateTime now, Guid? userId)
        {
            var entity = entry.Entity;
            if (entity is IMultiTenant && entry.Metadata.FindProperty("TenantId") != null
                && entry.Property("TenantId").CurrentValue == null && CurrentTenantId.HasValue)
            {
                entry.Property("TenantId").CurrentValue = CurrentTenantId;
            }
            if (entity is IHasCreationTime && entry.Property("CreationTime").CurrentValue is DateTime time && time == default)
            {
                entry.Property("CreationTime").CurrentValue = now;
            }
            if (entity is IMayHaveCreator && entry.Property("CreatorId").CurrentValue == null && userId.HasValue)
            {
                entry.Property("CreatorId").CurrentValue = userId;
            }
        }

        private static void SetModificationAuditProperties(EntityEntry entry, DateTime now, Guid? userId)
        {
            if (entry.Entity is IHasModificationTime)
            {
                entry.Property("LastModificationTime").CurrentValue = now;
            }
            if (entry.Entity is IModificationAuditedObject)
            {
                entry.Property("LastModifierId").CurrentValue = userId;
            }
            if (entry.Entity is IHasConcurrencyStamp stamped)
            {
                // The stamp is renewed, but nothing in this stub configures ConcurrencyStamp as a
                // concurrency token, so a stale stamp raises no conflict on save. ABP marks it as
                // a token and puts the old stamp in its original value, so a stale stamp does
                // raise a conflict there.
                stamped.ConcurrencyStamp = Guid.NewGuid().ToString("N");
            }
        }

        private void AddEntityEvent(Type eventType, object entity)
        {
            _localEvents.Add(Activator.CreateInstance(eventType.MakeGenericType(entity.GetType()), entity));
        }
    }

    public abstract class AbpDbContext<TDbContext> : AbpDbContextBase where TDbContext : DbContext
    {
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
        }
    }

    public static class ExtraPropertiesJson
    {
        public static string Serialize(ExtraPropertyDictionary dictionary)
            => JsonConvert.SerializeObject(dictionary ?? new ExtraPropertyDictionary());

        public static ExtraPropertyDictionary Deserialize(string json)
        {
            var result = new ExtraPropertyDictionary();
            if (string.IsNullOrEmpty(json))
            {
                return result;
            }
            foreach (var property in JObject.Parse(json).Properties())
            {
                result[property.Name] = property.Value is JValue value ? value.Value : property.Value.ToString(Formatting.None);
            }
            return result;
        }
    }
}
