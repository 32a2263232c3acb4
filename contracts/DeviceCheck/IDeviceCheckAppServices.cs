/*
 * Three CRUD contracts for check plans, details and results, each built on ABP's ICrudAppService,
 * which supplies get, paged list, create, update and delete for a Guid key.
 */
using Jalrinix.DeviceManagement.DeviceCheck.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceCheck;

/// <summary>
/// Create and update share one input type, and lists page and sort through
/// PagedAndSortedResultRequestDto.
/// </summary>
public interface IDeviceCheckPlanAppService
    : ICrudAppService<DeviceCheckPlanDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateDeviceCheckPlanDto, CreateUpdateDeviceCheckPlanDto>
{
}

public interface IDeviceCheckDetailAppService
    : ICrudAppService<DeviceCheckDetailDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateDeviceCheckDetailDto, CreateUpdateDeviceCheckDetailDto>
{
}

public interface IDeviceCheckResultAppService
    : ICrudAppService<DeviceCheckResultDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateDeviceCheckResultDto, CreateUpdateDeviceCheckResultDto>
{
}
