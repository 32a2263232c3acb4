/*
 * Defines an evaluation of a fault review with its executions, and the input that creates or
 * updates it. Each execution ties the evaluation to an entity and can record a corresponding
 * order, its status and a completion time. The set-order and complete DTOs supply those values.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.FaultReviewing.Dtos
{
    public class FaultEvaluationDto : EntityDto<Guid>
    {
        public Guid FaultReviewId { get; set; }
        public bool Measured { get; set; }
        public string MeasureCode { get; set; }
        public MeasureOutPutType MeasureOutPutType { get; set; }
        public string Measure { get; set; }
        public bool CC { get; set; }
        public bool CAPA { get; set; }
        public string ResultInfo { get; set; }
        /// <summary>
        /// No initializer, so this list is null unless filled.
        /// </summary>
        public List<FaultEvaluationExecutionDto> FaultEvaluationExecutions { get; set; }
    }

    public class FaultEvaluationExecutionDto : EntityDto<Guid>
    {
        public Guid FaultEvaluationId { get; set; }
        public Guid EntityId { get; set; }
        public string EntityInfo { get; set; }
        /// <summary>
        /// Order id, code, status and completion time are all nullable, so an execution can exist
        /// without any of them.
        /// </summary>
        public Guid? CorrespondOrderId { get; set; }
        public string CorrespondOrderCode { get; set; }
        public CorrespondOrderStatus? CorrespondOrderStatus { get; set; }
        public DateTime? CompleteDateTime { get; set; }
    }

    /// <summary>Updates the evaluation FaultEvaluationId names, or creates one; the executions list is the full wanted set.</summary>
    public class FaultEvaluationCreateOrUpdateDto
    {
        public Guid? FaultEvaluationId { get; set; }
        public Guid FaultReviewId { get; set; }
        public bool Measured { get; set; }
        public string MeasureCode { get; set; }
        public MeasureOutPutType MeasureOutPutType { get; set; }
        public string Measure { get; set; }
        public bool CC { get; set; }
        public bool CAPA { get; set; }
        public string ResultInfo { get; set; }
        /// <summary>
        /// Starts empty, so omitting executions sends an empty set rather than null.
        /// </summary>
        public List<FaultEvaluationExecutionCreateDto> FaultEvaluationExecutions { get; set; } = new List<FaultEvaluationExecutionCreateDto>();
    }

    public class FaultEvaluationExecutionCreateDto
    {
        /// <summary>
        /// This DTO is both a row of the list above and the sole input of
        /// CreateFaultEvaluationExecutionAsync.
        /// </summary>
        public Guid? FaultEvaluationId { get; set; }
        public Guid EntityId { get; set; }
        /// <summary>
        /// Type, name and code arrive as separate strings, while the read DTO holds a single
        /// EntityInfo string.
        /// </summary>
        public string EntityTypeName { get; set; }
        public string EntityName { get; set; }
        public string EntityCode { get; set; }
    }
}
