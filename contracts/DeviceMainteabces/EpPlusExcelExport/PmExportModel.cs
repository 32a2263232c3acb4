/*
 * Excel export of a PM package. The export service takes a package id and returns a FileDto; the
 * exporter turns an already built PmExportModel into a FileDto. The model is plain text
 * throughout: plan time, begin times, statuses, audit record and spare-part counts are strings, so
 * any formatting happens before the exporter sees them.
 */
using Jalrinix.AbpExtensions.EpPlus;
using Volo.Abp.Application.Services;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.EpPlusExcelExport
{
    public interface IDeviceMainteabceExportAppService : IApplicationService
    {
        Task<FileDto> ExportToExcelAsync(Guid packageId);
    }

    /// <summary>
    /// Not an IApplicationService, so ABP's conventional application-service API controllers do not
    /// cover it.
    /// </summary>
    public interface IEpPlusPmPkgExcelExporter
    {
        FileDto ExportToFile(PmExportModel input);
    }

    /// <summary>A PM package as exported: its plan, steps and one entry per device.</summary>
    public class PmExportModel
    {
        public string PmName { get; set; }
        public string PlanTime { get; set; }
        public string ExportCode { get; set; }
        public string PmPkgName { get; set; }
        public string PmPkgRemark { get; set; }
        public List<PmSop> PmSops { get; set; }
        public List<PmOrder> PmOrders { get; set; }
    }

    public class PmSop
    {
        public string SopName { get; set; }
        public string SopRemark { get; set; }
    }

    public class PmOrder
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string Executor { get; set; }
        public string BeginTime { get; set; }
        public string RealBeginTime { get; set; }
        public string OrderAuditRecord { get; set; }
        public List<OrderSop> OrderSops { get; set; }
        public List<OrderSparePart> OrderSpareParts { get; set; }
    }

    public class OrderSop
    {
        public string Name { get; set; }
        public string Remark { get; set; }
        public string Result { get; set; }
        public List<string> Links { get; set; }
    }

    public class OrderSparePart
    {
        public string Name { get; set; }
        public string Specification { get; set; }
        /// <summary>
        /// Count is a string here, unlike the decimal counts of the spare-part DTOs.
        /// </summary>
        public string Count { get; set; }
        public string Unit { get; set; }
    }
}
