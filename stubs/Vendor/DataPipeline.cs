// Stand-in for the DataPipeline service (users, organization units, tenants): its data are rows of small tables in the application's database.
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace DataPipeline
{
    public class HdUser : Entity<Guid>
    {
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }

        protected HdUser()
        {
        }

        public HdUser(Guid id, string userName, string name = null, string surname = null) : base(id)
        {
            UserName = userName;
            Name = name;
            Surname = surname;
        }
    }

    public class HdOrganizationUnit : Entity<Guid>
    {
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string DisplayName { get; set; }

        protected HdOrganizationUnit()
        {
        }

        public HdOrganizationUnit(Guid id, string displayName, string code, Guid? parentId = null) : base(id)
        {
            DisplayName = displayName;
            Code = code;
            ParentId = parentId;
        }
    }

    /// <summary>A user's membership of an organization unit; a user's units are returned in the order of Sort.</summary>
    public class HdUserOrganizationUnit : Entity<Guid>
    {
        public Guid UserId { get; set; }
        public Guid OrganizationUnitId { get; set; }
        public int Sort { get; set; }

        protected HdUserOrganizationUnit()
        {
        }

        public HdUserOrganizationUnit(Guid id, Guid userId, Guid organizationUnitId, int sort = 0) : base(id)
        {
            UserId = userId;
            OrganizationUnitId = organizationUnitId;
            Sort = sort;
        }
    }

    public class HdTenant : Entity<Guid>
    {
        public string Name { get; set; }

        protected HdTenant()
        {
        }

        public HdTenant(Guid id, string name) : base(id)
        {
            Name = name;
        }
    }
}

namespace DataPipeline.Application.Contracts.OrgaizationUnits
{
    public class HdOrganizationUnitDto : EntityDto<Guid>
    {
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string DisplayName { get; set; }
    }

    public interface IHdOrganizationUnitLookupAppService
    {
        Task<HdOrganizationUnitDto> GetAsync(Guid id);

        /// <summary>The descendants of the unit (the unit itself left out).</summary>
        Task<ListResultDto<HdOrganizationUnitDto>> GetListAllAsync(Guid id);
    }

    public class HdOrganizationUnitLookupAppService : IHdOrganizationUnitLookupAppService, ITransientDependency
    {
        private readonly IRepository<HdOrganizationUnit, Guid> _repository;

        public HdOrganizationUnitLookupAppService(IRepository<HdOrganizationUnit, Guid> repository)
        {
            _repository = repository;
        }

        public async Task<HdOrganizationUnitDto> GetAsync(Guid id) => ToDto(await _repository.GetAsync(id));

        public async Task<ListResultDto<HdOrganizationUnitDto>> GetListAllAsync(Guid id)
        {
            var all = await _repository.GetListAsync();
            var result = new List<HdOrganizationUnitDto>();
            var parents = new Queue<Guid>(new[] { id });
            while (parents.Count > 0)
            {
                var parent = parents.Dequeue();
                foreach (var child in all.Where(u => u.ParentId == parent))
                {
                    result.Add(ToDto(child));
                    parents.Enqueue(child.Id);
                }
            }
            return new ListResultDto<HdOrganizationUnitDto>(result);
        }

        public static HdOrganizationUnitDto ToDto(HdOrganizationUnit unit)
            => new HdOrganizationUnitDto { Id = unit.Id, ParentId = unit.ParentId, Code = unit.Code, DisplayName = unit.DisplayName };
    }
}

namespace DataPipeline.Application.Contracts.Users
{
    public class HdUserDto : EntityDto<Guid>
    {
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }

        public string GetFullName() => string.IsNullOrWhiteSpace(Surname + Name) ? UserName : Surname + Name;
    }

    public interface IHdUserAppService
    {
        Task<HdUserDto> GetAsync(Guid id);
        Task<List<HdOrganizationUnitDto>> GetOrganizationUnitsAsync(Guid userId, bool includeDetails = true);
    }

    public class HdUserAppService : IHdUserAppService, ITransientDependency
    {
        private readonly IRepository<HdUser, Guid> _userRepository;
        private readonly IRepository<HdUserOrganizationUnit, Guid> _membershipRepository;
        private readonly IRepository<HdOrganizationUnit, Guid> _unitRepository;

        public HdUserAppService(IRepository<HdUser, Guid> userRepository, IRepository<HdUserOrganizationUnit, Guid> membershipRepository,
            IRepository<HdOrganizationUnit, Guid> unitRepository)
        {
            _userRepository = userRepository;
            _membershipRepository = membershipRepository;
            _unitRepository = unitRepository;
        }

        public async Task<HdUserDto> GetAsync(Guid id)
        {
            var user = await _userRepository.GetAsync(id);
            return new HdUserDto { Id = user.Id, UserName = user.UserName, Name = user.Name, Surname = user.Surname };
        }

        public async Task<List<HdOrganizationUnitDto>> GetOrganizationUnitsAsync(Guid userId, bool includeDetails = true)
        {
            var memberships = (await _membershipRepository.GetListAsync(m => m.UserId == userId)).OrderBy(m => m.Sort).ToList();
            var unitIds = memberships.Select(m => m.OrganizationUnitId).ToList();
            var units = await _unitRepository.GetListAsync(u => unitIds.Contains(u.Id));
            return memberships.Select(m => units.FirstOrDefault(u => u.Id == m.OrganizationUnitId))
                .Where(u => u != null)
                .Select(HdOrganizationUnitLookupAppService.ToDto)
                .ToList();
        }
    }
}

namespace DataPipeline.Tenants
{
    public interface IHdTenantAppService
    {
        Task<ListResultDto<NameValue<Guid>>> GetListAllAsync();
    }

    public class HdTenantAppService : IHdTenantAppService, ITransientDependency
    {
        private readonly IRepository<HdTenant, Guid> _repository;

        public HdTenantAppService(IRepository<HdTenant, Guid> repository)
        {
            _repository = repository;
        }

        public async Task<ListResultDto<NameValue<Guid>>> GetListAllAsync()
            => new ListResultDto<NameValue<Guid>>((await _repository.GetListAsync())
                .Select(t => new NameValue<Guid>(t.Name, t.Id)).ToList());
    }
}
