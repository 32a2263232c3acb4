/*
 * Wires the context to SQLite using the "Default" connection string. At startup it creates the
 * schema from the current model if the database does not yet exist.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Jalrinix.DeviceManagement.EntityFrameworkCore
{
    [DependsOn(typeof(DeviceManagementDomainModule))]
    public class DeviceManagementEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // Each call builds a new context with fresh options, so the factory can be used for
            // every unit of work and for startup.
            Configure<AbpDbContextOptions>(options => options.Factory = serviceProvider => new DeviceManagementDbContext(
                new DbContextOptionsBuilder<DeviceManagementDbContext>()
                    .UseSqlite(serviceProvider.GetRequiredService<IConfiguration>().GetConnectionString("Default"))
                    .Options)
            {
                ServiceProvider = serviceProvider
            });
        }

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            var options = context.ServiceProvider.GetRequiredService<IOptions<AbpDbContextOptions>>().Value;
            using var dbContext = options.Factory(context.ServiceProvider);
            // EnsureCreated creates the tables from the model only when the database is absent. It
            // does not apply later model changes to an existing database.
            dbContext.Database.EnsureCreated();
        }
    }
}
