/*
 * Looks up the relation record for one process instance through the injected repository and
 * returns it as a DTO using the inherited ObjectMapper, keeping no state beyond that repository
 * reference.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.DeviceManagement;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.ProcessInstances
{
    public class ProcessInstanceRelationAppService : DeviceManagementAppService, IProcessInstanceRelationAppService
    {
        private readonly IProcessInstanceRelationRepository processInstanceRelations;

        public ProcessInstanceRelationAppService(IProcessInstanceRelationRepository processInstanceRelations)
        {
            this.processInstanceRelations = processInstanceRelations;
        }
        public async Task<ProcessInstanceRelationDto> GetByInstanceIdAsync(Guid instanceId)
        {
            // Filters on the entity's InstaceId against the caller's instanceId and takes a single
            // matching relation.
            var relation = await processInstanceRelations.FindAsync(t => t.InstaceId == instanceId);
            return ObjectMapper.Map<ProcessInstanceRelation, ProcessInstanceRelationDto>(relation);
        }
    }
}
