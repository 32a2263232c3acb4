/*
 * Holds the measure decided for a fault review and the per-entity executions of it, each execution
 * tracking the work order that carries it out. An evaluation points at its review through
 * FaultReviewId. Executions point back at the evaluation and are added through
 * AddFaultEvaluationExecution.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.FaultReviewing
{
    /// <summary>失效评估: the measure decided for a fault review and the entities it is executed on.</summary>
    public class FaultEvaluation : FullAuditedAggregateRoot<Guid>
    {
        public virtual Guid FaultReviewId { get; protected set; }
        public virtual bool Measured { get; protected set; }
        public virtual string MeasureCode { get; protected set; }
        public virtual MeasureOutPutType MeasureOutPutType { get; protected set; }
        public virtual string Measure { get; protected set; }
        public virtual bool CC { get; protected set; }
        public virtual bool CAPA { get; protected set; }
        public virtual string ResultInfo { get; protected set; }
        public virtual ICollection<FaultEvaluationExecution> FaultEvaluationExecutions { get; protected set; } = new List<FaultEvaluationExecution>();

        protected FaultEvaluation()
        {
        }

        public FaultEvaluation(Guid id, Guid faultReviewId) : base(id)
        {
            FaultReviewId = faultReviewId;
        }

        public virtual void AddFaultEvaluationExecution(FaultEvaluationExecution execution)
        {
            // Skips an execution that the collection already contains, so adding the same instance
            // twice leaves one entry.
            if (!FaultEvaluationExecutions.Contains(execution))
            {
                FaultEvaluationExecutions.Add(execution);
            }
        }
    }

    /// <summary>措施执行: the measure on one entity, with the work order that carries it out.</summary>
    public class FaultEvaluationExecution : Entity<Guid>
    {
        public virtual Guid FaultEvaluationId { get; protected set; }
        /// <summary>
        /// The entity id is a Guid here, while its type, name and code are kept only in EntityInfo.
        /// </summary>
        public virtual Guid EntityId { get; protected set; }
        /// <summary>JSON of EntityId, EntityTypeName, EntityName and EntityCode.</summary>
        public virtual string EntityInfo { get; protected set; }
        public virtual Guid? CorrespondOrderId { get; protected set; }
        public virtual string CorrespondOrderCode { get; protected set; }
        public virtual CorrespondOrderStatus? CorrespondOrderStatus { get; protected set; }
        public virtual DateTime? CompleteDateTime { get; protected set; }

        protected FaultEvaluationExecution()
        {
        }

        public FaultEvaluationExecution(Guid id, Guid faultEvaluationId, Guid entityId) : base(id)
        {
            FaultEvaluationId = faultEvaluationId;
            EntityId = entityId;
        }

        public virtual void SetEntityInfo(string entityInfo)
        {
            EntityInfo = entityInfo;
        }

        /// <summary>
        /// completeDateTime defaults to null, so a call without it clears a CompleteDateTime set
        /// earlier. For example, Update(id, code, Created) after a completion resets it.
        /// </summary>
        public virtual void Update(Guid? correspondOrderId, string correspondOrderCode, CorrespondOrderStatus status, DateTime? completeDateTime = null)
        {
            CorrespondOrderId = correspondOrderId;
            CorrespondOrderCode = correspondOrderCode;
            CorrespondOrderStatus = status;
            CompleteDateTime = completeDateTime;
        }
    }

    public enum MeasureOutPutType
    {
        /// <summary>
        /// The only member, with value 0, so it is also the default MeasureOutPutType of a new
        /// evaluation.
        /// </summary>
        需要执行
    }

    /// <summary>
    /// Created is 0 and Completed is 1. The execution's property is nullable, so null means Update
    /// has not been called yet.
    /// </summary>
    public enum CorrespondOrderStatus
    {
        Created,
        Completed
    }

    public interface IFaultEvaluationRepository : IRepository<FaultEvaluation, Guid>
    {
    }
}
