/*
 * Defines product template DTOs, the product tree template DTOs they point at, and each tree
 * node's SOP checklist. Templates are read with ProductTemplateDto and written with update and
 * create DTOs, the create one adding ManufacturerId. Tree nodes link to parents through ParentId
 * and can be read with children nested. The SOP item DTOs reuse the product tree ones unchanged.
 */
using AutoMapper.Configuration.Annotations;
using Jalrinix.DeviceManagement.Products.Dtos;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.DeviceManagement.ProductTemplates.Dtos;

public class ProductTemplateDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
    public string ProductNumber { get; set; }
    public string ProductVersion { get; set; }
    public string PositionNumber { get; set; }
    public string ProductType { get; set; }
    /// <summary>
    /// A required Guid, while manufacturer and category are optional.
    /// </summary>
    public Guid ProductTreeTemplateId { get; set; }
    public Guid? ManufacturerId { get; set; }
    public Guid? ProductCategoryId { get; set; }
}

public class UpdateProductTemplateDto
{
    public string ProductName { get; set; }
    public string ProductNumber { get; set; }
    public string ProductVersion { get; set; }
    public string PositionNumber { get; set; }
    public string ProductType { get; set; }
    public Guid? ProductCategoryId { get; set; }
}

public class CreateProductTemplateDto : UpdateProductTemplateDto
{
    /// <summary>
    /// ManufacturerId exists only on create, so UpdateProductTemplateDto cannot change it.
    /// </summary>
    public Guid? ManufacturerId { get; set; }
}

public class CreateProductInstanceDto
{
    public int Number { get; set; }
}

/// <summary>
/// Pages without sorting, since it extends PagedResultRequestDto rather than the sorted variant.
/// </summary>
public class GetProductTemplateInput : PagedResultRequestDto
{
    public string Filter { get; set; }
}

public class ProductTreeTemplateDto : EntityDto<Guid>
{
    public string NodeName { get; set; }
    public string Function { get; set; }
    public string PositionNumber { get; set; }
    public int NodeNumber { get; set; }
    public string Level { get; set; }
    public string Profession { get; set; }
    public string DeviceSpecAskFor { get; set; }
    public string Code { get; set; }
    public int SortNum { get; set; }
    public Guid? ParentId { get; set; }
    public Guid? ManufacturerId { get; set; }
}

public class ProductTreeTemplateChildrenDto : ProductTreeTemplateDto
{
    /// <summary>
    /// AutoMapper's Ignore attribute leaves Children unmapped, so it keeps its empty initial list
    /// until code adds to it.
    /// </summary>
    [Ignore]
    public List<ProductTreeTemplateChildrenDto> Children { get; set; } = new();
}

public class CreateProductTreeTemplateDto
{
    public string NodeName { get; set; }
    public string Function { get; set; }
    public string PositionNumber { get; set; }
    public int NodeNumber { get; set; }
    public string Level { get; set; }
    public string Profession { get; set; }
    public string DeviceSpecAskFor { get; set; }
    public int SortNum { get; set; }
    public Guid? ParentId { get; set; }
    public Guid? ManufacturerId { get; set; }
    /// <summary>
    /// Create carries optional device versions and no Code, which only the read DTO has.
    /// </summary>
    public List<OptionalDeviceVersionDto> OptionalDeviceVersionDtos { get; set; }
}

public class ProductTreeTemplateSopDto
{
    public Guid? Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Ignored by AutoMapper, so this id is not filled by mapping and stays Guid.Empty unless set
    /// directly.
    /// </summary>
    [Ignore]
    public Guid ProductTreeTemplateId { get; set; }
}

public class ProductTreeTemplateSopItemDto : ProductTreeSopItemDto
{
}

public class ProductTreeTemplateSopWithDetailDto
{
    /// <summary>
    /// No initializer, unlike Items, so this is null unless set.
    /// </summary>
    public ProductTreeTemplateSopDto List { get; set; }
    public List<ProductTreeTemplateSopItemDto> Items { get; set; } = new();
}

public class CreateProductTreeTemplateSopItemDto : CreateProductTreeSopItemDto
{
}

public class CreateProductTreeTemplateSopDto
{
    public ProductTreeTemplateSopDto List { get; set; }
    public List<CreateProductTreeTemplateSopItemDto> Items { get; set; }
}

public class GetProductTreeTemplateSopInput
{
    public Guid ProductTreeTemplateId { get; set; }
    public string Filter { get; set; }
}
