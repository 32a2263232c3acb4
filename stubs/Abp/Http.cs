// Stand-in for Volo.Abp.Http(.Client): the remote-call error types and a factory of the HTTP client that calls remote servers.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Http;

namespace Volo.Abp.Http
{
    public static class AbpHttpConsts
    {
        public const string AbpErrorFormat = "_AbpErrorFormat";
    }

    public class RemoteServiceErrorResponse
    {
        public RemoteServiceErrorInfo Error { get; set; }
    }

    public class RemoteServiceErrorInfo
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}

namespace Volo.Abp.Http.Client
{
    public class AbpRemoteCallException : AbpException
    {
        public RemoteServiceErrorInfo Error { get; }

        public AbpRemoteCallException(RemoteServiceErrorInfo error) : base(error?.Message)
        {
            Error = error;
        }
    }
}

namespace Volo.Abp.Http.Client.Proxying
{
    public interface IProxyHttpClientFactory
    {
        HttpClient Create();
    }

    /// <summary>Hands out one shared client (callers don't dispose it).</summary>
    public class ProxyHttpClientFactory : IProxyHttpClientFactory, ISingletonDependency
    {
        private readonly HttpClient _client = new HttpClient();

        public HttpClient Create() => _client;
    }
}
