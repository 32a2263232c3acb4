// Stand-in for the vendor's ExtendPropertyManagement module: embedded, extend-property definitions kept in the application's database.
using AutoMapper;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.ExtendPropertyManagement.ExtendProperties
{
    public enum ExtendPropertyDataTypes
    {
        Text,
        String
    }

    /// <summary>Injected by the work-order result service, not called.</summary>
    public interface IExtendPropertyValueAppService
    {
    }

    public class ExtendPropertyValueAppService : IExtendPropertyValueAppService, ITransientDependency
    {
    }

    /// <summary>An extra field (FieldName, shown as DisplayName) defined for the entities of EntityTypeName.</summary>
    public class ExtendProperty : AggregateRoot<Guid>, IMultiTenant
    {
        public virtual string FieldName { get; protected set; }
        public virtual string EntityTypeName { get; protected set; }
        public virtual string GroupName { get; protected set; }
        public virtual string DisplayName { get; protected set; }
        public virtual ExtendPropertyDataTypes DataType { get; protected set; }
        public virtual int Sort { get; protected set; }
        public virtual Guid? TenantId { get; protected set; }

        protected ExtendProperty()
        {
        }

        public ExtendProperty(Guid id, string fieldName, string entityTypeName, string groupName, string displayName, ExtendPropertyDataTypes dataType, int sort,
            Guid? tenantId = null) : base(id)
        {
            FieldName = fieldName;
            EntityTypeName = entityTypeName;
            GroupName = groupName;
            DisplayName = displayName;
            DataType = dataType;
            Sort = sort;
            TenantId = tenantId;
        }
    }

    public interface IExtendPropertyRepository : IRepository<ExtendProperty, Guid>
    {
    }

    public class EfCoreExtendPropertyRepository : EfCoreRepository<ExtendProperty, Guid>, IExtendPropertyRepository, ITransientDependency
    {
        public EfCoreExtendPropertyRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }
    }

    public class ExtendPropertyManagementAutoMapperProfile : Profile
    {
        public ExtendPropertyManagementAutoMapperProfile()
        {
            CreateMap<ExtendProperty, Dtos.ExtendPropertyDto>();
        }
    }
}

namespace Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos
{
    public class ExtendPropertyDto : EntityDto<Guid>
    {
        public string FieldName { get; set; }
        public string EntityTypeName { get; set; }
        public string GroupName { get; set; }
        public string DisplayName { get; set; }
        public ExtendPropertyDataTypes DataType { get; set; }
        public int Sort { get; set; }
    }

    /// <summary>Extend-property values submitted with an entity (a work list item's device code and name).</summary>
    public class SubmitValueBatchWithPropertyDefineDto
    {
        public List<SubmitValueWithPropertyDefineDto> Items { get; set; }
    }

    public class SubmitValueWithPropertyDefineDto
    {
        public string DisplayName { get; set; }
        public string FieldName { get; set; }
        public string Value { get; set; }
        public int Sort { get; set; }
        public ExtendPropertyDataTypes DataType { get; set; }
        public string EntityTypeName { get; set; }
        public Dictionary<string, string> EntityId { get; set; }
        public Dictionary<string, string> ValueEntityId { get; set; }
    }
}

namespace Jalrinix.ExtendPropertyManagement.Domain.Shared.Extend
{
    public static class ExtendNamespace
    {
    }
}
