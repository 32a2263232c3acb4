// Stand-in for the remote task calendar (Jalrinix.TaskSchedule): calendar entries are rows in the application's database, keyed by the source's id.
using System.ComponentModel;
using Jalrinix.TaskSchedule.TaskInstances.Dtos;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.TaskSchedule.TaskInstances
{
    public enum TaskInstanceType
    {
        DeviceMainteabce,
        WorkOrder
    }

    public enum TaskInstanceStatusEnum
    {
        [Description("待处理")] Pending,
        [Description("处理中")] Processing,
        [Description("已处理")] Processed
    }

    /// <summary>A calendar entry; its id is the source's SourceTaskInstanceId.</summary>
    public class TaskInstance : AggregateRoot<Guid>
    {
        public Guid SourceTaskId { get; set; }
        public Guid? SourceParentTaskInstanceId { get; set; }
        public TaskInstanceType SourceType { get; set; }
        public string Title { get; set; }
        public string Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Remarks { get; set; }
        public TaskInstanceStatusEnum Status { get; set; }

        protected TaskInstance()
        {
        }

        public TaskInstance(Guid id) : base(id)
        {
        }
    }

    public interface ITaskInstanceAppService
    {
        Task DeleteAsync(Guid sourceTaskInstanceId);
        Task CreateOrUpdateAsync(CreateTaskInstanceDto input);
    }

    public class TaskInstanceAppService : ITaskInstanceAppService, ITransientDependency
    {
        private readonly IRepository<TaskInstance, Guid> _repository;

        public TaskInstanceAppService(IRepository<TaskInstance, Guid> repository)
        {
            _repository = repository;
        }

        public Task DeleteAsync(Guid sourceTaskInstanceId) => _repository.DeleteAsync(sourceTaskInstanceId, autoSave: true);

        public async Task CreateOrUpdateAsync(CreateTaskInstanceDto input)
        {
            var entry = await _repository.FindAsync(input.SourceTaskInstanceId);
            var isNew = entry == null;
            entry ??= new TaskInstance(input.SourceTaskInstanceId);
            entry.SourceTaskId = input.SourceTaskId;
            entry.SourceParentTaskInstanceId = input.SourceParentTaskInstanceId;
            entry.SourceType = input.SourceType;
            entry.Title = input.Title;
            entry.Group = input.Group;
            entry.StartTime = input.StartTime;
            entry.EndTime = input.EndTime;
            entry.Remarks = input.Remarks;
            entry.Status = input.Status;
            foreach (var property in input.ExtraProperties ?? new Dictionary<string, string>())
            {
                entry.SetProperty(property.Key, property.Value);
            }
            await (isNew ? _repository.InsertAsync(entry, autoSave: true) : _repository.UpdateAsync(entry, autoSave: true));
        }
    }
}

namespace Jalrinix.TaskSchedule.TaskInstances.Dtos
{
    public class CreateTaskInstanceDto
    {
        public Guid SourceTaskId { get; set; }
        public Guid? SourceParentTaskInstanceId { get; set; }
        public Guid SourceTaskInstanceId { get; set; }
        public TaskInstanceType SourceType { get; set; }
        public string Title { get; set; }
        public string Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Remarks { get; set; }
        public TaskInstanceStatusEnum Status { get; set; }
        public Dictionary<string, string> ExtraProperties { get; set; }
        public List<Guid> OrganizationUnitIds { get; set; }
        public List<Guid> UserIds { get; set; }
    }
}

// Namespaces that src imports without using a type of them.
namespace Jalrinix.TaskSchedule.TaskInstances.Extras.TaskPackage
{
    public static class TaskPackageNamespace
    {
    }
}

namespace Jalrinix.TaskSchedule.TaskInstances.Extras.WorkOrder
{
    public static class WorkOrderNamespace
    {
    }
}
