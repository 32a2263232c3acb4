// Stand-ins for the vendor's modules that the application module depends on; each registers its own assembly's services.
using AutoMapper.Configuration.Annotations;
using AutoMapper.Internal;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;

namespace Jalrinix.AbpExtensions
{
    public class HdAbpExtensionModule : AbpModule
    {
    }
}

namespace Jalrinix.AbpExtensions.Users.Application
{
    public class HdAbpExtensionsUsersApplicationModule : AbpModule
    {
    }
}

namespace Jalrinix.AbpExtensions.Permissions
{
    public class HdAbpExtensionsPermissionsApplicationModule : AbpModule
    {
    }
}

namespace Jalrinix.AbpExtensions.BackgroundWorker
{
    public class HdAbpExtensionsBackgroundWorkerModule : AbpModule
    {
    }
}

namespace Jalrinix.ExtendPropertyManagement
{
    public class ExtendPropertyManagementApplicationModule : AbpModule
    {
    }
}

namespace Jalrinix.AttachmentManagement
{
    public class AttachmentManagementApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // The stand-in modules' own maps (Attachment → AttachmentDto); DTO members marked [Ignore]
            // (list items' attachments, filled by the callers) are left out of every map.
            Configure<AbpAutoMapperOptions>(o =>
            {
                o.AddMaps<AttachmentManagementApplicationModule>(validate: true);
                o.Configurators.Add(c => c.Internal().ForAllMaps((map, e) =>
                {
                    foreach (var property in map.DestinationType.GetProperties().Where(p => p.IsDefined(typeof(IgnoreAttribute), true)))
                    {
                        e.ForMember(property.Name, m => m.Ignore());
                    }
                }));
            });
        }
    }
}
