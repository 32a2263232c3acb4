/*
 * Serves risk assessments, their latitudes, latitude scopes, submitted results and calculated
 * results from EF Core, plus the model settings for scope gradings. Name lookups return the first
 * match or null. List calls order by creation time, except scopes, which are sorted by value after
 * loading. Scope values are decimals and are compared and sorted in memory rather than in SQL, and
 * gradings are loaded with every scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.RiskAssessments
{
    public class EfCoreRiskAssessmentRepository : EfCoreRepository<RiskAssessment, Guid>, IRiskAssessmentRepository, ITransientDependency
    {
        public EfCoreRiskAssessmentRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        public async Task<RiskAssessment> FindByNameAsync(string name)
            => await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.Name == name);
    }

    public class EfCoreRiskLatitudeRepository : EfCoreRepository<RiskLatitude, Guid>, IRiskLatitudeRepository, ITransientDependency
    {
        public EfCoreRiskLatitudeRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// A latitude name is only looked up within its own assessment, so the same name under
        /// another assessment is not matched.
        /// </summary>
        public async Task<RiskLatitude> FindByNameAsync(string name, Guid riskAssessmentId)
            => await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.Name == name && x.RiskAssessmentId == riskAssessmentId);

        /// <summary>
        /// Ordered by CreationTime, so latitudes come back in the order they were added.
        /// </summary>
        public async Task<List<RiskLatitude>> GetListAsync(Guid riskAssessmentId)
            => await (await GetQueryableAsync()).Where(x => x.RiskAssessmentId == riskAssessmentId).OrderBy(x => x.CreationTime).ToListAsync();
    }

    public class EfCoreRiskLatitudeScopeRepository : EfCoreRepository<RiskLatitudeScope, Guid>, IRiskLatitudeScopeRepository, ITransientDependency
    {
        public EfCoreRiskLatitudeScopeRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        // SQLite compares decimals as text, so the value is matched in memory.
        public async Task<RiskLatitudeScope> FindByScopeAsync(Guid latitudeId, decimal scope)
            => (await GetListAsync(latitudeId)).FirstOrDefault(x => x.Scope == scope);

        /// <summary>
        /// Rows are fetched by latitude only and sorted by Scope after loading, for the same reason
        /// FindByScopeAsync compares in memory; compared as text, 10 would sort ahead of 9.
        /// </summary>
        public async Task<List<RiskLatitudeScope>> GetListAsync(Guid riskLatitudeId)
            => (await (await GetQueryableAsync()).Where(x => x.LatitudeId == riskLatitudeId).ToListAsync()).OrderBy(x => x.Scope).ToList();
    }

    public class EfCoreRiskAssessmentResultRepository : EfCoreRepository<RiskAssessmentResult, Guid>, IRiskAssessmentResultRepository, ITransientDependency
    {
        public EfCoreRiskAssessmentResultRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// Each filter left null is skipped by its own "== null ||" test inside the query, so any
        /// mix of filters works. An empty string is not null and matches only an empty value.
        /// Results are ordered by CreationTime.
        /// </summary>
        public async Task<List<RiskAssessmentResult>> GetListAsync(string businessDataId = null, string businessTypeName = null, Guid? submiterId = null,
            Guid? riskAssessmentId = null, Guid? riskLatitudeId = null)
            => await (await GetQueryableAsync())
                .Where(x => businessDataId == null || x.BusinessDataId == businessDataId)
                .Where(x => businessTypeName == null || x.BusinessTypeName == businessTypeName)
                .Where(x => submiterId == null || x.SubmiterId == submiterId)
                .Where(x => riskAssessmentId == null || x.RiskAssessmentId == riskAssessmentId)
                .Where(x => riskLatitudeId == null || x.RiskLatidudeId == riskLatitudeId)
                .OrderBy(x => x.CreationTime)
                .ToListAsync();
    }

    public class EfCoreRiskAssessmentCalcResultRepository : EfCoreRepository<RiskAssessmentCalcResult, Guid>, IRiskAssessmentCalcResultRepository, ITransientDependency
    {
        public EfCoreRiskAssessmentCalcResultRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        /// <summary>
        /// Takes the earliest-created result for this submitter, data id and type name across all
        /// assessments, or null when there is none; a null data id or type name matches any.
        /// </summary>
        public async Task<RiskAssessmentCalcResult> FindBySubmiterAsync(Guid submiterId, string businessDataId, string businessTypeName)
            => (await GetListAsync(businessDataId, businessTypeName, submiterId)).FirstOrDefault();

        public async Task<List<RiskAssessmentCalcResult>> GetListAsync(string businessDataId, string businessTypeName = null, Guid? submiterId = null, Guid? riskAssessmentId = null)
            => await (await GetQueryableAsync())
                .Where(x => businessDataId == null || x.BusinessDataId == businessDataId)
                .Where(x => businessTypeName == null || x.BusinessTypeName == businessTypeName)
                .Where(x => submiterId == null || x.SubmiterId == submiterId)
                .Where(x => riskAssessmentId == null || x.RiskAssessmentId == riskAssessmentId)
                .OrderBy(x => x.CreationTime)
                .ToListAsync();
    }

    public class RiskLatitudeScopeConfiguration : IEntityTypeConfiguration<RiskLatitudeScope>
    {
        public void Configure(EntityTypeBuilder<RiskLatitudeScope> b)
        {
            // One-to-many with no navigation from a grading back to its scope, linked by
            // LatitudeScopeId.
            b.HasMany(x => x.RiskLatitudeScopeGradings).WithOne().HasForeignKey(x => x.LatitudeScopeId);
            // Every scope load, including GetListAsync and FindByScopeAsync, brings its gradings
            // along.
            b.Navigation(x => x.RiskLatitudeScopeGradings).AutoInclude();
        }
    }

    public class RiskLatitudeScopeGradingConfiguration : IEntityTypeConfiguration<RiskLatitudeScopeGrading>
    {
        public void Configure(EntityTypeBuilder<RiskLatitudeScopeGrading> b)
        {
            // A grading is keyed by its scope and description together, so a description occurs at
            // most once per scope.
            b.HasKey(x => new { x.LatitudeScopeId, x.Description });
        }
    }
}
