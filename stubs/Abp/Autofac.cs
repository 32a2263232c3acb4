// Stand-in for Volo.Abp.Autofac: Autofac as the container, with property injection for the application's own types and [Authorize] on app services resolved by interface.
using Autofac;
using Autofac.Core.Resolving.Pipeline;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Volo.Abp.Autofac
{
    public static class AbpAutofacServiceProviderFactory
    {
        private static readonly string[] InjectedAssemblyPrefixes = { "Jalrinix", "DataPipeline", "Am.", "RootModel", "Abp.TagManagement", "Volo.Abp.Stubs" };

        public static AutofacServiceProviderFactory Create()
            => new AutofacServiceProviderFactory(builder => builder.ComponentRegistryBuilder.Registered += (_, registered) =>
            {
                var type = registered.ComponentRegistration.Activator.LimitType;
                var assembly = type.Assembly.GetName().Name ?? string.Empty;
                if (!InjectedAssemblyPrefixes.Any(assembly.StartsWith) || typeof(Microsoft.EntityFrameworkCore.DbContext).IsAssignableFrom(type))
                {
                    return;
                }
                registered.ComponentRegistration.PipelineBuilding += (_, pipeline) =>
                    pipeline.Use(PipelinePhase.Activation, MiddlewareInsertionMode.EndOfPhase, (context, next) =>
                    {
                        next(context);
                        if (context.Instance != null)
                        {
                            context.InjectUnsetProperties(context.Instance);
                        }
                        // An app service resolved by its concrete class gets no proxy here, so its
                        // [Authorize] attributes are never checked; ABP also intercepts such
                        // services through their virtual methods.
                        if (context.Instance is ApplicationService && context.Service is IServiceWithType { ServiceType.IsInterface: true } typed)
                        {
                            context.Instance = AuthorizationInterceptor.ProxyGenerator.CreateInterfaceProxyWithTargetInterface(typed.ServiceType,
                                context.Instance, new AuthorizationInterceptor(context.Resolve<IServiceProvider>()));
                        }
                    });
            });
    }
}
