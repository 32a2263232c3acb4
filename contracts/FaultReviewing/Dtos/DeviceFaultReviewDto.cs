/*
 * Defines the read form of a device fault review as one flat DTO. It gathers the device, the
 * order, the tree node or device it sits on, the failure mode and reason, the risk scores with
 * their supporting text, and the evaluation. Codes and names are copied next to the mode and
 * reason ids, and RiskRank and FaultEvaluation are nested in full beside their ids.
 */
using Jalrinix.DeviceManagement.FailureModes;
using Jalrinix.DeviceManagement.RiskRanks.Dtos;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.FaultReviewing.Dtos
{
    /// <summary>ExtraProperties carry the DeviceFaultReviewExtensionProperty values.</summary>
    public class DeviceFaultReviewDto : ExtensibleEntityDto<Guid>
    {
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceCode { get; set; }
        public string DeviceDescription { get; set; }
        public string PlaceOfStorage { get; set; }
        public Guid? ManageOrganizationUnitId { get; set; }
        public Guid OrderId { get; set; }
        public string OrderCode { get; set; }
        public string OrderTitle { get; set; }
        /// <summary>
        /// EntityId and EntityTypeName are strings here, while DeviceFaultReviewCreateDto sends an
        /// EntityType enum and a Guid.
        /// </summary>
        public string EntityId { get; set; }
        public string EntityTypeName { get; set; }
        public string FailureCategory { get; set; }
        public string ApproachPlans { get; set; }
        public string ApproachMeasures { get; set; }
        public DateTime? FailureTime { get; set; }
        public string FaultDescription { get; set; }
        public Guid? FailureModeId { get; set; }
        public string FailureModeCode { get; set; }
        public string FailureModeName { get; set; }
        public string Description { get; set; }
        public Guid? FailureReasonId { get; set; }
        public FailureReasonType ReasonType { get; set; }
        public string FailureReasonCode { get; set; }
        public string FailureReason { get; set; }
        /// <summary>
        /// Probability, Severity and Detection each pair a decimal score with a text field of
        /// vouchers; RPN is a fourth decimal.
        /// </summary>
        public decimal Probability { get; set; }
        public string ProbabilityVouchers { get; set; }
        public decimal Severity { get; set; }
        public string SeverityVouchers { get; set; }
        public decimal Detection { get; set; }
        public string DetectionVouchers { get; set; }
        public decimal RPN { get; set; }
        public Guid? RiskRankId { get; set; }
        public RiskRankDto RiskRank { get; set; }
        public bool IsReviewed { get; set; }
        /// <summary>
        /// Nullable, unlike IsReviewed, so it can also be left unset.
        /// </summary>
        public bool? IsAddedToFailureMode { get; set; }
        public string Measure { get; set; }
        public Guid? FaultEvaluationId { get; set; }
        public FaultEvaluationDto FaultEvaluation { get; set; }
        public DateTime CreationTime { get; set; }
    }
}
