/*
 * Seeds the three default risk ranks for one tenant, each with a single score interval. SeedAsync
 * switches the current tenant so that the count and the inserts apply to that tenant. It returns
 * without changes if the tenant already has any rank. The bands run from 0 to 100, from 100 to
 * 200, and from 200 to 1000.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.RiskRanks.DataSeed
{
    public interface IRiskRankDataSeeder
    {
        Task SeedAsync(Guid? tenantId);
    }

    /// <summary>The tenant's ranks over RPN totals (1 to 1000): 低风险 below 100, 中风险 below 200, 高风险 from 200; seeded once.</summary>
    public class RiskRankDataSeeder : IRiskRankDataSeeder, ITransientDependency
    {
        private readonly IRiskRankRepository _riskRankRepository;
        private readonly IGuidGenerator _guidGenerator;
        private readonly ICurrentTenant _currentTenant;

        public RiskRankDataSeeder(IRiskRankRepository riskRankRepository, IGuidGenerator guidGenerator, ICurrentTenant currentTenant)
        {
            _riskRankRepository = riskRankRepository;
            _guidGenerator = guidGenerator;
            _currentTenant = currentTenant;
        }

        public async Task SeedAsync(Guid? tenantId)
        {
            // The previous tenant is restored when the using block ends.
            using (_currentTenant.Change(tenantId))
            {
                // Any existing rank stops seeding, not just the defaults, so ranks that were
                // edited or deleted by hand are not added again.
                if (await _riskRankRepository.GetCountAsync() > 0)
                {
                    return;
                }
                foreach (var (name, color, min, max, measure) in new[]
                {
                    ("高风险", "#F5222D", 200m, 1000m, "立即采取措施降低风险"),
                    ("中风险", "#FAAD14", 100m, 200m, "计划采取措施降低风险"),
                    ("低风险", "#52C41A", 0m, 100m, "保持现有控制措施")
                })
                {
                    var rank = new RiskRank(_guidGenerator.Create(), name, color, null, null, measure, null, null, tenantId);
                    // Lower bounds are inclusive and only the top bound 1000 is, so 100 falls in
                    // 中风险 and 200 in 高风险, with no gap or overlap between bands.
                    rank.AddScopeSetting(_guidGenerator.Create(), min, "<=", max, max == 1000m ? "<=" : "<");
                    await _riskRankRepository.InsertAsync(rank, true);
                }
            }
        }
    }
}
