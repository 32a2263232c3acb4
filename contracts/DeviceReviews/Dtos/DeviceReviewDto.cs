using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceReviews.Dtos
{
    public class DeviceReviewDto : EntityDto<Guid>
    {
    }
}
