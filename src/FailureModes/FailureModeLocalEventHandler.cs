/*
 * Keeps device failure mode link records in step with failure mode changes raised as local
 * entity-change events. A deleted failure mode loses all its links. Otherwise its EntityTypeName
 * picks the target kind. For FailureObject.备件清单, the product tree named in EntityId is read and
 * each asset found by the tree's asset codes is linked. For FailureObject.空间, the Guid held in
 * EntityId is linked. A link is inserted only when none exists for the same target and failure
 * mode, so a repeated event adds no duplicate, and any exception is swallowed inside the handler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Jalrinix;
using Jalrinix.DeviceManagement.Products;
using Am.AssetProperty;
using Am.AssetProperty.Dto;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;
using Volo.Abp.EventBus;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.Guids;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.FailureModes
{
    public class FailureModeLocalEventHandler :
        ILocalEventHandler<EntityChangedEventData<FailureMode>>,
        ITransientDependency
    {
        private readonly IDeviceFailureModeRepository _deviceFailureModeRepository;
        private readonly IProductTreeRepository _productTreeRepository;
        private readonly IAssetPropertyAppService _assetPropertyAppService;


        /// <summary>
        /// Not assigned in the constructor, so it must be set from outside before a link can be
        /// created.
        /// </summary>
        public IGuidGenerator GuidGenerator { get; set; }

        public FailureModeLocalEventHandler(
            IDeviceFailureModeRepository deviceFailureModes,
            IProductTreeRepository productTrees,
IAssetPropertyAppService assetPropertyAppService
            )
        {
            _deviceFailureModeRepository = deviceFailureModes;
            _productTreeRepository = productTrees;
        _assetPropertyAppService = assetPropertyAppService;
        }

        /// <summary>
        /// The deletes and inserts below run in one unit of work; the method is virtual so the
        /// attribute's interception can apply.
        /// </summary>
        [UnitOfWork]
        public virtual async Task HandleEventAsync(EntityChangedEventData<FailureMode> eventData)
        {

            try
            {
                #region 同ws
                // 某些数据的删除比较快，出现这里找不到了，实际上这批数据已经不根具资产或设备了，特意加try-catch

                if (eventData.Entity.IsDeleted)
                {
                    // Removes every link of this failure mode, whatever its target kind, and the
                    // return skips the linking below.
                    await _deviceFailureModeRepository.DeleteAsync(x => x.FailureModeId == eventData.Entity.Id);
                    return;
                }

                // Both EntityId and EntityTypeName must be non-empty; otherwise the event changes
                // nothing.
                if (!eventData.Entity.EntityId.IsNullOrEmpty() && !eventData.Entity.EntityTypeName.IsNullOrEmpty())
                {
                    var objectType = FailureModeEntityTypeHelper.GetFailureObject(eventData.Entity.EntityTypeName);
                    if (objectType == FailureObject.备件清单)
                    {
                        var productTree = await _productTreeRepository.FindAsync(ProductTree.GetIdFromEntityId(eventData.Entity.EntityId));
                        if (productTree.ProductTreeAssets.Any())
                        {
                            foreach (var productTreeAsset in productTree.ProductTreeAssets)
                            {
                                // Assets are looked up by code, and a code with no asset is
                                // skipped.
                                var asset = await _assetPropertyAppService.GetByCodeAsync(productTreeAsset.AssetCode);
                                if (asset != null)
                                {
                                    // Looks up an existing link by target id and failure mode id,
                                    // so only missing links are inserted.
                                    var deviceFailureMode = await _deviceFailureModeRepository.FindAsync(asset.Id, eventData.Entity.Id);

                                    if (deviceFailureMode == null)
                                    {
                                        // The asset's Id becomes the link target, and the tenant
                                        // is copied from the failure mode.
                                        deviceFailureMode = new DeviceFailureMode(GuidGenerator.Create(), asset.Id, eventData.Entity.Id, eventData.Entity.TenantId);
                                        await _deviceFailureModeRepository.InsertAsync(deviceFailureMode);
                                    }
                                }
                            }
                        }
                    }
                    else if (objectType == FailureObject.空间)
                    {
                        // An EntityId that is not a Guid links nothing.
                        if (Guid.TryParse(eventData.Entity.EntityId, out var spotId))
                        {
                            var deviceFailureMode = await _deviceFailureModeRepository.FindAsync(spotId, eventData.Entity.Id);

                            if (deviceFailureMode == null)
                            {
                                deviceFailureMode = new DeviceFailureMode(GuidGenerator.Create(), spotId, eventData.Entity.Id, eventData.Entity.TenantId);
                                await _deviceFailureModeRepository.InsertAsync(deviceFailureMode);
                            }
                        }
                    }
                }

                #endregion
            }
            catch (Exception e )
            {

            }                


        }
    }
}
