/*
 * Manages fault evaluations attached to device fault reviews. It creates or updates an evaluation
 * together with its per-entity execution records, adds single execution records, links an
 * execution to an order, and marks that order completed. UpdateOrCreateAsync loads the fault
 * review first and saves the evaluation. It then flags the review as reviewed when a result is
 * given and writes the evaluation id back to the review. Within one evaluation, execution records
 * are keyed by the related entity's id, and each stores that entity's id, type name, name and code
 * as a serialized dictionary. WorkflowCallbackAsync handles the end of an approval process; for
 * passed risk-reduction-measure processes it calls CompleteFaultEvaluationExecutionOrderAsync with
 * the business id as the execution id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.DeviceManagement.FaultReviewing.Dtos;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.FaultReviewing;

[Authorize]
public class FaultEvaluationAppService : DeviceManagementAppService, IFaultEvaluationAppService
{
    private readonly IDeviceFaultReviewRepository _deviceFaultReviewRepository;
    private readonly IFaultEvaluationRepository _faultEvaluationRepository;
    private readonly IRepository<FaultEvaluationExecution, Guid> _faultEvaluationExecutionRepository;

    public FaultEvaluationAppService(
        IDeviceFaultReviewRepository deviceFaultReviewRepository,
        IFaultEvaluationRepository faultEvaluationRepository, 
        IRepository<FaultEvaluationExecution, Guid> faultEvaluationExecutionRepository)
    {
        _deviceFaultReviewRepository = deviceFaultReviewRepository;
        _faultEvaluationRepository = faultEvaluationRepository;
        _faultEvaluationExecutionRepository = faultEvaluationExecutionRepository;
    }

    /// <summary>
    /// Creates a new evaluation when FaultEvaluationId is null; otherwise it loads the existing one
    /// and syncs its execution list to the input. If the fault review id does not exist, GetAsync
    /// throws before anything is written.
    /// </summary>
    public async Task<FaultEvaluationDto>  UpdateOrCreateAsync(FaultEvaluationCreateOrUpdateDto input)
    {
        var faultReview = await _deviceFaultReviewRepository.GetAsync(input.FaultReviewId);
        // Built up front so the create branch can use its generated id for the child executions;
        // the update branch replaces it with the loaded evaluation.
        var entity = new FaultEvaluation(GuidGenerator.Create(), faultReview.Id);
        if (input.FaultEvaluationId != null)
        {
            entity = await _faultEvaluationRepository.GetAsync(input.FaultEvaluationId.Value);
            ObjectMapper.Map(input, entity);
            // Executions whose entity id no longer appears in the input are dropped. For example,
            // stored A, B, C with input B, D removes A and C, keeps B and adds D.
            var willRemove = entity.FaultEvaluationExecutions.Where(x =>
                !input.FaultEvaluationExecutions.Any(f => f.EntityId == x.EntityId)).ToList();
            entity.FaultEvaluationExecutions.RemoveAll(willRemove);
            foreach (var exec in input.FaultEvaluationExecutions)
            {
                // Matching by entity id reuses the stored record, so only its entity info is
                // rewritten and its order link and status stay as they were.
                var execution = entity.FaultEvaluationExecutions.FirstOrDefault(x => x.EntityId == exec.EntityId);
                var entityInfoDict = new Dictionary<string, object>()
                {
                    {"EntityId", exec.EntityId},
                    {"EntityTypeName", exec.EntityTypeName},
                    {"EntityName", exec.EntityName},
                    {"EntityCode", exec.EntityCode}
                };
                if (execution == null)
                {
                    execution = new FaultEvaluationExecution(GuidGenerator.Create(), entity.Id, exec.EntityId);
                }
                execution.SetEntityInfo(entityInfoDict.GetString());
                entity.AddFaultEvaluationExecution(execution);
            }
            entity = await _faultEvaluationRepository.UpdateAsync(entity);
        }
        else
        {
            ObjectMapper.Map(input, entity);
            foreach (var exec in input.FaultEvaluationExecutions)
            {
                var execution = new FaultEvaluationExecution(GuidGenerator.Create(), entity.Id, exec.EntityId);
                var entityInfoDict = new Dictionary<string, object>()
                {
                    {"EntityId", exec.EntityId},
                    {"EntityTypeName", exec.EntityTypeName},
                    {"EntityName", exec.EntityName},
                    {"EntityCode", exec.EntityCode}
                };
                execution.SetEntityInfo(entityInfoDict.GetString());
                entity.AddFaultEvaluationExecution(execution);
            }
            entity = await _faultEvaluationRepository.InsertAsync(entity);
        }

        //修改已评价标志
        if (!input.ResultInfo.IsNullOrWhiteSpace())
        {
            faultReview.Review();
        }
        //回写故障评估
        faultReview.SetFaultEvaluationId(entity.Id);
        return ObjectMapper.Map<FaultEvaluation, FaultEvaluationDto>(entity);
    }

    public async Task<FaultEvaluationDto> CreateFaultEvaluationExecutionAsync(FaultEvaluationExecutionCreateDto input)
    {
        var entity = await _faultEvaluationRepository.GetAsync(input.FaultEvaluationId!.Value);
        // Keeps entity ids unique within one evaluation, which is the same key UpdateOrCreateAsync
        // matches on.
        if (entity.FaultEvaluationExecutions.Any(x=>x.EntityId == input.EntityId))
        {
            throw new UserFriendlyException($"关联实体[{input.EntityId}]处理记录已存在");
        }
        var execution = new FaultEvaluationExecution(GuidGenerator.Create(), entity.Id, input.EntityId);
        var entityInfoDict = new Dictionary<string, object>()
        {
            {"EntityId", input.EntityId},
            {"EntityTypeName", input.EntityTypeName},
            {"EntityName", input.EntityName},
            {"EntityCode", input.EntityCode}
        };
        execution.SetEntityInfo(entityInfoDict.GetString());
        entity.AddFaultEvaluationExecution(execution);
        entity = await _faultEvaluationRepository.UpdateAsync(entity);
        return ObjectMapper.Map<FaultEvaluation, FaultEvaluationDto>(entity);
    }

    public async Task<FaultEvaluationExecutionDto> SetFaultEvaluationExecutionOrderAsync(FaultEvaluationExecutionSetOrderDto input)
    {
        var entity = await _faultEvaluationExecutionRepository.GetAsync(input.Id);
        // Linking an order sets the status to Created whatever the current status is, including
        // Completed.
        entity.Update(input.CorrespondOrderId, input.CorrespondOrderCode,CorrespondOrderStatus.Created);
        entity = await _faultEvaluationExecutionRepository.UpdateAsync(entity);
        return ObjectMapper.Map<FaultEvaluationExecution, FaultEvaluationExecutionDto>(entity);
    }

    /// <summary>
    /// 完工确认
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<FaultEvaluationExecutionDto> CompleteFaultEvaluationExecutionOrderAsync(FaultEvaluationExecutionCompleteDto input)
    {
        var entity = await _faultEvaluationExecutionRepository.GetAsync(input.Id);
        // Keeps the current order id and code and only moves the status to Completed with the
        // given time.
        entity.Update(entity.CorrespondOrderId, entity.CorrespondOrderCode, CorrespondOrderStatus.Completed,input.CompleteDateTime);
        entity = await _faultEvaluationExecutionRepository.UpdateAsync(entity);
        return ObjectMapper.Map<FaultEvaluationExecution, FaultEvaluationExecutionDto>(entity);
    }

    public async Task WorkflowCallbackAsync(ProcessCallbackRequestDto input)
    {
        // A null business id or one that does not parse as a Guid goes to the else branch and is
        // only logged.
        if (input.BusinessId != null && Guid.TryParse(input.BusinessId, out Guid businessId))
        {
            int approvalStatus;
            // An end event name containing any of these three words counts as not passed (1); any
            // other name counts as passed (0). For example, a name containing the third word gives
            // 1, so the completion step below is skipped.
            if (input.EndEventName.Contains("驳回") || input.EndEventName.Contains("拒绝")||input.EndEventName.Contains("关闭"))
            {
                Logger.LogInformation($"【{input.BusinessType}】-【{input.ProcessInstanceCode}】流程不通过:回调状态,{input.EndEventName}！");
                approvalStatus = 1;
            }
            else
            {
                Logger.LogInformation($"【{input.BusinessType}】-【{input.ProcessInstanceCode}】流程通过:回调状态,{input.EndEventName}！");
                approvalStatus = 0;
            }

            //风险控制措施 执行完成
            if (input.BusinessType.StartsWith("risk.reduction.measures") && approvalStatus == 0)
            {
                // The business id is used as the execution id here; if no execution has that id,
                // GetAsync throws inside the completion call.
                var completeInput = new FaultEvaluationExecutionCompleteDto()
                {
                    Id = businessId,
                    CompleteDateTime = DateTime.Now,
                };
                await CompleteFaultEvaluationExecutionOrderAsync(completeInput);
            }
        }
        else
        {
            Logger.LogInformation("待办流程回调错误:BusinessId为空!");
        }
    }
}
