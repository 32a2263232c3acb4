// Stand-in for Volo.Abp.BackgroundJobs and .BackgroundWorkers: in-memory jobs with a runner, periodic workers on a timer.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.BackgroundJobs
{
    public enum BackgroundJobPriority
    {
        Low = 5,
        BelowNormal = 10,
        Normal = 15,
        AboveNormal = 20,
        High = 25
    }

    public interface IAsyncBackgroundJob<in TArgs>
    {
        Task ExecuteAsync(TArgs args);
    }

    public abstract class AsyncBackgroundJob<TArgs> : IAsyncBackgroundJob<TArgs>
    {
        public ILogger<AsyncBackgroundJob<TArgs>> Logger { get; set; } = NullLogger<AsyncBackgroundJob<TArgs>>.Instance;

        public abstract Task ExecuteAsync(TArgs args);
    }

    public interface IBackgroundJobManager
    {
        Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null);
    }

    public class AbpBackgroundJobOptions
    {
        public bool IsJobExecutionEnabled { get; set; } = true;
        public Dictionary<Type, Type> JobTypes { get; } = new Dictionary<Type, Type>();
    }

    public class BackgroundJobInfo
    {
        public Guid Id { get; set; }
        public Type ArgsType { get; set; }
        public object Args { get; set; }
        public BackgroundJobPriority Priority { get; set; }
        public DateTime NextTryTime { get; set; }
    }

    public class InMemoryBackgroundJobStore : ISingletonDependency
    {
        public ConcurrentDictionary<Guid, BackgroundJobInfo> Jobs { get; } = new ConcurrentDictionary<Guid, BackgroundJobInfo>();
    }

    public class InMemoryBackgroundJobManager : IBackgroundJobManager, ITransientDependency
    {
        private readonly InMemoryBackgroundJobStore _store;
        private readonly IClock _clock;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public InMemoryBackgroundJobManager(InMemoryBackgroundJobStore store, IClock clock, IUnitOfWorkManager unitOfWorkManager)
        {
            _store = store;
            _clock = clock;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
        {
            var job = new BackgroundJobInfo
            {
                Id = Guid.NewGuid(),
                ArgsType = typeof(TArgs),
                Args = args,
                Priority = priority,
                NextTryTime = _clock.Now.Add(delay ?? TimeSpan.Zero)
            };
            var uow = _unitOfWorkManager.Current;
            if (uow == null)
            {
                _store.Jobs[job.Id] = job;
            }
            else
            {
                uow.OnCompleted(() =>
                {
                    _store.Jobs[job.Id] = job;
                    return Task.CompletedTask;
                });
            }
            return Task.FromResult(job.Id.ToString());
        }
    }

    /// <summary>Executes the due jobs, each in a new scope and unit of work, with no ambient tenant or user.</summary>
    public class BackgroundJobRunner : ISingletonDependency
    {
        private readonly InMemoryBackgroundJobStore _store;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IClock _clock;
        private readonly AbpBackgroundJobOptions _options;
        private readonly ILogger<BackgroundJobRunner> _logger;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public BackgroundJobRunner(InMemoryBackgroundJobStore store, IServiceScopeFactory scopeFactory, IClock clock,
            IOptions<AbpBackgroundJobOptions> options, ILogger<BackgroundJobRunner> logger)
        {
            _store = store;
            _scopeFactory = scopeFactory;
            _clock = clock;
            _options = options.Value;
            _logger = logger;
        }

        /// <summary>Runs the jobs due now (or due within <paramref name="ahead"/>); returns how many ran.</summary>
        public async Task<int> RunDueJobsAsync(TimeSpan? ahead = null)
        {
            await _lock.WaitAsync();
            try
            {
                var count = 0;
                var due = _clock.Now.Add(ahead ?? TimeSpan.Zero);
                foreach (var job in _store.Jobs.Values.Where(j => j.NextTryTime <= due)
                             .OrderByDescending(j => j.Priority).ThenBy(j => j.NextTryTime).ToList())
                {
                    // The job leaves the store before it runs, and a failure is only logged, so it
                    // is never tried again; ABP instead keeps a failed job and retries it after a
                    // growing wait until it is abandoned.
                    _store.Jobs.TryRemove(job.Id, out _);
                    await ExecuteAsync(job);
                    count++;
                }
                return count;
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task ExecuteAsync(BackgroundJobInfo job)
        {
            using var tenant = new CurrentTenant().Change(null);
            using var user = CurrentUser.Change(null);
            try
            {
                if (!_options.JobTypes.TryGetValue(job.ArgsType, out var jobType))
                {
                    throw new AbpException("No background job is registered for the args " + job.ArgsType.FullName);
                }
                using var scope = _scopeFactory.CreateScope();
                using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
                var instance = scope.ServiceProvider.GetRequiredService(jobType);
                var method = typeof(IAsyncBackgroundJob<>).MakeGenericType(job.ArgsType).GetMethod(nameof(IAsyncBackgroundJob<object>.ExecuteAsync))!;
                try
                {
                    await (Task)method.Invoke(instance, new[] { job.Args })!;
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                await uow.CompleteAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Background job of {ArgsType} failed.", job.ArgsType.Name);
            }
        }
    }

    public class BackgroundJobPollingService : BackgroundService
    {
        private readonly BackgroundJobRunner _runner;
        private readonly AbpBackgroundJobOptions _options;

        public BackgroundJobPollingService(BackgroundJobRunner runner, IOptions<AbpBackgroundJobOptions> options)
        {
            _runner = runner;
            _options = options.Value;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (_options.IsJobExecutionEnabled && !stoppingToken.IsCancellationRequested)
            {
                await _runner.RunDueJobsAsync();
                // This stub polls every second; ABP's job worker waits a configurable poll period
                // between runs.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
        }
    }

    public class AbpBackgroundJobsAbstractionsModule : AbpModule
    {
        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            // Jobs and event handlers are found among the registered types, once every module has registered its own.
            var types = context.Services.Select(d => d.ImplementationType).Where(t => t != null && t.IsClass && !t.IsAbstract).Distinct().ToList();
            var jobTypes = new List<(Type Args, Type Job)>();
            var handlers = new List<Type>();
            foreach (var type in types)
            {
                foreach (var i in type.GetInterfaces().Where(i => i.IsGenericType))
                {
                    var definition = i.GetGenericTypeDefinition();
                    if (definition == typeof(IAsyncBackgroundJob<>))
                    {
                        jobTypes.Add((i.GenericTypeArguments[0], type));
                    }
                    if (definition == typeof(ILocalEventHandler<>) || definition == typeof(Volo.Abp.EventBus.Distributed.IDistributedEventHandler<>))
                    {
                        handlers.Add(type);
                    }
                }
            }
            context.Services.Configure<AbpBackgroundJobOptions>(o =>
            {
                foreach (var (args, job) in jobTypes)
                {
                    o.JobTypes[args] = job;
                }
            });
            context.Services.Configure<Volo.Abp.EventBus.AbpEventBusOptions>(o => o.Handlers.AddRange(handlers.Distinct()));
        }

        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // Read when first used, so that a host's later configuration sources count.
            context.Services.AddOptions<AbpBackgroundJobOptions>()
                .Configure<IConfiguration>((o, c) => o.IsJobExecutionEnabled = c.GetValue("BackgroundJobs:IsJobExecutionEnabled", true));
            context.Services.AddOptions<AbpBackgroundWorkerOptions>()
                .Configure<IConfiguration>((o, c) => o.IsEnabled = c.GetValue("BackgroundWorkers:IsEnabled", true));
            context.Services.AddHostedService<BackgroundJobPollingService>();
        }

        public override async Task OnApplicationShutdownAsync(ApplicationShutdownContext context)
        {
            await context.ServiceProvider.GetRequiredService<IBackgroundWorkerManager>().StopAsync();
        }
    }
}

namespace Volo.Abp.Threading
{
    public class AbpAsyncTimer : ITransientDependency
    {
        private readonly Timer _timer;
        private volatile bool _running;

        public Func<AbpAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;
        public int Period { get; set; }
        public bool RunOnStart { get; set; }

        public AbpAsyncTimer()
        {
            _timer = new Timer(_ => _ = TickAsync(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start(CancellationToken cancellationToken = default)
        {
            // Unlike ABP, which throws when Period is not above zero, a zero Period here fires at
            // once and then again right after every tick.
            _running = true;
            _timer.Change(RunOnStart ? 0 : Period, Timeout.Infinite);
        }

        public void Stop(CancellationToken cancellationToken = default)
        {
            // Stop returns without waiting for a tick that is already running, so that tick may
            // still finish afterwards; ABP's timer blocks until the running tick ends.
            _running = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private async Task TickAsync()
        {
            // Failures of any Elapsed handler other than a worker's vanish here, whereas ABP's
            // timer logs them.
            try
            {
                await Elapsed(this);
            }
            catch
            {
                // The worker logs its own failures; the timer keeps going.
            }
            if (_running)
            {
                _timer.Change(Period, Timeout.Infinite);
            }
        }
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    public class AbpBackgroundWorkerOptions
    {
        public bool IsEnabled { get; set; } = true;
    }

    public interface IBackgroundWorker : ISingletonDependency
    {
        Task StartAsync(CancellationToken cancellationToken = default);
        Task StopAsync(CancellationToken cancellationToken = default);
    }

    public abstract class BackgroundWorkerBase : IBackgroundWorker
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        protected ILoggerFactory LoggerFactory => LazyServiceProvider?.LazyGetService<ILoggerFactory>();
        protected ILogger Logger => LoggerFactory?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance;

        public virtual Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public virtual Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    public class PeriodicBackgroundWorkerContext
    {
        public IServiceProvider ServiceProvider { get; }
        public CancellationToken CancellationToken { get; }

        public PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
        {
            ServiceProvider = serviceProvider;
            CancellationToken = cancellationToken;
        }
    }

    public abstract class AsyncPeriodicBackgroundWorkerBase : BackgroundWorkerBase
    {
        protected IServiceScopeFactory ServiceScopeFactory { get; }
        protected AbpAsyncTimer Timer { get; }

        protected AsyncPeriodicBackgroundWorkerBase(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        {
            ServiceScopeFactory = serviceScopeFactory;
            Timer = timer;
            Timer.Elapsed = _ => TriggerAsync();
        }

        public override Task StartAsync(CancellationToken cancellationToken = default)
        {
            Timer.Start(cancellationToken);
            return Task.CompletedTask;
        }

        public override Task StopAsync(CancellationToken cancellationToken = default)
        {
            Timer.Stop(cancellationToken);
            return Task.CompletedTask;
        }

        /// <summary>One tick: a new scope and unit of work around DoWorkAsync.</summary>
        public virtual async Task TriggerAsync()
        {
            using var scope = ServiceScopeFactory.CreateScope();
            try
            {
                using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
                await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider));
                await uow.CompleteAsync();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Background worker {Worker} failed.", GetType().Name);
            }
        }

        protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);
    }

    public interface IBackgroundWorkerManager
    {
        Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default);
        Task StopAsync(CancellationToken cancellationToken = default);
    }

    public class BackgroundWorkerManager : IBackgroundWorkerManager, ISingletonDependency
    {
        private readonly List<IBackgroundWorker> _workers = new List<IBackgroundWorker>();
        private readonly AbpBackgroundWorkerOptions _options;

        public BackgroundWorkerManager(IOptions<AbpBackgroundWorkerOptions> options)
        {
            _options = options.Value;
        }

        public async Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default)
        {
            _workers.Add(worker);
            if (_options.IsEnabled)
            {
                await worker.StartAsync(cancellationToken);
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            foreach (var worker in _workers)
            {
                await worker.StopAsync(cancellationToken);
            }
        }
    }

    public static class BackgroundWorkersApplicationInitializationContextExtensions
    {
        public static async Task<ApplicationInitializationContext> AddBackgroundWorkerAsync<TWorker>(this ApplicationInitializationContext context)
            where TWorker : IBackgroundWorker
        {
            await context.ServiceProvider.GetRequiredService<IBackgroundWorkerManager>()
                .AddAsync(context.ServiceProvider.GetRequiredService<TWorker>());
            return context;
        }
    }
}
