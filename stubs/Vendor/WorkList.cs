// Stand-in for the vendor WorkList module (list definitions): placeholder of the DTOs the maintenance DTOs name.
using Volo.Abp.Application.Dtos;

namespace Jalrinix.WorkList.ListDefine
{
    public class ListDataItemDto : ExtensibleEntityDto<Guid>
    {
    }

    public class ListDataWithDetailsDto
    {
    }
}
