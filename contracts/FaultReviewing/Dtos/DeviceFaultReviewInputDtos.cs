/*
 * Defines the inputs around fault reviews: the create DTO, the paged filter, the tree grouping,
 * the statistics query and the two execution updates. The RPN and measure submissions sit in
 * namespaces of their own. Each of these types is a parameter or return type of one call on the
 * fault review, evaluation or lookup services.
 */
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.DeviceManagement.FailureModes;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.FaultReviewing.Dtos
{
    /// <summary>The fault of a repair order; EntityType/EntityId name the tree node (or device) it is on.</summary>
    public class DeviceFaultReviewCreateDto
    {
        /// <summary>
        /// OrderId and DeviceId are required Guids; the order's code and title are copied as text.
        /// </summary>
        public Guid OrderId { get; set; }
        public Guid DeviceId { get; set; }
        public string OrderCode { get; set; }
        public string OrderTitle { get; set; }
        public EntityType EntityType { get; set; }
        public Guid EntityId { get; set; }
        public string FailureCategory { get; set; }
        public string ApproachPlans { get; set; }
        public string ApproachMeasures { get; set; }
        public DateTime? FailureTime { get; set; }
        public string FaultDescription { get; set; }
        /// <summary>
        /// The mode and reason ids are nullable, while their codes, names and text are plain
        /// strings beside them.
        /// </summary>
        public Guid? FailureModeId { get; set; }
        public string FailureModeCode { get; set; }
        public string FailureModeName { get; set; }
        public string Description { get; set; }
        public Guid? FailureReasonId { get; set; }
        public FailureReasonType ReasonType { get; set; }
        public string FailureReasonCode { get; set; }
        public string FailureReason { get; set; }
    }

    public class DeviceFaultReviewRequestDto : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public Guid? DeviceId { get; set; }
        public Guid? EntityId { get; set; }
        public EntityType? EntityType { get; set; }
        public string FailureModeCode { get; set; }
        public Guid? ManageOrganizationUnitId { get; set; }
        public string PlaceOfStorage { get; set; }
        public string OrderCode { get; set; }
        public bool? IsReviewed { get; set; }
        public bool? IsAddedToFailureMode { get; set; }
        /// <summary>
        /// Not nullable, so every list query carries a time window; an omitted bound becomes
        /// DateTime.MinValue.
        /// </summary>
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public MeasureOutPutType? MeasureOutPutType { get; set; }
        public bool? IsHasMeasureToReduceRisk { get; set; }
    }

    /// <summary>
    /// The element returned by GetTreeWithDeviceFaultReviewsAsync: a tree node's id and name with
    /// its reviews.
    /// </summary>
    public class TreeWithDeviceFaultReviewsDto
    {
        public Guid TreeId { get; set; }
        public string TreeName { get; set; }
        public List<DeviceFaultReviewDto> DeviceFaultReviews { get; set; }
    }

    /// <summary>DeviceModelId (all devices of the model) wins over DeviceId.</summary>
    public class GetFaultStatisticsRequestInput
    {
        public Guid? DeviceModelId { get; set; }
        public Guid? DeviceId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class FaultEvaluationExecutionSetOrderDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// The order id and code are both optional.
        /// </summary>
        public Guid? CorrespondOrderId { get; set; }
        public string CorrespondOrderCode { get; set; }
    }

    public class FaultEvaluationExecutionCompleteDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Required here, though FaultEvaluationExecutionDto holds CompleteDateTime as nullable.
        /// </summary>
        public DateTime CompleteDateTime { get; set; }
    }
}

namespace Jalrinix.DeviceManagement.FaultReviewing.Risks.Dtos
{
    /// <summary>The P/S/D results are read for (OrderId, the first business type name).</summary>
    public class SubmitRpnDto
    {
        public Guid OrderId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a caller that omits it sends no names rather than null.
        /// </summary>
        public List<string> BusinessTypeNames { get; set; } = new();
    }
}

namespace Jalrinix.DeviceManagement.FaultReviewing.RecoverActions
{
    public class SubmitMeasureDto
    {
        public Guid OrderId { get; set; }
        public string Measure { get; set; }
        /// <summary>
        /// Both triggers are nullable, so each can be left unset besides true or false.
        /// </summary>
        public bool? IsTriggerCC { get; set; }
        public bool? IsTriggerCAPA { get; set; }
    }
}

namespace Jalrinix.DeviceManagement.WorkOrders.Dtos
{
    // Only imported by src.
    internal static class WorkOrdersDtosNamespace
    {
    }
}
