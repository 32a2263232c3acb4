/*
 * Serves risk ranks from EF Core, always with their scope intervals, which the configuration
 * auto-includes. To find the rank for a value, it loads every rank in creation order and returns
 * the first one with an interval that contains the value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.RiskRanks
{
    public class EfCoreRiskRankRepository : EfCoreRepository<RiskRank, Guid>, IRiskRankRepository, ITransientDependency
    {
        public EfCoreRiskRankRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        // SQLite compares decimals as text, so the intervals are matched in memory (ranks are few).
        public async Task<RiskRank> FindByScopeAsync(decimal scope)
            => (await GetListAsync(0, int.MaxValue)).FirstOrDefault(x => x.RiskRankScopes.Any(s => s.Contains(scope)));

        /// <summary>
        /// FindByScopeAsync calls this with 0 and int.MaxValue to read every rank, so ordering by
        /// CreationTime makes the earliest rank win where intervals overlap.
        /// </summary>
        public async Task<List<RiskRank>> GetListAsync(int skipCount, int maxResultCount)
            => await (await GetQueryableAsync()).OrderBy(x => x.CreationTime).Skip(skipCount).Take(maxResultCount).ToListAsync();
    }

    public class RiskRankConfiguration : IEntityTypeConfiguration<RiskRank>
    {
        public void Configure(EntityTypeBuilder<RiskRank> b)
        {
            b.Navigation(x => x.RiskRankScopes).AutoInclude();
        }
    }
}
