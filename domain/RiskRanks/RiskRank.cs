/*
 * Models a risk rank: a named, coloured band with acceptability, measure, maintenance-level and
 * evaluation texts, which owns score intervals as child entities. An interval holds a value when
 * the value passes both bound comparisons, and a symbol containing '=' makes its bound inclusive.
 * AddScopeSetting appends a new interval, while SetScopeSetting writes the same bounds to every
 * interval the rank holds. The repository finds the rank whose interval holds a score and lists
 * ranks by page.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.RiskRanks
{
    /// <summary>风险等级: a named, coloured band of scores with its acceptability and measure.</summary>
    public class RiskRank : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        /// <summary>
        /// Name, Color and Measure have public setters; the other texts change only through the
        /// paired setters below.
        /// </summary>
        public virtual string Name { get; set; }
        public virtual string Color { get; set; }
        public virtual Guid? AcceptabilityId { get; protected set; }
        public virtual string Acceptability { get; protected set; }
        public virtual string Measure { get; set; }
        public virtual string MainteabceLevels { get; protected set; }
        public virtual string Evaluation { get; protected set; }
        public virtual ICollection<RiskRankScope> RiskRankScopes { get; protected set; } = new List<RiskRankScope>();

        protected RiskRank()
        {
        }

        /// <summary>
        /// The acceptability id and text, and the evaluation and maintenance levels, are set
        /// through their pair setters, so each pair is written together.
        /// </summary>
        public RiskRank(Guid id, string name, string color, Guid? acceptabilityId, string acceptability, string measure,
            string mainteabceLevels, string evaluation, Guid? tenantId) : base(id)
        {
            Name = name;
            Color = color;
            Measure = measure;
            SetAcceptability(acceptabilityId, acceptability);
            SetEvaluation(evaluation, mainteabceLevels);
            TenantId = tenantId;
        }

        public virtual void AddScopeSetting(Guid id, decimal minValue, string minSymbol, decimal maxValue, string maxSymbol)
        {
            // The new interval takes this rank's Id as its parent; nothing checks it against the
            // intervals already held.
            RiskRankScopes.Add(new RiskRankScope(id, Id, minValue, minSymbol, maxValue, maxSymbol));
        }

        public virtual void SetScopeSetting(decimal minValue, string minSymbol, decimal maxValue, string maxSymbol)
        {
            // Every held interval receives the same bounds. With no interval held, nothing is
            // created and the call has no effect.
            foreach (var scope in RiskRankScopes)
            {
                scope.Set(minValue, minSymbol, maxValue, maxSymbol);
            }
        }

        public virtual void SetAcceptability(Guid? acceptabilityId, string acceptability)
        {
            AcceptabilityId = acceptabilityId;
            Acceptability = acceptability;
        }

        public virtual void SetEvaluation(string evaluation, string mainteabceLevels)
        {
            Evaluation = evaluation;
            MainteabceLevels = mainteabceLevels;
        }
    }

    /// <summary>分值区间: MinValue MinSymbol value MaxSymbol MaxValue, a symbol with "=" (e.g. "&lt;=") including its bound.</summary>
    public class RiskRankScope : Entity<Guid>
    {
        public virtual Guid RiskRankId { get; protected set; }
        public virtual decimal MinValue { get; protected set; }
        public virtual string MinSymbol { get; protected set; }
        public virtual decimal MaxValue { get; protected set; }
        public virtual string MaxSymbol { get; protected set; }

        protected RiskRankScope()
        {
        }

        public RiskRankScope(Guid id, Guid riskRankId, decimal minValue, string minSymbol, decimal maxValue, string maxSymbol) : base(id)
        {
            RiskRankId = riskRankId;
            Set(minValue, minSymbol, maxValue, maxSymbol);
        }

        /// <summary>
        /// The symbols are stored as given; Contains reads only whether each one contains '='.
        /// </summary>
        public virtual void Set(decimal minValue, string minSymbol, decimal maxValue, string maxSymbol)
        {
            MinValue = minValue;
            MinSymbol = minSymbol;
            MaxValue = maxValue;
            MaxSymbol = maxSymbol;
        }

        /// <summary>
        /// Example with MinValue 100 "&lt;=" and MaxValue 200 "&lt;": 100 is true, 199.9 is true
        /// and 200 is false. A null symbol, or one without '=', gives a strict comparison.
        /// </summary>
        public virtual bool Contains(decimal value)
            => (MinSymbol?.Contains('=') == true ? MinValue <= value : MinValue < value)
               && (MaxSymbol?.Contains('=') == true ? value <= MaxValue : value < MaxValue);
    }

    public interface IRiskRankRepository : IRepository<RiskRank, Guid>
    {
        /// <summary>The first rank whose interval holds the value, or null.</summary>
        Task<RiskRank> FindByScopeAsync(decimal scope);

        /// <summary>
        /// The list takes only paging values, with no filter or sort argument.
        /// </summary>
        Task<List<RiskRank>> GetListAsync(int skipCount, int maxResultCount);
    }
}
