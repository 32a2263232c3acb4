// Stand-in for the vendor's to-do module: embedded, its items in the application's database.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.Todo.Items
{
    public enum TodoItemState
    {
        未完成 = 0,
        完成 = 1
    }

    public class TodoItem : AggregateRoot<Guid>, IMultiTenant
    {
        public virtual string Title { get; protected set; }
        public virtual string Description { get; protected set; }
        public virtual TodoItemState State { get; protected set; }
        public virtual Guid? TenantId { get; protected set; }

        protected TodoItem()
        {
        }

        public TodoItem(Guid id, string title, string description, Guid? tenantId) : base(id)
        {
            Title = title;
            Description = description;
            TenantId = tenantId;
        }

        public virtual void SetState(TodoItemState state)
        {
            State = state;
        }
    }

    public class TodoItemEto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public TodoItemState State { get; set; }
        public Guid? TenantId { get; set; }
    }

    public interface ITodoItemRepository : IRepository<TodoItem, Guid>
    {
    }

    public class EfCoreTodoItemRepository : EfCoreRepository<TodoItem, Guid>, ITodoItemRepository, ITransientDependency
    {
        public EfCoreTodoItemRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }
    }
}
