/*
 * Declares the contracts for product templates and product tree templates; inheriting
 * IApplicationService marks both as ABP application services. The template service offers create,
 * update, delete, single and by-id-list reads, paged listing, and CreateInstanceAsync, which takes
 * a template id together with a CreateProductInstanceDto. The tree-template service manages tree
 * nodes and the SOP lists attached to them. Each SOP is addressed by the pair of tree template id
 * and list data id, and each SOP item by a third id, the list data item id.
 */
using Jalrinix.DeviceManagement.ProductTemplates.Dtos;
using Jalrinix.DeviceManagement.Shared;
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.ProductTemplates;

public interface IProductTemplateAppService : IApplicationService
{
    Task<ProductTemplateDto> CreateAsync(CreateProductTemplateDto input);
    Task<ProductTemplateDto> UpdateAsync(Guid id, UpdateProductTemplateDto input);
    Task DeleteAsync(Guid id);
    Task<ProductTemplateDto> GetAsync(Guid id);
    Task<ListResultDto<ProductTemplateDto>> GetByIdsAsync(List<Guid> ids);
    Task<PagedResultDto<ProductTemplateDto>> GetListAsync(GetProductTemplateInput input);
    Task CreateInstanceAsync(Guid id, CreateProductInstanceDto input);
}

public interface IProductTreeTemplateAppService : IApplicationService
{
    Task<ProductTreeTemplateDto> CreateAsync(CreateProductTreeTemplateDto input);
    /// <summary>
    /// Update takes the create DTO, so every field accepted at creation can also be changed here.
    /// </summary>
    Task<ProductTreeTemplateDto> UpdateAsync(Guid id, CreateProductTreeTemplateDto input);
    Task DeleteAsync(Guid id);
    Task<ProductTreeTemplateDto> GetAsync(Guid id);
    Task<ProductTreeTemplateChildrenDto> GetListAllAsync(Guid productTreeTemplateId);
    Task<ProductTreeTemplateSopWithDetailDto> CreateSopAsync(CreateProductTreeTemplateSopDto input);
    Task<ListResultDto<ProductTreeTemplateSopWithDetailDto>> GetSopsAsync(GetProductTreeTemplateSopInput input);
    Task<ProductTreeTemplateSopWithDetailDto> GetSopAsync(Guid treeTemplateId, Guid listDataId);
    /// <summary>
    /// Unlike the other SOP calls, this takes no tree template id; it pages over list data using
    /// only the shared filter request.
    /// </summary>
    Task<PagedResultDto<ListDataWithDetailsDto>> GetUnoccupiedSopsAsync(FilterPagedRequestDto input);
    Task UpdateSopAsync(ProductTreeTemplateSopDto input);
    Task UpdateSopItemAsync(Guid treeTemplateId, Guid listDataId, CreateProductTreeTemplateSopItemDto input);
    Task AddSopItemAsync(Guid treeTemplateId, Guid listDataId, CreateProductTreeTemplateSopItemDto input);
    Task RemoveSopAsync(Guid treeTemplateId, Guid listDataId);
    Task RemoveSopItemAsync(Guid treeTemplateId, Guid listDataId, Guid listDataItemId);
    Task BindSopAsync(Guid treeTemplateId, Guid listDataId);
}
