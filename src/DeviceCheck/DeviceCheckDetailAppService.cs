/*
 * Exposes ABP's generic create, read, update, delete and paged, sorted listing for
 * DeviceCheckDetail entities as DeviceCheckDetailDto, with one DTO type for both create and
 * update. The constructor hands the injected repository to the base class and also keeps its own
 * reference to it.
 */
using System;
using Jalrinix.DeviceManagement.DeviceCheck.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceCheck
{
    public class DeviceCheckDetailAppService : 
        CrudAppService<
        DeviceCheckDetail,
        DeviceCheckDetailDto,
        Guid,
        PagedAndSortedResultRequestDto,
        CreateUpdateDeviceCheckDetailDto,
        CreateUpdateDeviceCheckDetailDto>,
        IDeviceCheckDetailAppService
    {
        private readonly IDeviceCheckDetailRepository _repository;

        public DeviceCheckDetailAppService(
            IDeviceCheckDetailRepository repository
            
        ) : base(repository)
        {
            _repository = repository;
        }
    }
}
