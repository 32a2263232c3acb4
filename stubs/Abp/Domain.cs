// Stand-in for Volo.Abp.Ddd.Domain and Volo.Abp.Data/MultiTenancy abstractions (entities, audit, events, filters).
using System.Collections.ObjectModel;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity
    {
        object[] GetKeys();
    }

    public interface IEntity<TKey> : IEntity
    {
        TKey Id { get; }
    }

    [Serializable]
    public abstract class Entity : IEntity
    {
        public abstract object[] GetKeys();

        public override string ToString() => $"[ENTITY: {GetType().Name}] Keys = {string.Join(", ", GetKeys())}";
    }

    [Serializable]
    public abstract class Entity<TKey> : Entity, IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; }

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }

        public override object[] GetKeys() => new object[] { Id };
    }

    public interface IHasConcurrencyStamp
    {
        string ConcurrencyStamp { get; set; }
    }

    public interface IGeneratesDomainEvents
    {
        IEnumerable<object> GetLocalEvents();
        IEnumerable<object> GetDistributedEvents();
        void ClearLocalEvents();
        void ClearDistributedEvents();
    }

    [Serializable]
    public abstract class BasicAggregateRoot<TKey> : Entity<TKey>, IGeneratesDomainEvents
    {
        private readonly ICollection<object> _localEvents = new Collection<object>();
        private readonly ICollection<object> _distributedEvents = new Collection<object>();

        protected BasicAggregateRoot()
        {
        }

        protected BasicAggregateRoot(TKey id) : base(id)
        {
        }

        public virtual IEnumerable<object> GetLocalEvents() => _localEvents;
        public virtual IEnumerable<object> GetDistributedEvents() => _distributedEvents;
        public virtual void ClearLocalEvents() => _localEvents.Clear();
        public virtual void ClearDistributedEvents() => _distributedEvents.Clear();
        /// <summary>
        /// Events are kept as bare objects in the order added; ABP wraps each in a record with a
        /// global order number, and its getters return those records.
        /// </summary>
        protected virtual void AddLocalEvent(object eventData) => _localEvents.Add(eventData);
        protected virtual void AddDistributedEvent(object eventData) => _distributedEvents.Add(eventData);
    }

    [Serializable]
    public abstract class AggregateRoot<TKey> : BasicAggregateRoot<TKey>, IHasExtraProperties, IHasConcurrencyStamp
    {
        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; }

        public virtual string ConcurrencyStamp { get; set; }

        protected AggregateRoot()
        {
            // Unlike ABP, the constructors leave ExtraProperties empty and apply no default values
            // from defined object extensions.
            ConcurrencyStamp = Guid.NewGuid().ToString("N");
            ExtraProperties = new ExtraPropertyDictionary();
        }

        protected AggregateRoot(TKey id) : base(id)
        {
            ConcurrencyStamp = Guid.NewGuid().ToString("N");
            ExtraProperties = new ExtraPropertyDictionary();
        }
    }

    public class EntityNotFoundException : AbpException
    {
        public Type EntityType { get; set; }
        public object Id { get; set; }

        public EntityNotFoundException()
        {
        }

        public EntityNotFoundException(Type entityType)
            : this(entityType, null)
        {
        }

        public EntityNotFoundException(Type entityType, object id)
            : base(id == null
                ? $"There is no such an entity given id. Entity type: {entityType?.FullName}"
                : $"There is no such an entity. Entity type: {entityType?.FullName}, id: {id}")
        {
            EntityType = entityType;
            Id = id;
        }

        public EntityNotFoundException(string message)
            : base(message)
        {
        }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    public interface IHasCreationTime { DateTime CreationTime { get; } }
    public interface IMayHaveCreator { Guid? CreatorId { get; } }
    public interface IHasModificationTime { DateTime? LastModificationTime { get; } }
    public interface IModificationAuditedObject : IHasModificationTime { Guid? LastModifierId { get; } }
    public interface ICreationAuditedObject : IHasCreationTime, IMayHaveCreator { }
    public interface IAuditedObject : ICreationAuditedObject, IModificationAuditedObject { }
    public interface IHasDeletionTime : ISoftDelete { DateTime? DeletionTime { get; } }
    public interface IDeletionAuditedObject : IHasDeletionTime { Guid? DeleterId { get; } }
    public interface IFullAuditedObject : IAuditedObject, IDeletionAuditedObject { }

    [Serializable]
    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>, ICreationAuditedObject
    {
        public virtual DateTime CreationTime { get; protected set; }
        public virtual Guid? CreatorId { get; protected set; }
        protected CreationAuditedEntity() { }
        protected CreationAuditedEntity(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class AuditedEntity<TKey> : CreationAuditedEntity<TKey>, IAuditedObject
    {
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        protected AuditedEntity() { }
        protected AuditedEntity(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class FullAuditedEntity<TKey> : AuditedEntity<TKey>, IFullAuditedObject
    {
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
        protected FullAuditedEntity() { }
        protected FullAuditedEntity(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class CreationAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, ICreationAuditedObject
    {
        public virtual DateTime CreationTime { get; protected set; }
        public virtual Guid? CreatorId { get; protected set; }
        protected CreationAuditedAggregateRoot() { }
        protected CreationAuditedAggregateRoot(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class AuditedAggregateRoot<TKey> : CreationAuditedAggregateRoot<TKey>, IAuditedObject
    {
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        protected AuditedAggregateRoot() { }
        protected AuditedAggregateRoot(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class FullAuditedAggregateRoot<TKey> : AuditedAggregateRoot<TKey>, IFullAuditedObject
    {
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
        protected FullAuditedAggregateRoot() { }
        protected FullAuditedAggregateRoot(TKey id) : base(id) { }
    }
}

namespace Volo.Abp.Domain.Entities.Events
{
    [Serializable]
    public class EntityEventData<TEntity>
    {
        public TEntity Entity { get; }
        public EntityEventData(TEntity entity) { Entity = entity; }
    }

    [Serializable]
    public class EntityChangedEventData<TEntity> : EntityEventData<TEntity>
    {
        public EntityChangedEventData(TEntity entity) : base(entity) { }
    }

    [Serializable]
    public class EntityCreatedEventData<TEntity> : EntityChangedEventData<TEntity>
    {
        public EntityCreatedEventData(TEntity entity) : base(entity) { }
    }

    [Serializable]
    public class EntityUpdatedEventData<TEntity> : EntityChangedEventData<TEntity>
    {
        public EntityUpdatedEventData(TEntity entity) : base(entity) { }
    }

    [Serializable]
    public class EntityDeletedEventData<TEntity> : EntityChangedEventData<TEntity>
    {
        public EntityDeletedEventData(TEntity entity) : base(entity) { }
    }
}

namespace Volo.Abp.Data
{
    [Serializable]
    public class ExtraPropertyDictionary : Dictionary<string, object>
    {
        public ExtraPropertyDictionary() { }
        public ExtraPropertyDictionary(IDictionary<string, object> dictionary) : base(dictionary) { }
    }

    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }

    public static class HasExtraPropertiesExtensions
    {
        public static bool HasProperty(this IHasExtraProperties source, string name) => source.ExtraProperties.ContainsKey(name);

        public static object GetProperty(this IHasExtraProperties source, string name, object defaultValue = null)
            => source.ExtraProperties.TryGetValue(name, out var value) ? value : defaultValue;

        public static TProperty GetProperty<TProperty>(this IHasExtraProperties source, string name, TProperty defaultValue = default)
        {
            var value = source.GetProperty(name);
            if (value == null)
            {
                return defaultValue;
            }
            if (value is TProperty typed)
            {
                return typed;
            }
            var type = Nullable.GetUnderlyingType(typeof(TProperty)) ?? typeof(TProperty);
            if (type == typeof(Guid))
            {
                return (TProperty)(object)Guid.Parse(value.ToString());
            }
            if (type.IsEnum)
            {
                return (TProperty)Enum.Parse(type, value.ToString());
            }
            return (TProperty)Convert.ChangeType(value, type);
        }

        public static TSource SetProperty<TSource>(this TSource source, string name, object value)
            where TSource : IHasExtraProperties
        {
            // Stores any value without the check against defined object extension properties that
            // ABP runs unless told not to.
            source.ExtraProperties[name] = value;
            return source;
        }

        public static TSource RemoveProperty<TSource>(this TSource source, string name)
            where TSource : IHasExtraProperties
        {
            source.ExtraProperties.Remove(name);
            return source;
        }
    }

    public interface IDataFilter<TFilter> where TFilter : class
    {
        IDisposable Enable();
        IDisposable Disable();
        bool IsEnabled { get; }
    }

    public class DataFilter<TFilter> : IDataFilter<TFilter> where TFilter : class
    {
        // One switch per filter type and async flow; enabled unless a scope disabled it.
        private static readonly AsyncLocal<bool?> State = new AsyncLocal<bool?>();

        /// <summary>
        /// With no scope set, every filter counts as enabled; ABP first looks at the default state
        /// configured for the filter type in AbpDataFilterOptions.
        /// </summary>
        public bool IsEnabled => State.Value ?? true;

        public IDisposable Enable() => Set(true);
        public IDisposable Disable() => Set(false);

        private static IDisposable Set(bool value)
        {
            var previous = State.Value;
            State.Value = value;
            return new DisposeAction(() => State.Value = previous);
        }
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        bool IsAvailable { get; }
        Guid? Id { get; }
        string Name { get; }
        IDisposable Change(Guid? id, string name = null);
    }

    public class CurrentTenant : ICurrentTenant, Volo.Abp.DependencyInjection.ISingletonDependency
    {
        private static readonly AsyncLocal<(Guid? Id, string Name)> Current = new AsyncLocal<(Guid? Id, string Name)>();

        public bool IsAvailable => Id.HasValue;
        public Guid? Id => Current.Value.Id;
        public string Name => Current.Value.Name;

        public IDisposable Change(Guid? id, string name = null)
        {
            var previous = Current.Value;
            Current.Value = (id, name);
            return new DisposeAction(() => Current.Value = previous);
        }
    }
}
