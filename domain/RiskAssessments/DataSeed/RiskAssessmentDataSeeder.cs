/*
 * Seeds each tenant's built-in RPN risk assessment and its three latitudes P, S and D. It skips
 * the work if an assessment named RPN already exists for that tenant.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.RiskAssessments.DataSeed
{
    public interface IRiskAssessmentDataSeeder
    {
        Task SeedAsync(Guid? tenantId);
    }

    /// <summary>The tenant's system assessment: RPN = [P]*[S]*[D]; seeded once.</summary>
    public class RiskAssessmentDataSeeder : IRiskAssessmentDataSeeder, ITransientDependency
    {
        private readonly IRiskAssessmentRepository _riskAssessmentRepository;
        private readonly IRiskLatitudeRepository _riskLatitudeRepository;
        private readonly IGuidGenerator _guidGenerator;
        private readonly ICurrentTenant _currentTenant;

        public RiskAssessmentDataSeeder(IRiskAssessmentRepository riskAssessmentRepository, IRiskLatitudeRepository riskLatitudeRepository,
            IGuidGenerator guidGenerator, ICurrentTenant currentTenant)
        {
            _riskAssessmentRepository = riskAssessmentRepository;
            _riskLatitudeRepository = riskLatitudeRepository;
            _guidGenerator = guidGenerator;
            _currentTenant = currentTenant;
        }

        public async Task SeedAsync(Guid? tenantId)
        {
            // Switching the current tenant makes the name check and the inserts apply to that
            // tenant; the previous tenant is restored when the using block ends.
            using (_currentTenant.Change(tenantId))
            {
                // Checks by name only, so a tenant that has any assessment called RPN, even an
                // edited one, is left as it is, and repeated calls add nothing.
                if (await _riskAssessmentRepository.FindByNameAsync("RPN") != null)
                {
                    return;
                }
                // autoSave true writes the assessment at once, before the latitudes that refer to
                // its Id are inserted.
                var assessment = await _riskAssessmentRepository.InsertAsync(new RiskAssessment(_guidGenerator.Create(), "RPN", "风险优先数",
                    "[P]*[S]*[D]", "风险优先数 = 发生度 × 严重度 × 探测度", true, tenantId), true);
                foreach (var (name, fullName) in new[] { ("P", "发生度"), ("S", "严重度"), ("D", "探测度") })
                {
                    await _riskLatitudeRepository.InsertAsync(new RiskLatitude(_guidGenerator.Create(), name, fullName, assessment.Id, null, tenantId), true);
                }
            }
        }
    }
}
