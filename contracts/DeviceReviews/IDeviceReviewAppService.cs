using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.DeviceReviews
{
    public interface IDeviceReviewAppService : IApplicationService
    {
    }

    /// <summary>Lets the plans' service (which injects the interface without calling it) resolve while src/DeviceReviews/DeviceReviewAppService.cs is outside the build; drop it when that joins.</summary>
    public class PlaceholderDeviceReviewAppService : IDeviceReviewAppService, ITransientDependency
    {
    }
}
