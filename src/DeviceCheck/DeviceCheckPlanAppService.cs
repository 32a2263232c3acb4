/*
 * Provides create, read, update, delete and paged, sorted listing of device check plans through
 * ABP's CrudAppService. The same DTO type is used for both create and update.
 */
using System;
using System.Linq.Expressions;
using Jalrinix.DeviceManagement.DeviceCheck.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Services;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.DeviceCheck
{
    public class DeviceCheckPlanAppService:CrudAppService<DeviceCheckPlan, DeviceCheckPlanDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateDeviceCheckPlanDto,CreateUpdateDeviceCheckPlanDto>,IDeviceCheckPlanAppService
    {
        private readonly IDeviceCheckPlanRepository _repository;
        /// <summary>
        /// The repository goes to the base class, which does all the persistence; the stored field
        /// is not read in this class.
        /// </summary>
        public DeviceCheckPlanAppService(IDeviceCheckPlanRepository repository) : base(repository)
        {
            _repository = repository;
        }
    }
}
