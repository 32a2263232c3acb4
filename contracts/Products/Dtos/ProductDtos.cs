/*
 * Defines the data shapes for products, product tree nodes, node SOP lists, product categories and
 * product levels. Read DTOs derive from EntityDto<Guid> and so carry an Id. List inputs derive
 * from ABP paging requests and add filter fields. Members marked with AutoMapper's [Ignore] are
 * skipped by attribute-aware mapping, so code has to fill them after mapping. Create DTOs for tree
 * nodes, categories and levels reuse or extend the update shapes, so both operations accept the
 * same fields.
 */
using AutoMapper.Configuration.Annotations;
using Jalrinix.AttachmentManagement.Attachments;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.Products.Dtos;

public class ProductDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
    public Guid? ProductTemplateId { get; set; }
    public Guid? TreeId { get; set; }
    /// <summary>The template changes the product lacks; set by the caller.</summary>
    [Ignore]
    public List<ProductUpdateState> ProductUpdateStates { get; set; }
    /// <summary>
    /// [Ignore] keeps mapping from setting this flag, so it stays false unless code assigns it.
    /// </summary>
    [Ignore]
    public bool IsUpdate { get; set; }
}

public class GetProductListInput : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public string PositionNumber { get; set; }
    public Guid? ProductTemplateId { get; set; }
    public string DeviceCode { get; set; }
}

/// <summary>
/// Pairs one product with the ProductUpdateState action to apply when its tree is synced.
/// </summary>
public class SyncProductTreeDto
{
    public Guid ProductId { get; set; }
    public ProductUpdateState Action { get; set; }
}

public class UpdateProductDto
{
    public string ProductName { get; set; }
}

public class OptionalDeviceVersionDto
{
    public string DeviceName { get; set; }
    public string DeviceBrand { get; set; }
    public string DeviceVersion { get; set; }
}

public class ProductTreeDto : EntityDto<Guid>
{
    public string NodeName { get; set; }
    public Guid? ParentId { get; set; }
    public string Code { get; set; }
    public string ProductNumber { get; set; }
    public string PositionNumber { get; set; }
    public Guid? ProductCategoryId { get; set; }
    public Guid? FromProductTreeId { get; set; }
    /// <summary>
    /// A node can hold several asset codes; BindAssetCodeDto adds or removes one code at a time.
    /// </summary>
    public List<string> AssetCodes { get; set; }
    public List<OptionalDeviceVersionDto> OptionalDeviceVersions { get; set; }
}

public class ProductTreeChildrenDto : ProductTreeDto
{
    /// <summary>
    /// Excluded from mapping, so a mapped node starts with an empty list and its children have to
    /// be added by code.
    /// </summary>
    [Ignore]
    public List<ProductTreeChildrenDto> Children { get; set; } = new();
}

public class GetProductTreeInput : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public string PositionNumber { get; set; }
}

public class UpdateProductTreeDto
{
    public string NodeName { get; set; }
    public string ProductNumber { get; set; }
    public string PositionNumber { get; set; }
    public Guid? ProductCategoryId { get; set; }
    /// <summary>
    /// This list is named OptionalDeviceVersionDtos, while the matching list on ProductTreeDto is
    /// named OptionalDeviceVersions.
    /// </summary>
    public List<OptionalDeviceVersionDto> OptionalDeviceVersionDtos { get; set; }
}

/// <summary>
/// Adds ParentId to the update fields; it is nullable, so a node can be created without a parent.
/// </summary>
public class CreateProductTreeDto : UpdateProductTreeDto
{
    public Guid? ParentId { get; set; }
}

public class BindAssetCodeDto
{
    public string AssetCode { get; set; }
}

public class CreateProductTreeExtendPropertyDto
{
    public string FieldName { get; set; }
    public string DisplayName { get; set; }
}

public class ProductTreeSopDto
{
    /// <summary>
    /// Nullable, so the same shape can describe a SOP list that has no id yet.
    /// </summary>
    public Guid? Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Excluded from mapping, so the owning node id must be set separately.
    /// </summary>
    [Ignore]
    public Guid ProductTreeId { get; set; }
}

public class ProductTreeSopItemDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Sort { get; set; }
    /// <summary>
    /// Starts as an empty list and is excluded from mapping; attachments are attached by code after
    /// mapping.
    /// </summary>
    [Ignore]
    public List<AttachmentDto> Attachments { get; set; } = new();
}

public class ProductTreeSopWithDetailDto
{
    public ProductTreeSopDto List { get; set; }
    /// <summary>
    /// Starts as an empty list, so a SOP list without items yields an empty Items rather than null.
    /// </summary>
    public List<ProductTreeSopItemDto> Items { get; set; } = new();
}

public class CreateProductTreeSopItemDto
{
    /// <summary>Set to edit an existing item.</summary>
    public Guid? ListDataItemId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Sort { get; set; }
    /// <summary>
    /// Takes the attachment creation shape, not the read shape used by ProductTreeSopItemDto.
    /// </summary>
    public List<CreateAttachmentDto> Attachments { get; set; }
}

public class CreateProductTreeSopDto
{
    public ProductTreeSopDto List { get; set; }
    public List<CreateProductTreeSopItemDto> Items { get; set; }
}

public class GetProductTreeSopInput
{
    public Guid ProductTreeId { get; set; }
    public string Filter { get; set; }
}

public class GetSopsByTreeIdRequestDto
{
    public List<Guid> TreeIds { get; set; }
}

public class ProductCategoryDto : EntityDto<Guid>
{
    public string Name { get; set; }
    public DateTime CreationTime { get; set; }
}

public class CreateProductCategoryDto
{
    public string Name { get; set; }
}

/// <summary>
/// Has no members of its own; it gives the update call its own parameter type with the same fields
/// as create.
/// </summary>
public class UpdateProductCategoryDto : CreateProductCategoryDto
{
}

public class GetProductCategoryInput : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
}

public class ProductLevelDto : EntityDto<Guid>
{
    public string Name { get; set; }
}

public class CreateProductLevelDto
{
    public string Name { get; set; }
}

/// <summary>
/// Derives from PagedResultRequestDto, so level lists page but take no sorting, unlike category and
/// product lists.
/// </summary>
public class GetProductLevelInput : PagedResultRequestDto
{
    public string Filter { get; set; }
}
