/*
 * Lets remote-calling jobs use services resolved lazily from a property-injected ServiceProvider,
 * along with a logger and a helper that turns a failed HTTP response into an exception.
 * ServiceProvider must be set before any lazy property is read.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp;
using Volo.Abp.Http;
using Volo.Abp.Http.Client;
using Volo.Abp.Http.Client.Proxying;
using Volo.Abp.Json;

namespace Jalrinix.DeviceManagement.AuditProcessJobs
{
    public abstract class RemoteServiceBase
    {
        private IProxyHttpClientFactory _dynamicProxyHttpFactory;

        public IProxyHttpClientFactory DynamicProxyHttpFactory =>
            LazyGetRequiredService<IProxyHttpClientFactory>(ref _dynamicProxyHttpFactory);

        private IJsonSerializer _jsonSerializer;
        protected IJsonSerializer JsonSerializer => LazyGetRequiredService(ref _jsonSerializer);

        public IServiceProvider ServiceProvider { get; set; }
        protected readonly object ServiceProviderLock = new object();

        protected TService LazyGetRequiredService<TService>(ref TService reference)
        {
            return LazyGetRequiredService(typeof(TService), ref reference);
        }

        /// <summary>
        /// Double-checked locking: the field is read outside the lock for speed and again inside
        /// it, so concurrent first reads resolve the service only once. GetRequiredService throws
        /// if the type is not registered.
        /// </summary>
        protected TRef LazyGetRequiredService<TRef>(Type serviceType, ref TRef reference)
        {
            if (reference == null)
            {
                lock (ServiceProviderLock)
                {
                    if (reference == null)
                    {
                        reference = (TRef) ServiceProvider.GetRequiredService(serviceType);
                    }
                }
            }

            return reference;
        }

        /// <summary>
        /// As an expression-bodied property, this builds a new Lazy on each read, so Logger calls
        /// CreateLogger on every access. The category is the runtime type's full name, and
        /// NullLogger is used only if the factory gives null.
        /// </summary>
        private Lazy<ILogger> _lazyLogger => new(() => LoggerFactory?.CreateLogger(GetType().FullName) ?? NullLogger.Instance, true);

        private ILoggerFactory _loggerFactory;
        public ILoggerFactory LoggerFactory => LazyGetRequiredService(ref _loggerFactory);
        protected ILogger Logger => _lazyLogger.Value;
        /// <summary>
        /// Always throws: an AbpRemoteCallException with the deserialized error when the response
        /// has the ABP error-format header, otherwise an AbpException with the status code and
        /// reason phrase.
        /// </summary>
        protected async Task ThrowExceptionForResponseAsync(HttpResponseMessage response)
        {
            if (response.Headers.Contains(AbpHttpConsts.AbpErrorFormat))
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var remoteServiceErrorResponse = JsonSerializer.Deserialize<RemoteServiceErrorResponse>(content);
                throw new AbpRemoteCallException(remoteServiceErrorResponse.Error);
            }

            throw new AbpException($"Remote service returns error! HttpStatusCode: {response.StatusCode}, ReasonPhrase: {response.ReasonPhrase}");
        }
    }
}
