/*
 * Implements IWorkListProvider by assembling CompanyListDataWithDetails from remote application
 * services. The ABP Dependency attribute with ReplaceServices makes it replace other
 * IWorkListProvider registrations. The device lookups first resolve the device through the product
 * tree service, then take the matching list from the SOP service. The plain lookup and the
 * attachment lookup go through the company list data service instead. Every result is rebuilt as
 * new entities stamped with CurrentTenant.Id, so CurrentTenant must be injected before any method
 * runs.
 */
using Jalrinix.WorkList.CompanyListDatas;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using Jalrinix.WorkList.Sops;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Jalrinix.WorkList.CompanyListDatas.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Json;
using Volo.Abp.Http.Client;
using Volo.Abp.MultiTenancy;
using Jalrinix.WorkList.Sops.Dtos;
using Jalrinix.ProductStructureManagement.ProductStructures;
using Jalrinix.ProductStructureManagement.ProductStructures.Dtos;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.DeviceMainteabces.Sops;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.WorkLists
{
    /// <summary>
    /// 数据提供程序
    /// </summary>
    [Dependency(ReplaceServices = true)]
    public class RemoteWorkListProvider : IWorkListProvider, ITransientDependency
    {
        /// <summary>
        /// 当前租户
        /// </summary>
        public ICurrentTenant CurrentTenant { get; set; }

        /// <summary>
        /// Json序列化
        /// </summary>
        public IJsonSerializer JsonSerializer { get; set; }

        /// <summary>
        /// Supplies list headers, their items and the items' attachments to GetListData(Guid) and
        /// GetAttachmentsAsync.
        /// </summary>
        private readonly Jalrinix.WorkList.CompanyListDatas.ICompanyListDataAppService _companyListDataAppService;
        private readonly Jalrinix.WorkList.CompanyListDatas.ICompanyListDataItemAppService _companyListDataItemAppService;
        /// <summary>
        /// Returns the SOP lists that match a source list id and a device id string.
        /// </summary>
        private readonly ISopAppService _sopAppService;
        /// <summary>
        /// Turns a device id into its product tree node; a null node ends the device lookups early.
        /// </summary>
        private readonly IProductTreeAppService _productTreeAppService;
        /// <summary>
        /// 日志
        /// </summary>
        public ILogger<RemoteWorkListProvider> Logger { get; set; }
        /// <summary>
        /// 配置
        /// </summary>
        /// <param name="jsonSerializer"></param>
        /// <param name="companyListDataAppService"></param>
        /// <param name="companyListDataItemAppService"></param>
        /// <param name="sopAppService"></param>
        /// <param name="productTreeAppService"></param>
        public RemoteWorkListProvider(
            IJsonSerializer jsonSerializer,
            Jalrinix.WorkList.CompanyListDatas.ICompanyListDataAppService companyListDataAppService,
            Jalrinix.WorkList.CompanyListDatas.ICompanyListDataItemAppService companyListDataItemAppService,
            ISopAppService sopAppService,
            IProductTreeAppService productTreeAppService)
        {
            // Starts as a no-op logger so log calls work even if property injection never sets a
            // real one.
            Logger = NullLogger<RemoteWorkListProvider>.Instance;
            JsonSerializer = jsonSerializer;
            _companyListDataAppService = companyListDataAppService;
            _companyListDataItemAppService = companyListDataItemAppService;
            _sopAppService = sopAppService;
            _productTreeAppService = productTreeAppService;
        }

        /// <summary>
        /// 克隆数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<CompanyListDataWithDetails> GetListData(Guid id, Guid deviceId)
        {

            // Only a null tree counts as no device; the node's own Id, not the deviceId argument,
            // is what the SOP query below receives, as a string.
            var device = await _productTreeAppService.GetTreeByProductTypeAsync(ProductType.Device, deviceId, false, false);

            if (device == null) return null;

            // When several SOP lists match, only the first is used; no match gives null, which
            // makes the method return null.
            var detail = (await _sopAppService.GetListBySourceDataAsync(id, device.Id.ToString())).FirstOrDefault();

            if (detail == null) return null;

            var list = detail.List;
            var items = detail.Items;

            var result = new CompanyListDataWithDetails();
            // The header takes the requested id rather than the SOP list's id, fixes the fourth
            // constructor argument to true and uses the current tenant; asking for list A on
            // device D yields a list with Id A whose content comes from D's SOP list.
            result.List = new CompanyListData(id, list.Name, list.BusinessName, true, list.Description, list.SourceListDataId, list.SourceListType, list.CategoryId, CurrentTenant.Id);

            // Select is not materialized, so this projection runs each time Items is enumerated
            // and reads CurrentTenant.Id at that moment.
            result.Items = items.Select(x =>

            {
                // Items keep their own Id and CompanyListDataId values, and the last two
                // constructor arguments are always empty strings.
                return new CompanyListDataItem(x.Id, x.CompanyListDataId, x.Group, x.Name, x.Description, x.Sort, CurrentTenant.Id, "", "");
            });

            return result;
        }

        /// <summary>
        /// 验证数据源
        /// </summary>
        /// <param name="listDataItemId"></param>
        /// <returns></returns>
        public async Task<bool> CheckItemAsync(Guid listDataId, Guid listDataItemId)
        {
            // Reports every item as valid whatever the ids; no service is consulted.
            return true;
        }

        /// <summary>
        /// 克隆数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<CompanyListDataWithDetails> GetListData(Guid id)
        {
            // Header and items come from two separate calls, and neither result is checked for
            // null before use.
            var listData = await _companyListDataAppService.GetAsync(id);

            var items = await _companyListDataAppService.GetItemsAsync(id);

            var result = new CompanyListDataWithDetails();
            result.List = new CompanyListData(id, listData.Name, listData.BusinessName, true, listData.Description, listData.SourceListDataId, listData.SourceListType, listData.CategoryId, CurrentTenant.Id);

            // Items are read from the service result's Items property and mapped as in the device
            // lookups.
            result.Items = items.Items.Select(x =>

            {
                return new CompanyListDataItem(x.Id, x.CompanyListDataId, x.Group, x.Name, x.Description, x.Sort, CurrentTenant.Id, "", "");
            });

            return result;
        }

        /// <summary>
        /// 克隆数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<CompanyListDataWithDetails> GetListDataByDevice(Guid sourceListDataId, Guid deviceId)
        {

            var device = await _productTreeAppService.GetTreeByProductTypeAsync(ProductType.Device, deviceId, false, false);

            if (device == null) return null;

            var datas = (await _sopAppService.GetListBySourceDataAsync(sourceListDataId, device.Id.ToString()));

            // Unlike GetListData(Guid, Guid), this checks the whole collection with ABP's
            // IsNullOrEmpty first, so a null collection also returns null.
            if (datas.IsNullOrEmpty()) return null;
            var detail = datas.FirstOrDefault();

            var list = detail.List;
            var items = detail.Items;

            var result = new CompanyListDataWithDetails();
            // The header id is sourceListDataId, with the same true flag and tenant stamping as
            // the other mappings.
            result.List = new CompanyListData(sourceListDataId, list.Name, list.BusinessName, true, list.Description, list.SourceListDataId, list.SourceListType, list.CategoryId, CurrentTenant.Id);

            result.Items = items.Select(x =>

            {
                return new CompanyListDataItem(x.Id, x.CompanyListDataId, x.Group, x.Name, x.Description, x.Sort, CurrentTenant.Id, "", "");
            });

            return result;
        }

        /// <summary>
        /// 获取附件
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<List<Attachment>> GetAttachmentsAsync(CompanyListDataItem item)
        {
            // Loads every item of the owning list and then scans them for item.Id, so the cost
            // grows with the list's size.
            var result = await _companyListDataAppService.GetItemsAsync(item.CompanyListDataId);

            var find = result.Items.FirstOrDefault(x => x.Id == item.Id);

            // Returns null rather than an empty list when no item matches; otherwise each
            // attachment becomes an Attachment in the same order, tagged with the current tenant.
            return find?.Attachments.Select(x=>new Attachment(x.Id,x.FileToken,x.FileName,x.FileType,x.FileSize,x.SortNum,CurrentTenant.Id)).ToList();
        }
    }
}
