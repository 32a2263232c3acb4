/*
 * Records one fault found on a device through a repair order and carries it through rating and
 * follow-up. The constructor takes the device and order snapshot, and each later step has its own
 * setter: the faulty entity and category, the approach, the time and description, the failure
 * mode, the failure reason, the P/S/D rating with RPN and risk rank, the reviewed flag, the link
 * to a FaultEvaluation, the measure text and extension properties. Mode and reason codes and names
 * are stored next to their ids, as the values passed in. The repository filters and pages these
 * records, including by measure output type and by the measure-to-reduce-risk flag.
 */
using Jalrinix.DeviceManagement.FailureModes;
using Jalrinix.DeviceManagement.RiskRanks;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.FaultReviewing
{
    /// <summary>设备故障记录: the fault of a repair order, its RPN rating and the measure taken.</summary>
    public class DeviceFaultReview : AuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid DeviceId { get; protected set; }
        public virtual string DeviceName { get; protected set; }
        public virtual string DeviceCode { get; protected set; }
        public virtual string DeviceDescription { get; protected set; }
        public virtual string PlaceOfStorage { get; protected set; }
        public virtual Guid? ManageOrganizationUnitId { get; protected set; }
        public virtual Guid OrderId { get; protected set; }
        public virtual string OrderCode { get; protected set; }
        public virtual string OrderTitle { get; protected set; }
        /// <summary>
        /// The faulty entity is identified by a type name and a string id, which SetEntity sets
        /// together with the failure category.
        /// </summary>
        public virtual string EntityId { get; protected set; }
        public virtual string EntityTypeName { get; protected set; }
        public virtual string FailureCategory { get; protected set; }
        public virtual string ApproachPlans { get; protected set; }
        public virtual string ApproachMeasures { get; protected set; }
        public virtual DateTime? FailureTime { get; protected set; }
        public virtual string FaultDescription { get; protected set; }
        public virtual Guid? FailureModeId { get; protected set; }
        /// <summary>
        /// Code and name sit beside FailureModeId, and only SetFailureMode writes them, together
        /// with the id.
        /// </summary>
        public virtual string FailureModeCode { get; protected set; }
        public virtual string FailureModeName { get; protected set; }
        public virtual string Description { get; protected set; }
        public virtual Guid? FailureReasonId { get; protected set; }
        public virtual FailureReasonType ReasonType { get; protected set; }
        public virtual string FailureReasonCode { get; protected set; }
        public virtual string FailureReason { get; protected set; }
        /// <summary>
        /// Each rating is a decimal, so averages such as 2.5 keep their fraction.
        /// </summary>
        public virtual decimal Probability { get; protected set; }
        public virtual string ProbabilityVouchers { get; protected set; }
        public virtual decimal Severity { get; protected set; }
        public virtual string SeverityVouchers { get; protected set; }
        public virtual decimal Detection { get; protected set; }
        public virtual string DetectionVouchers { get; protected set; }
        /// <summary>
        /// Computed only in UpdateRpn. The three factors have no setter of their own, so RPN stays
        /// their product.
        /// </summary>
        public virtual decimal RPN { get; protected set; }
        public virtual Guid? RiskRankId { get; protected set; }
        public virtual RiskRank RiskRank { get; protected set; }
        /// <summary>
        /// Starts false, and only Review sets it; no method here clears it.
        /// </summary>
        public virtual bool IsReviewed { get; protected set; }
        public virtual bool? IsAddedToFailureMode { get; protected set; }
        public virtual string Measure { get; protected set; }
        /// <summary>
        /// Set through SetFaultEvaluationId. FaultEvaluation records FaultReviewId in turn, and
        /// each side is set on its own.
        /// </summary>
        public virtual Guid? FaultEvaluationId { get; protected set; }
        public virtual FaultEvaluation FaultEvaluation { get; protected set; }

        protected DeviceFaultReview()
        {
        }

        /// <summary>
        /// Parameters run orderCode, orderTitle, orderId, then the device fields, which differs
        /// from the property order, so positional calls must follow this list. The ratings start at
        /// zero and IsReviewed at false.
        /// </summary>
        public DeviceFaultReview(Guid id, Guid deviceId, string orderCode, string orderTitle, Guid orderId, string deviceName, string deviceCode,
            string placeOfStorage, Guid? manageOrganizationUnitId, string deviceDescription, Guid? tenantId) : base(id)
        {
            DeviceId = deviceId;
            OrderCode = orderCode;
            OrderTitle = orderTitle;
            OrderId = orderId;
            DeviceName = deviceName;
            DeviceCode = deviceCode;
            PlaceOfStorage = placeOfStorage;
            ManageOrganizationUnitId = manageOrganizationUnitId;
            DeviceDescription = deviceDescription;
            TenantId = tenantId;
        }

        public virtual void SetEntity(string entityId, string entityTypeName, string failureCategory)
        {
            EntityId = entityId;
            EntityTypeName = entityTypeName;
            FailureCategory = failureCategory;
        }

        public virtual void SetApproach(string approachPlans, string approachMeasures)
        {
            ApproachPlans = approachPlans;
            ApproachMeasures = approachMeasures;
        }

        public virtual void SetFailureTime(DateTime? failureTime, string faultDescription)
        {
            FailureTime = failureTime;
            FaultDescription = faultDescription;
        }

        public virtual void SetFailureMode(Guid? failureModeId, string failureModeCode, string failureModeName, string description)
        {
            FailureModeId = failureModeId;
            FailureModeCode = failureModeCode;
            FailureModeName = failureModeName;
            Description = description;
        }

        /// <summary>
        /// Despite its name, it sets the reason id, type, code and text together.
        /// </summary>
        public virtual void SetFailureReasonCode(Guid? failureReasonId, FailureReasonType reasonType, string failureReasonCode, string failureReason)
        {
            FailureReasonId = failureReasonId;
            ReasonType = reasonType;
            FailureReasonCode = failureReasonCode;
            FailureReason = failureReason;
        }

        /// <summary>Stores the P, S and D averages with their texts; RPN is their product. The id argument is the review's own.</summary>
        public virtual void UpdateRpn(Guid id, decimal probability, string probabilityVouchers, decimal severity, string severityVouchers,
            decimal detection, string detectionVouchers, Guid riskRankId)
        {
            Probability = probability;
            ProbabilityVouchers = probabilityVouchers;
            Severity = severity;
            SeverityVouchers = severityVouchers;
            Detection = detection;
            DetectionVouchers = detectionVouchers;
            // For example, probability 3, severity 4 and detection 2 give RPN 24; averages of 2.5,
            // 4 and 2 give 20.0.
            RPN = probability * severity * detection;
            // Only the id is stored; the RiskRank navigation is not assigned here.
            RiskRankId = riskRankId;
        }

        public virtual void Review()
        {
            IsReviewed = true;
        }

        public virtual void SetFaultEvaluationId(Guid faultEvaluationId)
        {
            FaultEvaluationId = faultEvaluationId;
        }

        public virtual void SetMeasure(string measure)
        {
            // Separate from FaultEvaluation.Measure; setting one does not change the other.
            Measure = measure;
        }

        /// <summary>Sets an extension property (kept in ExtraProperties).</summary>
        public virtual void SetProperty(string name, object value)
        {
            // Overwrites any existing value under the same name. The names come from
            // DeviceFaultReviewExtensionProperty, for example
            // nameof(DeviceFaultReviewExtensionProperty.IsMeasured).
            ExtraProperties[name] = value;
        }
    }

    /// <summary>Names of the extension properties a submitted measure sets.</summary>
    public enum DeviceFaultReviewExtensionProperty
    {
        IsMeasured,
        MeasureToReduceRisk,
        IsTriggerCC,
        IsTriggerCAPA
    }

    public interface IDeviceFaultReviewRepository : IRepository<DeviceFaultReview, Guid>
    {
        /// <summary>A null argument sets no filter; begin and end bound CreationTime.</summary>
        Task<long> GetCountAsync(string filter = null, Guid? deviceId = null, string entityId = null, string entityTypeName = null,
            string failureModeCode = null, Guid? manageOrganizationUnitId = null, string placeOfStorage = null, string orderCode = null,
            bool? isReviewed = null, bool? isAddedToFailureMode = null, DateTime? beginTime = null, DateTime? endTime = null,
            MeasureOutPutType? measureOutPutType = null, bool? isHasMeasureToReduceRisk = null);

        /// <summary>
        /// With the defaults, skipCount 0 and maxResultCount int.MaxValue, a call without paging
        /// arguments asks for every matching record.
        /// </summary>
        Task<List<DeviceFaultReview>> GetListWithDetailsAsync(string filter = null, Guid? deviceId = null, string entityId = null,
            string entityTypeName = null, string failureModeCode = null, Guid? manageOrganizationUnitId = null, string placeOfStorage = null,
            string orderCode = null, bool? isReviewed = null, bool? isAddedToFailureMode = null, DateTime? beginTime = null,
            DateTime? endTime = null, MeasureOutPutType? measureOutPutType = null, bool? isHasMeasureToReduceRisk = null,
            string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue);
    }
}
