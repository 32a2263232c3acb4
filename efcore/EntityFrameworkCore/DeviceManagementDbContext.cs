/*
 * Builds the EF Core model for the module by discovering entity classes through reflection instead
 * of declaring one DbSet per entity. After discovery, explicit IEntityTypeConfiguration classes
 * refine the model, and the ABP base conventions are applied last.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.DeviceManagement.EntityFrameworkCore
{
    public class DeviceManagementDbContext : AbpDbContext<DeviceManagementDbContext>
    {
        /// <summary>The assemblies whose entities this context maps: the domain's, the vendor stand-ins' and the framework stand-in's.</summary>
        private static readonly System.Reflection.Assembly[] EntityAssemblies =
        {
            typeof(DeviceManagementDomainModule).Assembly,
            typeof(Jalrinix.AbpExtensions.HdAbpExtensionModule).Assembly,
            typeof(Volo.Abp.SettingManagement.Setting).Assembly
        };

        public DeviceManagementDbContext(DbContextOptions<DeviceManagementDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Registers every concrete, non-generic class that implements IEntity. An abstract
            // base or an open generic type would not form a mappable entity.
            foreach (var type in EntityAssemblies.SelectMany(a => a.GetTypes())
                         .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && typeof(IEntity).IsAssignableFrom(t)))
            {
                builder.Entity(type);
            }
            // Runs after discovery so configurations can rename tables, set keys and add
            // auto-includes on types already in the model.
            builder.ApplyConfigurationsFromAssembly(typeof(DeviceManagementDbContext).Assembly);
            base.OnModelCreating(builder);
        }
    }
}
