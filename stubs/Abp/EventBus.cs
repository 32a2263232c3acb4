// Stand-in for Volo.Abp.EventBus: a local bus and an in-process loop-back distributed bus (no broker here).
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface IEventHandler
    {
    }

    public interface ILocalEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EventNameAttribute : Attribute
    {
        public string Name { get; }

        public EventNameAttribute(string name)
        {
            Name = name;
        }
    }

    public class AbpEventBusOptions
    {
        public List<Type> Handlers { get; } = new List<Type>();
    }

    public abstract class InProcessEventBus
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly List<Type> _handlerTypes;
        private readonly Type _handlerInterface;

        protected InProcessEventBus(IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager, IOptions<AbpEventBusOptions> options, Type handlerInterface)
        {
            _scopeFactory = scopeFactory;
            _unitOfWorkManager = unitOfWorkManager;
            _handlerTypes = options.Value.Handlers;
            _handlerInterface = handlerInterface;
        }

        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class
            => PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete);

        public async Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true)
        {
            var uow = _unitOfWorkManager.Current;
            if (onUnitOfWorkComplete && uow != null)
            {
                Defer(uow, eventData);
                return;
            }
            await TriggerHandlersAsync(eventData.GetType(), eventData);
        }

        protected abstract void Defer(IUnitOfWork unitOfWork, object eventData);

        /// <summary>
        /// Runs every registered handler whose event type the event is assignable to, each in a new scope inside the ambient unit of work;
        /// as ABP does, event data that is IMultiTenant is handled in its tenant.
        /// </summary>
        public async Task TriggerHandlersAsync(Type eventType, object eventData)
        {
            foreach (var handlerType in _handlerTypes.Distinct())
            {
                foreach (var handlerInterface in handlerType.GetInterfaces()
                             .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == _handlerInterface
                                         && i.GenericTypeArguments[0].IsAssignableFrom(eventType)))
                {
                    using var scope = _scopeFactory.CreateScope();
                    using var tenant = eventData is IMultiTenant multiTenant ? scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(multiTenant.TenantId) : null;
                    var handler = scope.ServiceProvider.GetRequiredService(handlerType);
                    using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin();
                    try
                    {
                        await (Task)handlerInterface.GetMethod("HandleEventAsync")!.Invoke(handler, new[] { eventData })!;
                    }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        // The first handler that throws ends the loop, so later handlers never run
                        // for this event. ABP's bus runs every handler and then rethrows the
                        // exceptions it collected.
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    await uow.CompleteAsync();
                }
            }
        }
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true);
    }

    public class LocalEventBus : InProcessEventBus, ILocalEventBus, ISingletonDependency
    {
        public LocalEventBus(IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager, IOptions<AbpEventBusOptions> options)
            : base(scopeFactory, unitOfWorkManager, options, typeof(ILocalEventHandler<>))
        {
        }

        protected override void Defer(IUnitOfWork unitOfWork, object eventData) => unitOfWork.AddLocalEvent(eventData);
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true);
    }

    /// <summary>The distributed bus loops back to this process's IDistributedEventHandler&lt;T&gt;s.</summary>
    public class LoopbackDistributedEventBus : InProcessEventBus, IDistributedEventBus, ISingletonDependency
    {
        public LoopbackDistributedEventBus(IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager, IOptions<AbpEventBusOptions> options)
            : base(scopeFactory, unitOfWorkManager, options, typeof(IDistributedEventHandler<>))
        {
        }

        protected override void Defer(IUnitOfWork unitOfWork, object eventData) => unitOfWork.AddDistributedEvent(eventData);
    }
}
