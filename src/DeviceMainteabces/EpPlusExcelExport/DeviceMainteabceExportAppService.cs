/*
 * Builds an Excel export for one maintenance package and returns it as a FileDto. It loads the
 * package and all of its work orders, then fills one PmExportModel. The model gets header text and
 * the SOP list from the package's maintenance definition, plus one PmOrder per package device. For
 * a device whose state has moved past 未执行 and is not voided, the matching work order adds result
 * rows, attachment links, spare parts, the audit trail, the executor and the date ranges. The
 * finished model goes to the EpPlus exporter, which produces the file.
 */
using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packages;
using Jalrinix.DeviceManagement.DeviceMainteabces.Packagess;
using Jalrinix.WorkList.ListDefine;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.Users;
using Volo.Abp.Data;
using Volo.Abp.Timing;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.EpPlusExcelExport;

public class DeviceMainteabceExportAppService : DeviceManagementAppService, IDeviceMainteabceExportAppService
{
    private readonly IEpPlusPmPkgExcelExporter _epPlusPmPkgExcelExporter;
    private readonly IDeviceMainteabceManager _deviceMainteabceManager;
    private readonly IDeviceMainteabceRepository _deviceMainteabceRepository;
    private readonly IDeviceMainteabceWorkOrderRepository _deviceMainteabceWorkOrderRepository;
    private readonly IDeviceMainteabceWorkOrderManager _deviceMainteabceWorkOrderManager;
    private readonly IDeviceMainteabcePackageRepository _deviceMainteabcePackagesRepository;
    private readonly IDeviceMainteabceWorkOrderResultRepository _deviceMainteabceWorkOrderResultsRepository;
    private readonly IDeviceMainteabceWorkOrderResultManager _deviceMainteabceWorkOrderResultManager;
    private readonly IHdUserAppService _hdUserAppService;
    private readonly IConfiguration _configuration;

    public DeviceMainteabceExportAppService(
        IEpPlusPmPkgExcelExporter epPlusPmPkgExcelExporter,
        IDeviceMainteabceManager deviceMainteabceManager,
        IDeviceMainteabceRepository deviceMainteabceRepository,
        IDeviceMainteabceWorkOrderRepository deviceMainteabceWorkOrderRepository,
        IDeviceMainteabceWorkOrderManager deviceMainteabceWorkOrderManager,
        IDeviceMainteabcePackageRepository deviceMainteabcePackagesRepository,
        IDeviceMainteabceWorkOrderResultRepository deviceMainteabceWorkOrderResults,
        IDeviceMainteabceWorkOrderResultManager deviceMainteabceWorkOrderResultManager,
        IHdUserAppService hdUserAppService,
        IConfiguration configuration)
    {
        _epPlusPmPkgExcelExporter = epPlusPmPkgExcelExporter;
        _deviceMainteabceManager = deviceMainteabceManager;
        _deviceMainteabceRepository = deviceMainteabceRepository;
        _deviceMainteabceWorkOrderRepository = deviceMainteabceWorkOrderRepository;
        _deviceMainteabceWorkOrderManager = deviceMainteabceWorkOrderManager;
        _deviceMainteabcePackagesRepository = deviceMainteabcePackagesRepository;
        _deviceMainteabceWorkOrderResultsRepository = deviceMainteabceWorkOrderResults;
        _deviceMainteabceWorkOrderResultManager = deviceMainteabceWorkOrderResultManager;
        _hdUserAppService = hdUserAppService;
        _configuration = configuration;
    }

    public async Task<FileDto> ExportToExcelAsync(Guid packageId)
    {
        // Everything read below is collected into this one model, which is handed to the exporter
        // only at the end.
        var result = new PmExportModel();
        // 获取下发工单
        var pmPackage = await _deviceMainteabcePackagesRepository.GetAsync(packageId);

        // Every work order of the package is fetched once here; each device is later matched to
        // its order in memory by device id, not queried one by one.
        var orders = await _deviceMainteabceWorkOrderRepository.GetListByPackageAsync(packageId);

        result.PmName = pmPackage.Mainteabce.Name;
        // Gives a range in the form yyyy/MM/dd-yyyy/MM/dd, built from the package's own begin and
        // end, not from any work order.
        result.PlanTime = $"{pmPackage.BeginTime:yyyy/MM/dd}-{pmPackage.EndTime:yyyy/MM/dd}";
        // PmName and PmPkgName both take the definition's Name; the export code and remark also
        // come from the definition.
        result.ExportCode = pmPackage.Mainteabce.Code;
        result.PmPkgName = pmPackage.Mainteabce.Name;
        result.PmPkgRemark = pmPackage.Mainteabce.Description;
        result.PmSops = new List<PmSop>();
        // The definition's SOP items are used twice: once as the header SOP list, and again as the
        // default rows of each order block.
        var sops = await _deviceMainteabceManager.GetListDataAsync(pmPackage.Mainteabce.Id);
        foreach (var item in sops.Items)
        {
            result.PmSops.Add(new PmSop()
            {
                SopName = item.Name,
                SopRemark = item.Description
            });
        }

        result.PmOrders = new List<PmOrder>();
        // Every device in the package gets a PmOrder row whatever its state, so the sheet lists
        // all devices in package order.
        foreach (var pmPkgDevice in pmPackage.Devices)
        {
            // The name comes from the first definition detail whose DeviceId matches this device.
            var pmOrder = new PmOrder()
            {
                Name = pmPackage.Mainteabce.Details.Where(x => x.DeviceId == pmPkgDevice.DeviceId).FirstOrDefault()
                    .DeviceName,
                Status = pmPkgDevice.State switch
                {
                    DeviceMainteabcePackageState.未下发 => "未下发",
                    DeviceMainteabcePackageState.未执行 => "未下发",
                    DeviceMainteabcePackageState.执行中 => "执行中",
                    DeviceMainteabcePackageState.执行完成 => "执行完成",
                    DeviceMainteabcePackageState.已审核 => "已审核",
                    _ => "已作废"
                }
            };
            // The row is added before it is filled in, and the assignments further down change
            // this same instance, which is already in the list.
            result.PmOrders.Add(pmOrder);
            // Only devices past 未执行 and not voided get an order block; the others keep a status
            // row. This comparison depends on the enum's numeric order.
            if (pmPkgDevice.State > DeviceMainteabcePackageState.未执行 && pmPkgDevice.State != DeviceMainteabcePackageState.已作废)
            {
                // Takes the first work order whose device list contains this device; if several
                // orders list it, only that first one is exported.
                var order =
                    orders.FirstOrDefault(x => x.Devices.Any(y => y.DeviceId == pmPkgDevice.DeviceId));
                // Default rows hold one entry per SOP, with only a name and an empty link list;
                // they survive only when the order has no results.
                var orderSops = new List<OrderSop>();
                foreach (var sop in sops.Items)
                {
                    orderSops.Add(new OrderSop()
                    {
                        Name = sop.Name,
                        Links = new List<string>()
                    });
                }

                var orderSpareParts = new List<OrderSparePart>();

                var listDataWithDetails = await _deviceMainteabceWorkOrderManager.GetListDataAsync(order.Id);

                // If the order has at least one result, the defaults are dropped and rows are
                // built only from the results. An order with results therefore shows only the
                // items that have results.
                var results = await _deviceMainteabceWorkOrderResultsRepository.GetListAsync(order.Id);
                if (results.Count >= 1)
                {
                    orderSops.Clear();
                }
                foreach (var item in results)
                {
                    var links = new List<string>();
                    // Each attachment becomes a download URL made from the App:LinkUrl setting,
                    // the file token and the current tenant id. For example, host "H" and token
                    // "T" give "H/files/api/filing/file/download/T?__tenant=" followed by the
                    // tenant id.
                    var attachments = await _deviceMainteabceWorkOrderResultManager.GetAttachmentsAsync(item.Id);
                    foreach (var itemAttachment in attachments)
                    {
                        var host = _configuration.GetSection("App:LinkUrl").Value;
                        links.Add($"{host}/files/api/filing/file/download/{itemAttachment.FileToken}?__tenant={CurrentTenant.Id}");
                    }

                    orderSops.Add(new OrderSop()
                    {
                        Name = listDataWithDetails.Items.First(x => x.Id == item.ListDataItemId).Name,
                        Remark = item.Remark,
                        Result = item.ResultState.ToString(),
                        Links = links
                    });

                    // Spare parts from all results of the order are merged into one flat list,
                    // with each count turned into a string.
                    foreach (var sparePart in item.SpareParts)
                    {
                        orderSpareParts.Add(new OrderSparePart()
                        {
                            Name = sparePart.Name,
                            Specification = sparePart.Specification,
                            Count = sparePart.Count.ToString(),
                            Unit = sparePart.Unit
                        });
                    }
                }

                // The audit text starts with the device name (empty if null) and adds
                // "-user/result" for each record in order. For example, device "A" with two
                // records gives "A-U1/R1-U2/R2"; with no records it gives "A-未审核".
                var orderAuditRecord = pmOrder.Name??"";
                if (order.AuditRecords.Count >= 1)
                {
                    foreach (var auditRecord in order.AuditRecords)
                    {
                        // One user lookup is made per audit record, so an order with n records
                        // makes n calls.
                        var auditUserInfo = await _hdUserAppService.GetAsync(auditRecord.CreatorId);
                        orderAuditRecord += $"-{auditUserInfo.GetFullName()}/{auditRecord.Result}";
                    }
                }
                else
                {
                    orderAuditRecord += "-未审核";
                }

                // When the order has no executor, Executor stays unset on the row.
                if (order.Executor.HasValue)
                {
                    pmOrder.Executor = (await _hdUserAppService.GetAsync(order.Executor.Value))
                        .GetFullName();
                }

                // This is the work order's own planned range, in the same format as the package
                // PlanTime.
                pmOrder.BeginTime = $"{order.BeginTime:yyyy/MM/dd}-{order.EndTime:yyyy/MM/dd}";
                // The real range starts from the real start (the planned BeginTime where the order was
                // never executed); an open order shows "工单未完成".
                pmOrder.RealBeginTime = order.RealEndTime.HasValue
                    ? $"{order.RealBeginTime ?? order.BeginTime:yyyy/MM/dd}-{order.RealEndTime.Value:yyyy/MM/dd}"
                    : "工单未完成";
                pmOrder.OrderSops = orderSops;
                pmOrder.OrderSpareParts = orderSpareParts;
                pmOrder.OrderAuditRecord = orderAuditRecord;
            }
        }

        // The exporter turns the fully built model into the file that is returned.
        return _epPlusPmPkgExcelExporter.ExportToFile(result);
    }
}
