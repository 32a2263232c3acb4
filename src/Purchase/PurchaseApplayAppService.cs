/*
 * Turns maintenance work orders into material data for purchasing. GetPurchaseApplayAsync loads
 * each work order that exists, records it as a business reference and takes its first device. It
 * then walks the work order's list-data items, fetches the accessories attached to each item and
 * looks up each accessory code in the product service. Matching products are merged into request
 * lines keyed by product and device. GetWorkOrderItemsAsync makes the same walk for one work order
 * but returns one row per accessory, keeping accessories that have no matching product.
 */
using Jalrinix.DeviceManagement.DeviceAccessories;
using Jalrinix.DeviceManagement.DeviceMainteabces;
using Jalrinix.DeviceManagement.Purchase.Dtos;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.WorkList.ListDefine;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;

namespace Jalrinix.DeviceManagement.Purchase
{
    /// <summary>
    /// 采购申请 API接口实现
    /// </summary>
    [Authorize]
    public class PurchaseApplayAppService : ApplicationService, IPurchaseApplayAppService
    {

        private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrderRepository;
        private readonly IDeviceMainteabceWorkOrderManager _deviceMainteabceWorkOrderManager;
        private readonly IDeviceAccessoryManager _deviceAccessoryManager;
        private readonly IProductsAppService _productAppService;
        private readonly IJsonSerializer _jsonSerializer;
        public PurchaseApplayAppService(
            IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrderRepository,
            IDeviceMainteabceWorkOrderManager deviceMainteabceWorkOrderManager,
            IDeviceAccessoryManager deviceAccessoryManager,
            IProductsAppService productAppService,
            IJsonSerializer jsonSerializer)
        {
            _deviceMainteabceWorkOrderRepository = deviceMainteabceWorkOrderRepository;
            _deviceMainteabceWorkOrderManager = deviceMainteabceWorkOrderManager;
            _deviceAccessoryManager = deviceAccessoryManager;
            _jsonSerializer = jsonSerializer;
            _productAppService = productAppService;
        }

        /// <summary>
        /// 根据维保工单生成采购申请基本数据
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public async Task<CreateUpdatePurchaseApplayDto> GetPurchaseApplayAsync(Guid[] ids)
        {
            // Ids with no work order are skipped, so the method fails only when none of the given
            // ids resolve; duplicate ids load the same work order twice.
            List<DeviceMainteabceWorkOrder> entities = new();
            foreach (var id in ids)
            {
                var entity = await _deviceMainteabceWorkOrderRepository.FindAsync(id);
                if (entity != null)
                {
                    entities.Add(entity);
                }
            }
            if (entities.Count == 0)
            {
                throw new UserFriendlyException("当前查询无数据!");
            }

            List<CreateUpdatePurchaseApplayBusinessDto> orders = new();
            List<CreateUpdatePurchaseApplayItemDto> items = new();
            foreach (var entity in entities)
            {
                // The work order is added to Orders before the device check below, so a work order
                // with no devices still appears as a business reference but adds no item lines.
                orders.Add(new()
                {
                    BusinessId = entity.Id,
                    BusinessNo = entity.Code,
                    BusinessName = entity.WorkOrderName,
                });
                //所属设备，如果有多个则取第一个作为采购申请所属设备
                var devices = entity.Devices.ToList();
                if (devices.Count == 0)
                {
                    continue;
                }
                // Every accessory of this work order is charged to its first device only.
                var device = devices[0];
                var listdata = await _deviceMainteabceWorkOrderManager.GetListDataAsync(entity.Id);
                foreach (var item in listdata.Items)
                {
                    //查询每个保养项目所有物料组件信息
                    var itemAccessories = await _deviceAccessoryManager.GetListAsync(ListDataItem.FullTypeName, item.GetEntityId());
                    if (itemAccessories.Count == 0)
                    {
                        //如果没有则跳过进入下一条
                        continue;
                    }
                    foreach (var acc in itemAccessories)
                    {
                        ProductDto? product = null;
                        //物资编码不为空，根据物资编码查询产品表是否有此物资，如果没有则不添加
                        if (!acc.Code.IsNullOrEmpty())
                        {
                            // Only the first product with this code is used. An accessory with an
                            // empty code, or with a code no product matches, leaves product null
                            // and is dropped from the request.
                            product = (await _productAppService.GetListAsync(new()
                            {
                                ProductCode = acc.Code,
                                SkipCount = 0,
                                MaxResultCount = 1
                            })).Items.FirstOrDefault()?.Product;
                        }
                        if (product == null)
                        {
                            continue;
                        }
                        // Lines merge on product and device together, so the same product used for
                        // two devices gives two lines. Example: two items each need 3 of a product
                        // priced 5 on one device; this gives one line with ApplayNumber 6 and
                        // TotalAmount 30.
                        CreateUpdatePurchaseApplayItemDto? purchaseApply = items.FirstOrDefault(s => s.ProductId == product.Id && s.DeviceId == device.DeviceId);
                        if (purchaseApply == null)
                        {
                            //向item集合添加新的item
                            items.Add(new()
                            {
                                ProductId = product.Id,
                                ProductNo = product.ProductCode,
                                ProductName = product.Name,
                                ProductSpec = product.Specification,
                                ApplayNumber = acc.Count,
                                ProductPrice = product.Price ?? 0,
                                TotalAmount = acc.Count * (product.Price ?? 0),
                                DeviceId = device.DeviceId,
                                DeviceNo = device.DeviceCode,
                                DeviceName = device.DeviceName
                            });

                        }
                        else
                        {
                            //累加原有数据
                            purchaseApply.ApplayNumber += acc.Count;
                            // A product with no price counts as 0, so its quantity still adds up
                            // while the amount stays the same.
                            purchaseApply.TotalAmount += acc.Count * (product.Price ?? 0);
                        }
                    }
                }
            }

            // The draft has a fixed name, business type 2, status 0 and the urgency shown, is
            // planned for the local current time, and takes its department from the first work
            // order found.
            return new()
            {
                ApplayName = "计划维保-物料采购申请",
                BusinessType = 2,
                PlanUseTime = DateTime.Now,
                DepartmentId = entities[0].OrganizationUnitId,
                UrgencyLevel = "普通",
                Status = 0,
                Orders = orders,
                Items = items,
            };

        }

        /// <summary>
        /// 获取维保工单物料清单
        /// </summary>
        /// <param name="id">维保工单ID</param>
        /// <returns></returns>
        public async Task<List<WorkOrderItemDto>> GetWorkOrderItemsAsync(Guid id)
        {
            // An unknown id raises EntityNotFoundException.
            var entity = await _deviceMainteabceWorkOrderRepository.GetAsync(id);

            // The list data is read by the loaded entity's id, so this runs only after GetAsync
            // has confirmed the work order exists.
            var listdata = await _deviceMainteabceWorkOrderManager.GetListDataAsync(entity.Id);

            List<WorkOrderItemDto> dtos = new();

            foreach (var item in listdata.Items)
            {
                //查询每个保养项目所有物料组件信息
                var itemAccessories = await _deviceAccessoryManager.GetListAsync(ListDataItem.FullTypeName, item.GetEntityId());
                if (itemAccessories.Count == 0)
                {
                    //如果没有则跳过进入下一条
                    continue;
                }
                // Unlike the purchase draft, nothing is merged or dropped here: each accessory
                // becomes its own row, even when two rows name the same product.
                foreach (var acc in itemAccessories)
                {
                    ProductDto? product = null;
                    //物资编码不为空，根据物资编码查询产品表是否有此物资
                    if (!acc.Code.IsNullOrEmpty())
                    {


                        // When no product matches, the row falls back to the accessory's own code,
                        // name and specification, with a null ProductId and price 0.
                        product = (await _productAppService.GetListAsync(new()
                        {
                            ProductCode = acc.Code,
                            SkipCount = 0,
                            MaxResultCount = 1
                        })).Items.FirstOrDefault()?.Product;
                    }

                    //向item集合添加新的item
                    dtos.Add(new()
                    {
                        ProductId = product?.Id,
                        ProductNo = product == null ? acc.Code : product.ProductCode,
                        ProductName = product == null ? acc.Name : product.Name,
                        ProductSpec = product == null ? acc.Specification : product.Specification,
                        ProductNumber = acc.Count,
                        ProductPrice = product == null ? 0 : (product.Price ?? 0)
                    });
                }
            }

            return dtos;
        }
    }
}
