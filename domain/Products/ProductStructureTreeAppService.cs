/*
 * Implements the product-structure service on this module's own product trees. A device is tied to
 * a tree through its asset code: FindNodeAsync looks the device up and asks for the node that code
 * is bound to. From that node the service either returns DTOs or gathers the ids of devices whose
 * assets are bound anywhere in the subtree. ToDtoAsync works out each node's depth by walking up
 * to the root.
 */
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.ProductStructureManagement.ProductStructures;
using Jalrinix.ProductStructureManagement.ProductStructures.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.DeviceManagement.Products;

/// <summary>The product-structure service over the own product trees: a device's tree is the node its asset code is bound to.</summary>
[ExposeServices(typeof(IProductTreeAppService))]
public class ProductStructureTreeAppService : IProductTreeAppService, ITransientDependency
{
    private readonly IProductTreeRepository _productTreeRepository;
    private readonly IRepository<Device, Guid> _deviceRepository;

    public ProductStructureTreeAppService(IProductTreeRepository productTreeRepository, IRepository<Device, Guid> deviceRepository)
    {
        _productTreeRepository = productTreeRepository;
        _deviceRepository = deviceRepository;
    }

    public async Task<ProductTreeDto> GetTreeByProductTypeAsync(ProductType productType, Guid deviceId, bool recursive, bool includeDetails)
    {
        var node = await FindNodeAsync(deviceId);
        // Null when the device is unknown, has no asset code, or its code is bound to no node.
        return node == null ? null : await ToDtoAsync(node);
    }

    public async Task<List<Guid>> GetDeviceIdsAsync(Guid deviceId)
    {
        var node = await FindNodeAsync(deviceId);
        if (node == null)
        {
            // A device with no node still yields itself, so callers always get at least the device
            // id.
            return new List<Guid> { deviceId };
        }
        var codes = (await _productTreeRepository.GetWithChildrenAsync(node.Id)).SelectMany(x => x.ProductTreeAssets).Select(x => x.AssetCode).ToList();
        var ids = (await _deviceRepository.GetListAsync(x => codes.Contains(x.AssetCode))).Select(x => x.Id).ToList();
        // deviceId is put first only when it is not already among the matches; otherwise the
        // repository's order is kept. Example: codes matching devices X and Y for device Z give
        // [Z, X, Y].
        return ids.Contains(deviceId) ? ids : ids.Prepend(deviceId).ToList();
    }

    public async Task<ProductTreeDto> GetAsync(Guid id) => await ToDtoAsync(await _productTreeRepository.GetAsync(id));

    public async Task<ListResultDto<ProductTreeDto>> GetTreesByParentNodeAsync(GetTreesByParentNodeRequestDto input)
    {
        // GetWithChildrenAsync lists the parent first, so Skip(1) leaves only its descendants.
        var nodes = input.Recursive
            ? (await _productTreeRepository.GetWithChildrenAsync(input.ParentNodeId)).Skip(1).ToList()
            : await _productTreeRepository.GetListByParentIdAsync(input.ParentNodeId);
        var dtos = new List<ProductTreeDto>();
        foreach (var node in nodes)
        {
            dtos.Add(await ToDtoAsync(node));
        }
        return new ListResultDto<ProductTreeDto>(dtos);
    }

    private async Task<ProductTree> FindNodeAsync(Guid deviceId)
    {
        var device = await _deviceRepository.FindAsync(deviceId);
        return string.IsNullOrEmpty(device?.AssetCode) ? null : await _productTreeRepository.FindByDeviceAsync(device.AssetCode);
    }

    private async Task<ProductTreeDto> ToDtoAsync(ProductTree node)
    {
        // Depth counts from 1 at the root, with one query per ancestor: a grandchild of the root
        // walks up two parents and gets 3.
        var level = 1;
        for (var parentId = node.ParentId; parentId.HasValue; level++)
        {
            parentId = (await _productTreeRepository.GetAsync(parentId.Value)).ParentId;
        }
        return new ProductTreeDto { Id = node.Id, NodeName = node.NodeName, Level = level };
    }
}
