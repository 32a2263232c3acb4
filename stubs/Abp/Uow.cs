// Stand-in for Volo.Abp.Uow: an ambient unit of work with one DbContext, saved and committed at completion.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;

namespace Volo.Abp.Uow
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
        public bool? IsTransactional { get; set; }
        public bool IsDisabled { get; set; }

        public UnitOfWorkAttribute()
        {
        }

        public UnitOfWorkAttribute(bool isTransactional)
        {
            IsTransactional = isTransactional;
        }
    }

    public interface IUnitOfWorkEnabled
    {
    }

    public interface IUnitOfWork : IDisposable
    {
        Guid Id { get; }
        DbContext GetDbContext();
        Task SaveChangesAsync(CancellationToken cancellationToken = default);
        Task CompleteAsync(CancellationToken cancellationToken = default);
        void AddLocalEvent(object eventData);
        void AddDistributedEvent(object eventData);
        void OnCompleted(Func<Task> handler);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Current { get; }
        IUnitOfWork Begin(bool requiresNew = false);
    }

    public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
    {
        private static readonly AsyncLocal<UnitOfWork> Ambient = new AsyncLocal<UnitOfWork>();
        private readonly IServiceProvider _serviceProvider;

        public UnitOfWorkManager(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IUnitOfWork Current => Ambient.Value;

        /// <summary>
        /// Only requiresNew is taken here, with no unit-of-work options such as isTransactional,
        /// unlike ABP's Begin.
        /// </summary>
        public IUnitOfWork Begin(bool requiresNew = false)
        {
            var outer = Ambient.Value;
            if (outer != null && !requiresNew)
            {
                return new ChildUnitOfWork(outer);
            }
            var uow = new UnitOfWork(_serviceProvider, outer, () => Ambient.Value = outer);
            Ambient.Value = uow;
            return uow;
        }
    }

    public class UnitOfWork : IUnitOfWork
    {
        private const int MaxEventRounds = 64;
        private readonly IServiceProvider _serviceProvider;
        private readonly Action _restore;
        private readonly List<object> _localEvents = new List<object>();
        private readonly List<object> _distributedEvents = new List<object>();
        private readonly List<Func<Task>> _completedHandlers = new List<Func<Task>>();
        private AbpDbContextBase _dbContext;
        private IDbContextTransaction _transaction;
        private bool _disposed;

        public Guid Id { get; } = Guid.NewGuid();
        public UnitOfWork Outer { get; }

        public UnitOfWork(IServiceProvider serviceProvider, UnitOfWork outer, Action restore)
        {
            _serviceProvider = serviceProvider;
            Outer = outer;
            _restore = restore;
        }

        /// <summary>
        /// Each unit of work gets one DbContext from AbpDbContextOptions.Factory, and a transaction
        /// always begins with it, unlike ABP, which keeps one context per type and connection
        /// string and begins a transaction only when the unit of work is transactional.
        /// </summary>
        public DbContext GetDbContext()
        {
            if (_dbContext == null)
            {
                var options = _serviceProvider.GetRequiredService<IOptions<AbpDbContextOptions>>().Value;
                _dbContext = (AbpDbContextBase)options.Factory(_serviceProvider);
                _transaction = _dbContext.Database.BeginTransaction();
            }
            return _dbContext;
        }

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            if (_dbContext != null)
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        public void AddLocalEvent(object eventData) => _localEvents.Add(eventData);
        public void AddDistributedEvent(object eventData) => _distributedEvents.Add(eventData);
        public void OnCompleted(Func<Task> handler) => _completedHandlers.Add(handler);

        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            for (var round = 0; ; round++)
            {
                await SaveChangesAsync(cancellationToken);
                if (_dbContext != null)
                {
                    _localEvents.AddRange(_dbContext.TakeLocalEvents());
                    _distributedEvents.AddRange(_dbContext.TakeDistributedEvents());
                }
                if (_localEvents.Count == 0 && _distributedEvents.Count == 0)
                {
                    break;
                }
                if (round >= MaxEventRounds)
                {
                    throw new AbpException("Events kept raising events when the unit of work completed.");
                }
                var local = _localEvents.ToList();
                var distributed = _distributedEvents.ToList();
                _localEvents.Clear();
                _distributedEvents.Clear();
                var localBus = (LocalEventBus)_serviceProvider.GetRequiredService<ILocalEventBus>();
                foreach (var eventData in local)
                {
                    await localBus.TriggerHandlersAsync(eventData.GetType(), eventData);
                }
                var distributedBus = (LoopbackDistributedEventBus)_serviceProvider.GetRequiredService<IDistributedEventBus>();
                foreach (var eventData in distributed)
                {
                    await distributedBus.TriggerHandlersAsync(eventData.GetType(), eventData);
                }
            }
            if (_transaction != null)
            {
                await _transaction.CommitAsync(cancellationToken);
                await _transaction.DisposeAsync();
                _transaction = null;
            }
            foreach (var handler in _completedHandlers)
            {
                await handler();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _transaction?.Dispose();
            _dbContext?.Dispose();
            _restore();
        }
    }

    internal class ChildUnitOfWork : IUnitOfWork
    {
        private readonly IUnitOfWork _parent;

        public ChildUnitOfWork(IUnitOfWork parent)
        {
            _parent = parent;
        }

        public Guid Id => _parent.Id;
        public DbContext GetDbContext() => _parent.GetDbContext();
        public Task SaveChangesAsync(CancellationToken cancellationToken = default) => _parent.SaveChangesAsync(cancellationToken);
        public Task CompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void AddLocalEvent(object eventData) => _parent.AddLocalEvent(eventData);
        public void AddDistributedEvent(object eventData) => _parent.AddDistributedEvent(eventData);
        public void OnCompleted(Func<Task> handler) => _parent.OnCompleted(handler);

        public void Dispose()
        {
        }
    }
}
