/*
 * Registers AutoMapper rules that turn the device-management entities into their DTOs and turn a
 * few input DTOs back into entities. All rules are declared in the one constructor. AutoMapper
 * matches members by name, and the ForMember, Ignore and IncludeBase calls cover only the members
 * where name matching is unwanted or impossible. Ignored members keep their default or existing
 * value unless the calling code sets them. The Supplier, Device and DeviceCategory input maps also
 * exclude identity, tenant, audit and concurrency members.
 */
using System;
using AutoMapper;
using Jalrinix.DeviceManagement.DeviceAccessories;
using Jalrinix.DeviceManagement.DeviceCheck;
using Jalrinix.DeviceManagement.DeviceCheck.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans;
using Jalrinix.DeviceManagement.DeviceMainteabces.DeviceMainteabcePlans.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Dtos.Lookup;
using Jalrinix.DeviceManagement.DeviceMainteabces.Groups;
using Jalrinix.DeviceManagement.DeviceMainteabces.Groups.Dtos;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess.Dtos;
using Jalrinix.DeviceManagement.DeviceModels.Dtos;
using Jalrinix.DeviceManagement.DeviceReviews;
using Jalrinix.DeviceManagement.DeviceReviews.Dtos;
using Jalrinix.DeviceManagement.Devices;
using Jalrinix.DeviceManagement.Devices.Dtos;
using Jalrinix.DeviceManagement.FaultReviewing;
using Jalrinix.DeviceManagement.FaultReviewing.Dtos;
using Jalrinix.DeviceManagement.ProcessInstances;
using Jalrinix.DeviceManagement.Products;
using Jalrinix.DeviceManagement.Products.Dtos;
using Jalrinix.DeviceManagement.ProductTemplates;
using Jalrinix.DeviceManagement.ProductTemplates.Dtos;
using Jalrinix.DeviceManagement.Professions;
using Jalrinix.DeviceManagement.Professions.Dtos;
using Jalrinix.DeviceManagement.RiskAssessments;
using Jalrinix.DeviceManagement.RiskAssessments.Dtos;
using Jalrinix.DeviceManagement.RiskRanks;
using Jalrinix.DeviceManagement.RiskRanks.Dtos;
using Jalrinix.DeviceManagement.Suppliers;
using Jalrinix.Todo.Items;
using Jalrinix.WorkList.CompanyListDatas;
using Jalrinix.WorkList.CompanyListDatas.Dtos;
using Jalrinix.WorkList.ListDefine;
using Jalrinix.WorkList.ListOptions;
using Jalrinix.WorkList.ListOptions.Dtos;
using Volo.Abp.AutoMapper;

namespace Jalrinix.DeviceManagement;

public class DeviceManagementApplicationAutoMapperProfile : Profile
{
    /// <summary>
    /// Each CreateMap only registers a rule, and nothing is mapped until an IMapper built from this
    /// profile is called.
    /// </summary>
    public DeviceManagementApplicationAutoMapperProfile()
    {
        CreateMap<RiskAssessment, RiskAssessmentDto>();
        CreateMap<RiskLatitude, RiskLatitudeDto>();
        
        CreateMap<RiskLatitudeScope, RiskLatitudeScopeDto>();
        // Scope is never copied, so a mapped grading DTO holds its default Scope rather than the
        // entity's.
        CreateMap<RiskLatitudeScopeGrading, RiskLatitudeScopeGradingDto>()
            .Ignore(t => t.Scope);
        CreateMap<RiskAssessmentResult, RiskAssessmentResultDto>();
        CreateMap<RiskRankScope,RiskRankScopeDto>();
        CreateMap<FailureModes.FailureMode, FailureModes.Dtos.FailureModeDto>();
        CreateMap<FailureModes.FailureReason, FailureModes.Dtos.FailureReasonDto>();
        // Files is skipped, so a mapped measure DTO carries no files until other code adds them.
        CreateMap<FailureModes.FailureReasonMeasure, FailureModes.Dtos.FailureReasonMeasureDto>().Ignore(x => x.Files);
        CreateMap<DeviceFailures.DeviceFailureLogging, DeviceFailures.Dtos.DeviceFailureLoggingDto>();

        CreateMap<ProcessInstanceRelation, ProcessInstanceRelationDto>();
        CreateMap<DeviceAccessory, DeviceAccessoryDto>();

        // Tags is left at its default on every mapped ListDataDto.
        CreateMap<ListData,ListDataDto>().Ignore(x => x.Tags);
        // The EntityId source is named explicitly here instead of being left to name matching.
        CreateMap<ListDataItem, ListDataItemDto>().ForMember(x => x.EntityId,
            x => x.MapFrom(d => d.EntityId));
        CreateMap<ListDataWithDetails, ListDataWithDetailsDto>();

        CreateMap<Product, ProductDto>();
        CreateMap<ProductLevel, ProductLevelDto>();
        CreateMap<ProductCategory, ProductCategoryDto>();
        // The lookup takes its DisplayName from the category's Name, so a category named "Pumps"
        // becomes a lookup whose DisplayName is "Pumps".
        CreateMap<ProductCategory, Shared.LookupDto<Guid>>().ForMember(x => x.DisplayName, x => x.MapFrom(d => d.Name));
        // Inputs set only the members they have; ids, tenants and audit members stay the entity's.
        CreateMap<CreateProductCategoryDto, ProductCategory>(MemberList.None);
        CreateMap<UpdateProductCategoryDto, ProductCategory>(MemberList.None);
        CreateMap<OptionalDeviceVersion, OptionalDeviceVersionDto>();
        // AssetCodes is flattened from the tree's asset links, so a tree with assets coded A1 and
        // A2 yields AssetCodes of A1 then A2, in the collection's order.
        CreateMap<ProductTree, ProductTreeDto>().ForMember(x => x.AssetCodes, x => x.MapFrom(d => d.ProductTreeAssets.Select(a => a.AssetCode)));
        // IncludeBase makes the children DTO reuse the ProductTreeDto rules, including the
        // AssetCodes flattening, so that rule is written only once.
        CreateMap<ProductTree, ProductTreeChildrenDto>().IncludeBase<ProductTree, ProductTreeDto>();
        CreateMap<CreateProductTreeDto, ProductTree>(MemberList.None);
        CreateMap<UpdateProductTreeDto, ProductTree>(MemberList.None);
        CreateMap<ProductTemplate, ProductTemplateDto>();
        CreateMap<ProductTreeTemplate, ProductTreeTemplateDto>();
        CreateMap<ProductTreeTemplate, ProductTreeTemplateChildrenDto>();
        // The same ListData, ListDataItem and ListDataWithDetails sources map to several SOP DTO
        // families, so each Map call must name its destination type to choose the rule.
        CreateMap<ListData, ProductTreeSopDto>();
        CreateMap<ListDataItem, ProductTreeSopItemDto>();
        CreateMap<ListDataWithDetails, ProductTreeSopWithDetailDto>();
        CreateMap<ListData, ProductTreeTemplateSopDto>();
        CreateMap<ListDataItem, ProductTreeTemplateSopItemDto>();
        CreateMap<ListDataWithDetails, ProductTreeTemplateSopWithDetailDto>();

        CreateMap<Profession, ProfessionDto>();

        CreateMap<DeviceReview, DeviceReviewDto>();
        
        CreateMap<DeviceReviewUser, DeviceReviewUserDto>();
        // ListItems is not copied from the result and stays at its default.
        CreateMap<DeviceReviewResult, DeviceReviewResultDto>().Ignore(t => t.ListItems);

        CreateMap<DeviceReviewScope, DeviceReviewScopeDto>();

        // WorkflowInstanceId comes from calling GetWorkFlowInstanceId on the entity each time a
        // maintenance record is mapped, while Sops is skipped and stays at its default.
        CreateMap<DeviceMainteabce, DeviceMainteabceDto>()
            .Ignore(x => x.Sops)
            .ForMember(x => x.WorkflowInstanceId,
                x => x.MapFrom(d => d.GetWorkFlowInstanceId()));
        CreateMap<DeviceMainteabceDetail, DeviceMainteabceDetailDto>();
        
        CreateMap<DeviceMainteabceArticle, DeviceMainteabceArticleDto>();
        
        CreateMap<DeviceMainteabceWorkOrder, DeviceMainteabceWorkOrderDto>();
        // The work order has a DTO map and an Eto map that are independent, so a member added to
        // the entity reaches only the targets whose names match it.
        CreateMap<DeviceMainteabceWorkOrder, DeviceMainteabceWorkOrderEto>();
        CreateMap<DeviceMainteabceWorkOrderTeamworker, DeviceMainteabceWorkOrderTeamworkerDto>();
        // The linked list item and the attachments stay at their defaults on every mapped result.
        CreateMap<DeviceMainteabceWorkOrderResult, DeviceMainteabceWorkOrderResultDto>()
            .Ignore(t => t.ListDataItem)
            .Ignore(x=>x.Attachments);
        CreateMap<DeviceMainteabceWorkOrderResultSparePart, DeviceMainteabceWorkOrderResultSparePartDto>();
        CreateMap<DeviceMainteabceWorkOrderArticle, DeviceMainteabceWorkOrderArticleDto>();
        CreateMap<DeviceMainteabceWorkOrderAuditRecord, DeviceMainteabceWorkOrderAuditRecordDto>();
        CreateMap<DeviceMainteabceWorkOrderDevice, DeviceMainteabceWorkOrderDeviceDto>();
        CreateMap<DeviceMainteabceWorkOrderWithListData, DeviceMainteabceWorkOrderWithListDataDto>();
        CreateMap<WorkOrderStatisticsData, WorkOrderStatisticsDataDto>();

        CreateMap<DeviceMainteabceGroup, DeviceMainteabceGroupDto>();

        CreateMap<DeviceMainteabcePlan, DeviceMainteabcePlanDto>();
        CreateMap<DeviceMainteabcePlanDevice, DeviceMainteabcePlanDeviceDto>().Ignore(x=> x.DeviceReview);
        // The detail DTO's review, plan and device-with-asset members are all skipped, so only the
        // plan device's own matching members are copied.
        CreateMap<DeviceMainteabcePlanDevice, DeviceMainteabcePlanDeviceWithDetailDto>()
            .Ignore(x=> x.DeviceReview)
            .Ignore(x=> x.DeviceMainteabcePlan)
            .Ignore(x=> x.DeviceWithAsset);
        // Every member listed below stays at its default after mapping, including the names, the
        // asset id and the time range, so a caller must set them before the DTO is complete.
        CreateMap<DeviceMainteabcePlanDevice, FrontendFriendlyDeviceMainteabcePlanDeviceDto>()
            .Ignore(x=> x.AssetId)
            .Ignore(x=> x.DeviceReview)
            .Ignore(x=> x.ManageOrganizationUnitName)
            .Ignore(x=> x.PlaceOfStorageName)
            .Ignore(x=> x.WorkCenterName)
            .Ignore(x=> x.BeginTime)
            .Ignore(x=> x.EndTime)
            .Ignore(x=> x.IsIntegralMaintenance);
        
        // Ignoring Id, TenantId, ExtraProperties, ConcurrencyStamp and the full-audit members
        // means mapping a request onto an existing Supplier leaves its identity, tenant, audit
        // trail and concurrency stamp as they were.
        CreateMap<SupplierCreateDto, Supplier>()
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.Id)
            .Ignore(x => x.TenantId);
        CreateMap<SupplierUpdateDto, Supplier>()
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.Id)
            .Ignore(x => x.TenantId);
        CreateMap<Supplier, SupplierDto>();
        // The supplier lookup uses a nullable Guid id, and its DisplayName is copied from Name.
        CreateMap<Supplier, Shared.LookupDto<Guid?>>().ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => src.Name));

        CreateMap<Device, DeviceDto>();
        // The device create and update maps exclude the same identity, tenant, audit and
        // concurrency members as the supplier maps.
        CreateMap<DeviceCreateDto, Device>().IgnoreFullAuditedObjectProperties().Ignore(x => x.ExtraProperties)
            .Ignore(x => x.ConcurrencyStamp).Ignore(x => x.Id).Ignore(x => x.TenantId);
        CreateMap<DeviceUpdateDto, Device>().IgnoreFullAuditedObjectProperties().Ignore(x => x.ExtraProperties)
            .Ignore(x => x.ConcurrencyStamp).Ignore(x => x.Id).Ignore(x => x.TenantId);
        CreateMap<DeviceCategory, DeviceCategoryDto>();
        // Category inputs follow the same exclusions, so renaming a category through an update
        // cannot change its Id or TenantId.
        CreateMap<DeviceCategoryCreateDto, DeviceCategory>().IgnoreFullAuditedObjectProperties().Ignore(x => x.ExtraProperties)
            .Ignore(x => x.ConcurrencyStamp).Ignore(x => x.Id).Ignore(x => x.TenantId);
        CreateMap<DeviceCategoryUpdateDto, DeviceCategory>().IgnoreFullAuditedObjectProperties().Ignore(x => x.ExtraProperties)
            .Ignore(x => x.ConcurrencyStamp).Ignore(x => x.Id).Ignore(x => x.TenantId);
        CreateMap<DeviceCategory, Shared.LookupDto<Guid?>>().ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => src.Name));
        // SOP checklists: the owner id and the items' attachments are filled by the services.
        CreateMap<ListData, DeviceSopDto>().Ignore(x => x.DeviceId);
        CreateMap<ListDataItem, DeviceSopItemDto>().Ignore(x => x.Attachments);
        CreateMap<ListDataWithDetails, DeviceSopWithDetailDto>();
        CreateMap<ListData, DeviceModelSopDto>().Ignore(x => x.DeviceModelId);
        CreateMap<ListDataItem, DeviceModelSopItemDto>().Ignore(x => x.Attachments);
        CreateMap<ListDataWithDetails, DeviceModelSopWithDetailDto>();

        CreateMap<RiskRank, RiskRankDto>();
        
        CreateMap<DeviceMainteabcePackage,  DeviceMainteabcePackageDto>();
        CreateMap<DeviceMainteabcePackageDevice, DeviceMainteabcePackageDeviceDto>()
            .Ignore(x=>x.DeviceInfos);

        CreateMap<DeviceCheckPlan, DeviceCheckPlanDto>();
        // MemberList.Destination makes configuration validation report any DeviceCheckPlan member
        // that the input does not supply, unlike the MemberList.None maps above.
        CreateMap<CreateUpdateDeviceCheckPlanDto, DeviceCheckPlan>(MemberList.Destination);
        CreateMap<DeviceCheckDetail, DeviceCheckDetailDto>();
        // Check details and check results are held to the same destination-side validation as the
        // check plan.
        CreateMap<CreateUpdateDeviceCheckDetailDto, DeviceCheckDetail>(MemberList.Destination);
        CreateMap<DeviceCheckResult, DeviceCheckResultDto>();
        CreateMap<CreateUpdateDeviceCheckResultDto, DeviceCheckResult>(MemberList.Destination);
        
        CreateMap<DeviceReviewAuditLogging, DeviceReviewAuditLoggingDto>();
        CreateMap<ListOption, ListOptionDto>();
        CreateMap<ListOptionItem, ListOptionItemDto>();
        // EntityType is left at its default on the company list and its items, as are each item's
        // SopObject and SopObjectId.
        CreateMap<CompanyListData, CompanyListDataDto>().Ignore(x=>x.EntityType);
        CreateMap<CompanyListDataItem, CompanyListDataItemDto>()
            .Ignore(x=>x.EntityType)
            .Ignore(x=>x.SopObject)
            .Ignore(x=>x.SopObjectId);
        CreateMap<CompanyListDataWithDetails, CompanyListDataWithDetailsDto>();


        CreateMap<DeviceFaultReview,DeviceFaultReviewDto>();

        CreateMap<FaultEvaluation, FaultEvaluationDto>();
        // Executions and FaultReviewId are never copied from the input, so one mapped request
        // cannot move an evaluation to another review or replace its executions.
        CreateMap<FaultEvaluationCreateOrUpdateDto, FaultEvaluation>().IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.FaultEvaluationExecutions)
            .Ignore(x=> x.ExtraProperties)
            .Ignore(x=>x.ConcurrencyStamp)
            .Ignore(x=>x.Id)
            .Ignore(x=>x.FaultReviewId);
        
        CreateMap<FaultEvaluationExecution,FaultEvaluationExecutionDto>();
        
        
        CreateMap<TodoItem, TodoItemEto>();
    }
}
