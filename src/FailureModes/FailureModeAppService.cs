/*
 * Creates, reads, updates, deletes and lists failure modes, each attached to an owner. The helper
 * resolves that owner from a failure object kind and id into an entity type name and entity id.
 * Writes go through the failure mode manager's CheckAsync with the code and owner pair before
 * inserting or updating. Listing is paged and filtered per owner. A device lookup returns the
 * failure modes of the device's product tree node together with their reasons from the reason
 * manager. The class-level policy applies to every method, and create, delete and edit each add a
 * policy of their own.
 */
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.DeviceManagement.FailureModes.Dtos;
using Jalrinix.DeviceManagement.Products;
using Jalrinix.DeviceManagement.ProductTemplates;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Uow;
using System;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;

namespace Jalrinix.DeviceManagement.FailureModes
{
    [Authorize("RiskManagement.FailureModes")]
    public class FailureModeAppService : DeviceManagementAppService, IFailureModeAppService
    {
        private readonly IFailureModeRepository _failureModeRepository;
        private readonly IProductTreeTemplateRepository _productTreeTemplateRepository;
        private readonly IProductTreeRepository _productTreeRepository;
        private readonly IFailureModeManager _failureModeManager;
        private readonly IFailureReasonManager _failureReasonManager;
        private readonly FailureModeEntityTypeHelper _failureModeEntityTypeHelper;
        public FailureModeAppService(
            IFailureModeManager failureModeManager,
            IProductTreeTemplateRepository productTreeTemplates,
            IProductTreeRepository productTrees,
            IFailureModeRepository failureModeRepository,
            FailureModeEntityTypeHelper failureModeEntityTypeHelper,
            IFailureReasonManager failureReasonManager)
        {
            _failureModeManager = failureModeManager;
            _failureModeRepository = failureModeRepository;
            _productTreeTemplateRepository = productTreeTemplates;
            _productTreeRepository = productTrees;
            _failureModeEntityTypeHelper = failureModeEntityTypeHelper;
            _failureReasonManager = failureReasonManager;
        }

        /// <summary>
        /// Shared by create, get and update, so all three return the same DTO shape.
        /// </summary>
        private FailureModeDto MapDto(FailureMode failureMode)
        {
            return ObjectMapper.Map<FailureMode, FailureModeDto>(failureMode);
        }
        
        [Authorize("RiskManagement.FailureModes.Create")]
        [UnitOfWork]
        public async Task<FailureModeDto> CreateAsync(CreateFailureModeDto input)
        { 
            // The owner pair computed here is both stored on the new record and passed to the code
            // check, so the two always refer to the same owner.
            var entityType=await _failureModeEntityTypeHelper.SetEntityType(input.FailureObject,input.FailureObjectId);
            
            var model = new FailureMode(
                GuidGenerator.Create(),
                input.Name,
                input.Result,
                input.Code,
                entityType.EntityTypeName,
                entityType.EntityId,
                CurrentTenant.Id
            );
            
            //查找code是否存在
          
            await _failureModeManager.CheckAsync(input.Code,entityType.EntityTypeName,entityType.EntityId);
            
            // Insert runs only after CheckAsync has returned. If that check throws, nothing is
            // inserted.
            model= await _failureModeRepository.InsertAsync(model);
            
            return MapDto(model);
        }

        [Authorize("RiskManagement.FailureModes.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            // Needs the delete policy on top of the class policy. The record is addressed by id
            // alone, with no owner pair involved.
            await _failureModeRepository.DeleteAsync(id);
        }

        /// <summary>
        /// Read methods carry only the class-level policy, with no extra permission of their own.
        /// </summary>
        public async Task<FailureModeDto> GetAsync(Guid id)
        {
            var model = await _failureModeRepository.GetAsync(id);

            return MapDto(model);
        }

        public async Task<PagedResultDto<FailureModeDto>> GetListAsync(GetFailureModeInput input)
        {
            // The owner pair scopes both queries below. Count and page use the same owner and
            // filter, so the total reflects every match. For example, with 23 matches, SkipCount
            // 20 and MaxResultCount 10, the page holds 3 items and the total is 23.
            var entityType=await _failureModeEntityTypeHelper.SetEntityType(input.FailureObject,input.FailureObjectId);
            
            var resultCount = await _failureModeRepository
                .GetCountAsync(entityType.EntityTypeName,entityType.EntityId,input.Filter);

            var result = await _failureModeRepository
                .GetListAsync(entityType.EntityTypeName,entityType.EntityId,input.Filter, input.Sorting, input.MaxResultCount, input.SkipCount);

            // Maps the whole page in one call rather than through MapDto item by item.
            var returnList = ObjectMapper.Map<System.Collections.Generic.List<FailureMode>,System.Collections.Generic.List<FailureModeDto>>(result);
            return new PagedResultDto<FailureModeDto>(
                resultCount,
                returnList);
        }
        
        [Authorize("RiskManagement.FailureModes.Edit")]
        public async Task<FailureModeDto> UpdateAsync(Guid id, UpdateFailureModeDto input)
        {
            // Here the owner pair comes from the input and is used only for the code check below.
            // Update changes name, code and result, but leaves the stored owner as it is.
            var entityType=await _failureModeEntityTypeHelper.SetEntityType(input.FailureObject,input.FailureObjectId);
            var failureMode = await _failureModeRepository.GetAsync(id);

            //检查code
            if (failureMode.Code != input.Code)
            {
                // The check runs only when the code changes, so saving a record with its unchanged
                // code never conflicts with itself. The record's own id is passed along with the
                // owner pair.
                await _failureModeManager.CheckAsync(input.Code,entityType.EntityTypeName, entityType.EntityId, id);
            }
            
            
            failureMode.Update(
                input.Name,
                input.Code,
                input.Result
            );
                
            // The entity fetched above is changed in place by Update and then saved. The returned
            // DTO reflects those in-memory values.
            await _failureModeRepository.UpdateAsync(failureMode);

            return MapDto(failureMode);
        }

        /// <summary>
        /// 根据设备编号查询产品树列表对应的失效模式及失效原因
        /// </summary>
        /// <param name="deviceCode"></param>
        /// <returns></returns>
        public async Task<ListResultDto<FailureModeWithDetailsDto>> GetListByDeviceAsync(string deviceCode)
        {
            // Finds the product tree node bound to the device code. An unknown code yields an
            // empty list rather than an error.
            var productTree = await _productTreeRepository.FindByDeviceAsync(deviceCode);
            if (productTree == null)
            {
                return new ListResultDto<FailureModeWithDetailsDto>();
            }
            var entityType=await _failureModeEntityTypeHelper.SetEntityType(FailureObject.ProductTree,productTree.Id);
            
            // All failure modes of that node, unpaged.
            var failureModes = await _failureModeRepository.GetListAllAsync(entityType.EntityTypeName,entityType.EntityId);
           
            
            var result = new System.Collections.Generic.List<FailureModeWithDetailsDto>();
            
            foreach (var failureMode in failureModes)
            {
                var failureModeDto = ObjectMapper.Map<FailureMode, FailureModeDto>(failureMode);
                
               
                // One reason lookup per failure mode, so the number of queries grows with the mode
                // count. Each result entry pairs one mode DTO with its own mapped reasons.
                var failureReasons = await _failureReasonManager.GetReasonsAsync(failureMode.Id);
                var failureReasonDtos = ObjectMapper.Map<System.Collections.Generic.List<FailureReason>,System.Collections.Generic.List<FailureReasonDto>>(failureReasons);
                
                result.Add(new FailureModeWithDetailsDto()
                {
                    Reasons = failureReasonDtos,
                    FailureMode = failureModeDto
                }); 
            }

            return new ListResultDto<FailureModeWithDetailsDto>(result);
        }
    }
}
