// Stand-in for the workflow and Flowable approval engines: process and workflow instances are rows in the application's database; nothing is executed.
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.Workflow.WorkflowInstances;
using Jalrinix.Workflow.Workflows;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.AbpFlowable.ProcessInstances
{
    /// <summary>A process of the approval engine: a business item of a type, waiting on a user until it ends.</summary>
    public class FlowableProcessInstance : Entity<Guid>
    {
        public string BusinessType { get; set; }
        public Guid BusinessId { get; set; }
        public string ProcessDefinitionId { get; set; }
        public Guid? AssigneeId { get; set; }
        public bool IsEnded { get; set; }

        protected FlowableProcessInstance()
        {
        }

        public FlowableProcessInstance(Guid id, string businessType, Guid businessId, string processDefinitionId, Guid? assigneeId) : base(id)
        {
            BusinessType = businessType;
            BusinessId = businessId;
            ProcessDefinitionId = processDefinitionId;
            AssigneeId = assigneeId;
        }
    }

    public interface IProcessInstanceAppService
    {
        /// <summary>The business ids of the open processes of a type that wait on the user (or on nobody in particular).</summary>
        Task<List<Guid>> GetAuditingBusinessIdListAsync(GetAuditingProcessInstanceListDto input);

        Task<ProcessInstanceDto> StartAsync(StartProcessInstanceDto input);
    }

    public class ProcessInstanceAppService : IProcessInstanceAppService, ITransientDependency
    {
        private readonly IRepository<FlowableProcessInstance, Guid> _repository;

        public ProcessInstanceAppService(IRepository<FlowableProcessInstance, Guid> repository)
        {
            _repository = repository;
        }

        public async Task<List<Guid>> GetAuditingBusinessIdListAsync(GetAuditingProcessInstanceListDto input)
            => (await _repository.GetListAsync(p => p.BusinessType == input.BusinessType && !p.IsEnded
                                                    && (p.AssigneeId == null || p.AssigneeId == input.UserId)))
                .Select(p => p.BusinessId).Distinct().ToList();

        public async Task<ProcessInstanceDto> StartAsync(StartProcessInstanceDto input)
        {
            var process = await _repository.InsertAsync(new FlowableProcessInstance(Guid.NewGuid(), input.BusinessType, input.BusinessId,
                input.BusinessType + ":1", input.AssigneeId), autoSave: true);
            return new ProcessInstanceDto { Id = process.Id, ProcessDefinitionId = process.ProcessDefinitionId };
        }
    }

    /// <summary>Injected by the services, not called.</summary>
    public interface IWorkflowDefinitionManager
    {
    }

    public class WorkflowDefinitionManager : IWorkflowDefinitionManager, ITransientDependency
    {
    }
}

namespace Jalrinix.AbpFlowable.ProcessInstances.Dtos
{
    public class GetAuditingProcessInstanceListDto
    {
        public string BusinessType { get; set; }
        public Guid UserId { get; set; }
    }

    public class StartProcessInstanceDto
    {
        public string BusinessType { get; set; }
        public Guid BusinessId { get; set; }
        public Guid? AssigneeId { get; set; }
    }

    public class ProcessInstanceDto
    {
        public Guid Id { get; set; }
        public string ProcessDefinitionId { get; set; }
    }
}

namespace Jalrinix.AbpFlowable.Dtos
{
    /// <summary>What the engine posts back when a process ends.</summary>
    public class ProcessCallbackRequestDto
    {
        public string BusinessId { get; set; }
        public string BusinessType { get; set; }
        public string ProcessInstanceCode { get; set; }
        public string EndEventName { get; set; }
    }
}

namespace Jalrinix.Workflow.Workflows
{
    /// <summary>Whether a business code goes through a workflow, and with which definition.</summary>
    public class WorkflowSetting : Entity<Guid>
    {
        public string BusinessCode { get; set; }
        public bool IsEnabled { get; set; }
        public Guid? DefaultDefinitionId { get; set; }

        protected WorkflowSetting()
        {
        }

        public WorkflowSetting(Guid id, string businessCode, bool isEnabled, Guid? defaultDefinitionId) : base(id)
        {
            BusinessCode = businessCode;
            IsEnabled = isEnabled;
            DefaultDefinitionId = defaultDefinitionId;
        }
    }

    public class WorkflowSettingDto
    {
        public string BusinessCode { get; set; }
        public bool IsEnabled { get; set; }
        public Guid? DefaultDefinitionId { get; set; }
    }

    public interface IWorkflowSettingAppService
    {
        Task<WorkflowSettingDto> GetSettingByBusinessCodeAsync(string businessCode);
    }

    public class WorkflowSettingAppService : IWorkflowSettingAppService, ITransientDependency
    {
        private readonly IRepository<WorkflowSetting, Guid> _repository;

        public WorkflowSettingAppService(IRepository<WorkflowSetting, Guid> repository)
        {
            _repository = repository;
        }

        public async Task<WorkflowSettingDto> GetSettingByBusinessCodeAsync(string businessCode)
        {
            var setting = await _repository.FindAsync(s => s.BusinessCode == businessCode);
            return setting == null
                ? null
                : new WorkflowSettingDto { BusinessCode = setting.BusinessCode, IsEnabled = setting.IsEnabled, DefaultDefinitionId = setting.DefaultDefinitionId };
        }
    }
}

namespace Jalrinix.Workflow.WorkflowInstances
{
    public class WorkflowInstance : Entity<Guid>, IHasExtraProperties
    {
        public string BusinessCode { get; set; }
        public Guid BusinessDataId { get; set; }
        public string Title { get; set; }
        public Guid WorkflowDefinitionId { get; set; }
        public Guid? SponsorId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public int StartCount { get; set; }
        public ExtraPropertyDictionary ExtraProperties { get; protected set; } = new ExtraPropertyDictionary();

        protected WorkflowInstance()
        {
        }

        public WorkflowInstance(Guid id) : base(id)
        {
        }
    }

    public class CreateWorkflowInstanceDto
    {
        public string BusinessCode { get; set; }
        public Guid BusinessDataId { get; set; }
        public string Title { get; set; }
        public Guid WorkflowDefinitionId { get; set; }
        public Guid? SponsorId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public ExtraPropertyDictionary ExtraProperties { get; set; }
    }

    public class RestartWorkflowInstanceDto
    {
        public Guid WorkflowInstanceId { get; set; }
        public string BusinessCode { get; set; }
        public Guid BusinessDataId { get; set; }
        public string Title { get; set; }
        public Guid? SponsorId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
    }

    public class WorkflowInstanceDto
    {
        public Guid Id { get; set; }
        public int StartCount { get; set; }
    }

    public interface IWorkflowInstanceAppService
    {
        Task<WorkflowInstanceDto> CreateAsync(CreateWorkflowInstanceDto input);
        Task<WorkflowInstanceDto> RestartAsync(RestartWorkflowInstanceDto input);
    }

    public class WorkflowInstanceAppService : IWorkflowInstanceAppService, ITransientDependency
    {
        private readonly IRepository<WorkflowInstance, Guid> _repository;

        public WorkflowInstanceAppService(IRepository<WorkflowInstance, Guid> repository)
        {
            _repository = repository;
        }

        public async Task<WorkflowInstanceDto> CreateAsync(CreateWorkflowInstanceDto input)
        {
            var instance = new WorkflowInstance(Guid.NewGuid())
            {
                BusinessCode = input.BusinessCode,
                BusinessDataId = input.BusinessDataId,
                Title = input.Title,
                WorkflowDefinitionId = input.WorkflowDefinitionId,
                SponsorId = input.SponsorId,
                OrganizationUnitId = input.OrganizationUnitId,
                StartCount = 1
            };
            foreach (var property in input.ExtraProperties ?? new ExtraPropertyDictionary())
            {
                instance.ExtraProperties[property.Key] = property.Value;
            }
            await _repository.InsertAsync(instance, autoSave: true);
            return new WorkflowInstanceDto { Id = instance.Id, StartCount = instance.StartCount };
        }

        public async Task<WorkflowInstanceDto> RestartAsync(RestartWorkflowInstanceDto input)
        {
            var instance = await _repository.GetAsync(input.WorkflowInstanceId);
            instance.Title = input.Title;
            instance.StartCount++;
            await _repository.UpdateAsync(instance, autoSave: true);
            return new WorkflowInstanceDto { Id = instance.Id, StartCount = instance.StartCount };
        }
    }
}

namespace Jalrinix.Basals.Workflows
{
    // Only imported by src.
    internal static class WorkflowsNamespace
    {
    }
}
