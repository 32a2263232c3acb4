// Stand-in for Volo.Abp.Authorization: [Authorize] of an app service's class and method, checked by permission name.
using System.Reflection;
using System.Security.Claims;
using Castle.DynamicProxy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Users;

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : AbpException
    {
        public bool IsSignedIn { get; }

        public AbpAuthorizationException(string message, bool isSignedIn) : base(message)
        {
            IsSignedIn = isSignedIn;
        }
    }

    public static class MethodAuthorization
    {
        /// <summary>Throws unless the caller meets every [Authorize] of the class and the method (a policy name is a permission name).</summary>
        public static async Task CheckAsync(IServiceProvider serviceProvider, ClaimsPrincipal user, Type type, MethodInfo method)
        {
            // [AllowAnonymous] is never consulted in this stub, unlike ABP, which skips the check
            // for a class or method that carries it.
            var attributes = type.GetCustomAttributes<AuthorizeAttribute>(true).Concat(method.GetCustomAttributes<AuthorizeAttribute>(true)).ToList();
            if (attributes.Count == 0)
            {
                return;
            }
            if (user?.Identity?.IsAuthenticated != true)
            {
                throw new AbpAuthorizationException("Not signed in.", false);
            }
            var authorization = serviceProvider.GetRequiredService<IAuthorizationService>();
            foreach (var attribute in attributes)
            {
                var result = attribute.Policy == null
                    ? await authorization.AuthorizeAsync(user, null, new DenyAnonymousAuthorizationRequirement())
                    : await authorization.AuthorizeAsync(user, attribute.Policy);
                if (!result.Succeeded)
                {
                    throw new AbpAuthorizationException($"Permission required: {attribute.Policy}.", true);
                }
            }
        }
    }

    /// <summary>Checks [Authorize] when an app service is called through its interface in-process, as ABP's interceptor does.</summary>
    public class AuthorizationInterceptor : IInterceptor
    {
        public static readonly ProxyGenerator ProxyGenerator = new ProxyGenerator();
        private readonly IServiceProvider _serviceProvider;

        public AuthorizationInterceptor(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public void Intercept(IInvocation invocation)
        {
            var check = MethodAuthorization.CheckAsync(_serviceProvider, CurrentUser.Principal, invocation.TargetType, invocation.MethodInvocationTarget ?? invocation.Method);
            // The check blocks the calling thread until it completes, unlike ABP's interceptor,
            // which awaits it asynchronously.
            check.GetAwaiter().GetResult();
            invocation.Proceed();
        }
    }
}
