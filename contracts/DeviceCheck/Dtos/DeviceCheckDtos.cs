using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceCheck.Dtos;

// The create/update inputs carry every member of their entity (Id included): the profile maps them with MemberList.Destination.
public class DeviceCheckPlanDto : EntityDto<Guid>
{
}

public class CreateUpdateDeviceCheckPlanDto : EntityDto<Guid>
{
}

public class DeviceCheckDetailDto : EntityDto<Guid>
{
}

public class CreateUpdateDeviceCheckDetailDto : EntityDto<Guid>
{
}

public class DeviceCheckResultDto : EntityDto<Guid>
{
}

public class CreateUpdateDeviceCheckResultDto : EntityDto<Guid>
{
}
