// Stand-ins for the vendor's modules that the application module depends on; each registers its own assembly's services.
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
    }
}
