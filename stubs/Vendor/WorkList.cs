// Stand-in for the vendor's WorkList module (placeholder: the type the device-review DTOs name).
using Volo.Abp.Application.Dtos;

namespace Jalrinix.WorkList.ListDefine
{
    public class ListDataItemDto : EntityDto<Guid>
    {
    }
}
