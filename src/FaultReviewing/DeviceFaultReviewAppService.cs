/*
 * Manages device fault review records, each looked up by the work order's OrderId. CreateAsync
 * builds a review from the order input and the device and asset details fetched from the device
 * service. SubmitRpnAsync turns the order's risk assessment results into an RPN score and risk
 * rank. SubmitMeasureAsync sends a measure to the fault evaluation service and records it on the
 * review. The list and tree methods read reviews back, either with filters and paging or grouped
 * by product tree node.
 */
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.DeviceManagement.CodeGenerator;
using Jalrinix.DeviceManagement.FaultReviewing.Dtos;
using Jalrinix.DeviceManagement.FaultReviewing.RecoverActions;
using Jalrinix.DeviceManagement.FaultReviewing.Risks.Dtos;
using Jalrinix.DeviceManagement.RiskAssessments;
using Jalrinix.DeviceManagement.RiskRanks;
using Jalrinix.EquipmentManagement.Devices.Dtos;
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.ProductStructureManagement.ProductStructures.Dtos;
using Jalrinix.ProductStructureManagement.ProductStructures;
using Jalrinix.Utility.Date;
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Settings;

namespace Jalrinix.DeviceManagement.FaultReviewing;

/// <summary>
/// Every method requires an authenticated caller, and no named permission is checked in this class.
/// </summary>
[Authorize]
public class DeviceFaultReviewAppService : DeviceManagementAppService, IDeviceFaultReviewAppService
{
    private readonly IDeviceFaultReviewRepository _deviceFaultReviewRepository;
    private readonly IRiskRankRepository _riskRankRepository;
    private readonly IRiskAssessmentResultRepository _riskAssessmentResultRepository;
    /// <summary>
    /// Turns an entity type and id into the EntityId and EntityTypeName pair that reviews are
    /// stored and filtered by.
    /// </summary>
    private readonly EntityTypeHelper _entityTypeHelper;
    /// <summary>
    /// Used only in SubmitMeasureAsync, when the review has no usable measure code yet.
    /// </summary>
    private readonly IDeviceManagementCodeGenerator _deviceManagementCodeGenerator;

    /// <summary>
    /// Receives the measure, its execution target and the CC/CAPA flags from SubmitMeasureAsync.
    /// </summary>
    private readonly IFaultEvaluationAppService _faultEvaluationAppService;
    /// <summary>
    /// Supplies the device and asset details that CreateAsync puts on a new review.
    /// </summary>
    private readonly IDeviceAppService _deviceAppService;

    public DeviceFaultReviewAppService
    (
        IDeviceFaultReviewRepository deviceFaultReviewRepository,
        IRiskRankRepository riskRankRepository,
        IRiskAssessmentResultRepository riskAssessmentResultRepository,
        EntityTypeHelper entityTypeHelper,
        IDeviceManagementCodeGenerator deviceManagementCodeGenerator,
        IFaultEvaluationAppService faultEvaluationAppService,
        IDeviceAppService deviceAppService
    )
    {
        _deviceFaultReviewRepository = deviceFaultReviewRepository;
        _riskRankRepository = riskRankRepository;
        _riskAssessmentResultRepository = riskAssessmentResultRepository;
        _entityTypeHelper = entityTypeHelper;
        _deviceManagementCodeGenerator = deviceManagementCodeGenerator;
        _faultEvaluationAppService = faultEvaluationAppService;
        _deviceAppService = deviceAppService;
    }

    /// <summary>
    /// Reads the review for one order using the same OrderId key that CreateAsync checks for
    /// duplicates.
    /// </summary>
    public async Task<DeviceFaultReviewDto> GetByOrderIdAsync(Guid orderId)
    {
        var deviceFaultReview = await _deviceFaultReviewRepository.FindAsync(x => x.OrderId == orderId);
        return ObjectMapper.Map<DeviceFaultReview, DeviceFaultReviewDto>(deviceFaultReview);
    }

    public async Task<DeviceFaultReviewDto> CreateAsync(DeviceFaultReviewCreateDto input)
    {
        // A repeated call for the same order returns the first record unchanged, and the new input
        // is ignored.
        var entity = await _deviceFaultReviewRepository.FindAsync(x => x.OrderId == input.OrderId);
        if (entity != null)
        {
            return ObjectMapper.Map<DeviceFaultReview, DeviceFaultReviewDto>(entity);
        }

        // The name, code, description and managing organization unit come from the device, and the
        // storage place comes from its asset.
        var deviceWithAssetDto = await _deviceAppService.GetDeviceWithAssetAsync(input.DeviceId);
        entity = new DeviceFaultReview(
            GuidGenerator.Create(),
            input.DeviceId,
            input.OrderCode,
            input.OrderTitle,
            input.OrderId,
            deviceWithAssetDto.Device.Name,
            deviceWithAssetDto.Device.Code,
            deviceWithAssetDto.Asset.PlaceOfStorage,
            deviceWithAssetDto.Device.ManageOrganizationUnitId,
            deviceWithAssetDto.Device.Description,
            CurrentTenant.Id
            );

        // Resolves the caller's entity type and id into the stored pair, which the list and tree
        // queries later match on.
        var entityTypeDto = _entityTypeHelper
                .GetEntityTypeDto(input.EntityType, input.EntityId);

        // All of these setters run before the insert, so the new row is saved with the entity,
        // approach, failure time, mode and reason already set.
        entity.SetEntity(entityTypeDto.EntityId, entityTypeDto.EntityTypeName, input.FailureCategory);
        entity.SetApproach(input.ApproachPlans, input.ApproachMeasures);
        entity.SetFailureTime(input.FailureTime, input.FaultDescription);
        entity.SetFailureMode(input.FailureModeId, input.FailureModeCode, input.FailureModeName, input.Description);
        entity.SetFailureReasonCode(input.FailureReasonId, input.ReasonType, input.FailureReasonCode, input.FailureReason);

        // The entity that InsertAsync returns is mapped back to the caller.
        entity = await _deviceFaultReviewRepository.InsertAsync(entity);
        return ObjectMapper.Map<DeviceFaultReview, DeviceFaultReviewDto>(entity);

    }

    public async Task SubmitRpnAsync(SubmitRpnDto input)
    {
        // An RPN can be submitted only after CreateAsync has made a review for the order.
        var deviceFaultReview = await _deviceFaultReviewRepository.FindAsync(x => x.OrderId == input.OrderId) ?? throw new UserFriendlyException($"Order[{input.OrderId}]的设备故障记录不存在！");

        // Results are matched by the order id as a string and by the first business type name
        // only, or null when the list is empty.
        var results = await _riskAssessmentResultRepository.GetListAsync(input.OrderId.ToString(), input.BusinessTypeNames.FirstOrDefault());

        // Results are split by RiskLatidudeName into P, S and D. Each dimension keeps its Scope
        // values for averaging and its Description texts for the stored vouchers.
        var probabilityScopes = results.Where(x => x.RiskLatidudeName == "P").Select(x => x.Scope).ToArray();
        var probabilityVouchers = results.Where(x => x.RiskLatidudeName == "P").Select(x => x.Description).ToList();
        var severityScopes = results.Where(x => x.RiskLatidudeName == "S").Select(x => x.Scope).ToArray();
        var severityVouchers = results.Where(x => x.RiskLatidudeName == "S").Select(x => x.Description).ToList();
        var detectionScopes = results.Where(x => x.RiskLatidudeName == "D").Select(x => x.Scope).ToArray();
        var detectionVouchers = results.Where(x => x.RiskLatidudeName == "D").Select(x => x.Description).ToList();

        // The score is the product of the three dimension averages. For example, P scopes 2 and 4
        // average 3, a single S scope of 5 gives 5, and D scopes 1 and 3 average 2, so the RPN is
        // 3 × 5 × 2 = 30.
        var rpnScore = probabilityScopes.Average() * severityScopes.Average() * detectionScopes.Average();
        // Looks up the risk rank whose scope range holds the computed score.
        var riskRank = await _riskRankRepository.FindByScopeAsync(rpnScore);
        // The averages and the comma-joined descriptions for each dimension are stored with the
        // rank that was found for the score. The rank is read through riskRank.Id, so a score that
        // falls in no rank's scope fails here.
        deviceFaultReview.UpdateRpn(deviceFaultReview.Id, probabilityScopes.Average(), probabilityVouchers.JoinAsString(","), severityScopes.Average(), severityVouchers.JoinAsString(","), detectionScopes.Average(), detectionVouchers.JoinAsString(","), riskRank.Id);

        // autoSave is not set, so the change is written when the surrounding unit of work
        // completes.
        await _deviceFaultReviewRepository.UpdateAsync(deviceFaultReview);
    }

    public async Task<DeviceFaultReviewDto> SubmitMeasureAsync(SubmitMeasureDto input)
    {
        // A blank or whitespace-only measure is rejected before any lookup or write.
        if (input.Measure.IsNullOrWhiteSpace())
        {
            throw new UserFriendlyException("措施不能为空！");
        }

        var deviceFaultReview = await _deviceFaultReviewRepository.FindAsync(x => x.OrderId == input.OrderId);
        if (deviceFaultReview == null)
        {
            throw new UserFriendlyException($"Order[{input.OrderId}]的设备故障记录不存在！");
        }

        //1、创建失效评估数据
        string measureCode = string.Empty;
        // An existing evaluation's non-blank measure code is reused, so submitting again keeps the
        // same code.
        if (deviceFaultReview.FaultEvaluationId != null
            && !deviceFaultReview.FaultEvaluation.MeasureCode.IsNullOrWhiteSpace())
        {
            measureCode = deviceFaultReview.FaultEvaluation.MeasureCode;
        }
        else
        {
            // A new code is generated from the server's local date in yyyyMMdd form.
            measureCode = await _deviceManagementCodeGenerator.CreateFaultEvaluationMeasureCodeAsync(DateTime.Now.ToString("yyyyMMdd"));
        }
        // Sends one evaluation that is marked as measured and needing execution. Null CC and CAPA
        // flags become false here.
        await _faultEvaluationAppService.UpdateOrCreateAsync(
            new FaultEvaluationCreateOrUpdateDto
            {
                FaultEvaluationId = deviceFaultReview.FaultEvaluationId,
                FaultReviewId = deviceFaultReview.Id,
                Measured = true,
                MeasureCode = measureCode,
                MeasureOutPutType = MeasureOutPutType.需要执行,
                Measure = input.Measure,
                FaultEvaluationExecutions = new List<FaultEvaluationExecutionCreateDto>() {
                    new FaultEvaluationExecutionCreateDto
                    {
                        // This id is null when the review has no evaluation yet, which is the same
                        // case in which the code above was newly generated.
                        FaultEvaluationId=deviceFaultReview.FaultEvaluationId,
                        EntityId=deviceFaultReview.DeviceId,
                        EntityCode=deviceFaultReview.DeviceCode,
                        EntityName = deviceFaultReview.DeviceName,
                        EntityTypeName = typeof(Device).FullName!
                    }
                },
                CC = input.IsTriggerCC.GetValueOrDefault(),
                CAPA = input.IsTriggerCAPA.GetValueOrDefault(),
            });

        //2、记录判断结果和措施
        deviceFaultReview.SetMeasure(input.Measure);
        // The extension properties are keyed by the enum member names. The CC and CAPA flags are
        // stored as given and may be null, unlike the false defaults sent to the evaluation.
        deviceFaultReview.SetProperty(DeviceFaultReviewExtensionProperty.IsMeasured.ToString(), true);
        deviceFaultReview.SetProperty(DeviceFaultReviewExtensionProperty.MeasureToReduceRisk.ToString(), input.Measure);
        deviceFaultReview.SetProperty(DeviceFaultReviewExtensionProperty.IsTriggerCC.ToString(), input.IsTriggerCC);
        deviceFaultReview.SetProperty(DeviceFaultReviewExtensionProperty.IsTriggerCAPA.ToString(), input.IsTriggerCAPA);

        // autoSave makes the update go to the database before the DTO is built and returned.
        await _deviceFaultReviewRepository.UpdateAsync(deviceFaultReview, autoSave: true);

        return ObjectMapper.Map<DeviceFaultReview, DeviceFaultReviewDto>(deviceFaultReview);
    }

    public async Task<PagedResultDto<DeviceFaultReviewDto>> GetListAsync(DeviceFaultReviewRequestDto input)
    {
        // The entity filter is applied only when both EntityId and EntityType are supplied.
        // Otherwise the default EntityTypeDto is passed to both queries.
        var entityTypeDto = new EntityTypeDto();
        if (input.EntityId.HasValue)
        {
            if (input.EntityType != null)
            {
                entityTypeDto = _entityTypeHelper.GetEntityTypeDto(input.EntityType.Value, input.EntityId.Value);
            }
        }

        // 获取故障列表
        var totalCount = await _deviceFaultReviewRepository.GetCountAsync(
            input.Filter,
            input.DeviceId,
            entityTypeDto.EntityId,
            entityTypeDto.EntityTypeName,
            input.FailureModeCode,
            input.ManageOrganizationUnitId,
            input.PlaceOfStorage,
            input.OrderCode,
            input.IsReviewed,
            input.IsAddedToFailureMode,
            input.BeginTime.Begin(),
            input.EndTime.End(),
            input.MeasureOutPutType,
            input.IsHasMeasureToReduceRisk
            );

        // Uses the same filters as the count query, plus sorting and paging, so totalCount is the
        // size of the whole filtered set and not of this page.
        var items = await _deviceFaultReviewRepository.GetListWithDetailsAsync(
            input.Filter,
            input.DeviceId,
            entityTypeDto.EntityId,
            entityTypeDto.EntityTypeName,
            input.FailureModeCode,
            input.ManageOrganizationUnitId,
            input.PlaceOfStorage,
            input.OrderCode,
            input.IsReviewed,
            input.IsAddedToFailureMode,
            input.BeginTime.Begin(),
            input.EndTime.End(),
            input.MeasureOutPutType,
            input.IsHasMeasureToReduceRisk,
            input.Sorting,
            input.SkipCount,
            input.MaxResultCount
            );

        // Pairs the unpaged total with the mapped page of reviews.
        return new PagedResultDto<DeviceFaultReviewDto>(
            totalCount,
            ObjectMapper.Map<List<DeviceFaultReview>, List<DeviceFaultReviewDto>>(items)
        );
    }

    public async Task<ListResultDto<TreeWithDeviceFaultReviewsDto>> GetTreeWithDeviceFaultReviewsAsync(Guid treeNodeId)
    {
        // Only the EntityTypeName of this result is used for child nodes, since their ids come
        // from the tree itself.
        var entityTypeDto = _entityTypeHelper.GetEntityTypeDto(EntityType.ProductTree, treeNodeId);

        var trees = new List<TreeWithDeviceFaultReviewsDto>();
        // The product tree service is resolved on demand instead of through the constructor.
        var treeAppService = LazyServiceProvider.LazyGetRequiredService<IProductTreeAppService>();
        var treeNode = await treeAppService.GetAsync(treeNodeId);

        // A level-1 node returns only its own reviews as a single group. Reviews with
        // IsAddedToFailureMode true are left out, while null or false are kept.
        if (treeNode.Level == 1)
        {
            var faultsWithFailureNode = await _deviceFaultReviewRepository.GetListAsync(x => x.EntityId == entityTypeDto.EntityId && x.EntityTypeName == entityTypeDto.EntityTypeName &&
            (x.IsAddedToFailureMode == null || x.IsAddedToFailureMode == false));

            trees.Add(new TreeWithDeviceFaultReviewsDto
            {
                TreeId = treeNode.Id,
                TreeName = treeNode.NodeName,
                DeviceFaultReviews = ObjectMapper.Map<List<DeviceFaultReview>, List<DeviceFaultReviewDto>>(faultsWithFailureNode)
            });

            return new ListResultDto<TreeWithDeviceFaultReviewsDto>(trees);
        }

        // For any other level, the nodes below this one are loaded recursively.
        var entities = await treeAppService.GetTreesByParentNodeAsync(new GetTreesByParentNodeRequestDto
        {
            ParentNodeId = treeNodeId,
            Recursive = true
        });

        // All reviews for those nodes are fetched in one query by matching their EntityId strings
        // against the node ids.
        var faults = await _deviceFaultReviewRepository.GetListAsync(
            x => entities.Items.Select(x => x.Id.ToString()).Contains(x.EntityId) && x.EntityTypeName == entityTypeDto.EntityTypeName
            && (x.IsAddedToFailureMode == null || x.IsAddedToFailureMode == false)
        );

        // Adds one group for every node returned, and a node with no matching reviews gets an
        // empty list.
        foreach (var item in entities.Items)
        {
            // Splits the single fetched list in memory by the node id string.
            var nodeFaults = faults.Where(x => x.EntityId == item.Id.ToString()).ToList();
            trees.Add(new TreeWithDeviceFaultReviewsDto
            {
                TreeId = item.Id,
                TreeName = item.NodeName,
                DeviceFaultReviews = ObjectMapper.Map<List<DeviceFaultReview>, List<DeviceFaultReviewDto>>(nodeFaults)
            });
        }

        return new ListResultDto<TreeWithDeviceFaultReviewsDto>(trees);
    }

}
