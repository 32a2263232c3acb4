/*
 * Starts the host. ABP builds the Autofac container and registers its modules, then initializes
 * them once the app is built. The header sign-in middleware is added ahead of the remote service
 * endpoints, which are mapped from each module assembly.
 */
using Jalrinix.DeviceManagement;
using Volo.Abp;
using Volo.Abp.Autofac;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(AbpAutofacServiceProviderFactory.Create());
await builder.Services.AddApplicationAsync<DeviceManagementHttpApiHostModule>();

var app = builder.Build();
var application = app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>();
await application.InitializeAsync(app.Services);
app.UseMiddleware<HeaderSignInMiddleware>();
app.MapRemoteServices(application.Modules.Select(m => m.Assembly).Distinct());
await app.RunAsync();

public partial class Program
{
}
