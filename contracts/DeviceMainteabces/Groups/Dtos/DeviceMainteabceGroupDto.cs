using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.Groups.Dtos
{
    public class DeviceMainteabceGroupDto : EntityDto<Guid>
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DeviceMainteabceGroupState State { get; set; }
        public DateTime CreationTime { get; set; }
        public List<DeviceMainteabceDto> DeviceMainteabces { get; set; }
    }
}
