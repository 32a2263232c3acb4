/*
 * Builds a one-sheet Excel export of a maintenance package and its orders with EPPlus, and returns
 * the FileDto that the base class's CreateExcelPackage produces from a callback that fills the
 * worksheet. The callback writes from top to bottom with one row cursor, rowNum, which it moves
 * past each section. The sections are a header block (plan time, file code, task name and remark),
 * the package's step list, an audit block that joins the orders' audit records, and then one block
 * per order in ascending name order. Each merged label's height comes from the same step and part
 * counts that later move the cursor, so the merge spans and the cursor steps must change together.
 * Once every row is written, the columns are auto-fitted and thin borders are drawn over columns 1
 * to 7 from row 2 to the last written row.
 */
using System;
using System.Drawing;
using System.Linq;
using Jalrinix.AbpExtensions.EpPlus;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Jalrinix.DeviceManagement.DeviceMainteabces.EpPlusExcelExport;

public class EpPlusPmPkgExcelExporter : EpPlusExcelExporterBase, IEpPlusPmPkgExcelExporter
{
    /// <summary>
    /// Used only by the per-order catch below, which logs the exception before rethrowing it.
    /// </summary>
    protected ILogger<EpPlusPmPkgExcelExporter> Logger { get; set; }

    public EpPlusPmPkgExcelExporter(IHostEnvironment hostEnvironment, ILogger<EpPlusPmPkgExcelExporter> logger) :
        base(hostEnvironment)
    {
        Logger = logger;
    }

    /// <summary>
    /// Lays out seven columns. Every text cell falls back to an empty string when its source is
    /// null, but PmSops, PmOrders and each full order's OrderSops, OrderSpareParts and step Links
    /// must be non-null, because their counts and items are read directly.
    /// </summary>
    public FileDto ExportToFile(PmExportModel input)
    {
        // A fixed file name that does not change with the package being exported.
        var fileName = "导出PM包";

        // Whatever CreateExcelPackage returns after running the layout callback is returned
        // directly to the caller.
        return CreateExcelPackage(
            fileName,
            excelPackage =>
            {
                // Every cell on the sheet is centered by default; step, remark and audit cells
                // further down switch to left alignment on their own ranges.
                var worksheet = excelPackage.Workbook.Worksheets.Add("Sheet1");
                worksheet.Cells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center; // 水平居中
                worksheet.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Center; // 垂直居中
                // Drives the merge height of the package's step list; each order block is sized by
                // its own steps.
                var pmStepCount = input.PmSops.Count;
                // Row 1 stays blank, so the header block, addressed as rowNum+1 to rowNum+4, fills
                // rows 2 to 5.
                var rowNum = 1;
                // excel标题
                using (var range = worksheet.Cells[rowNum + 1, 1, rowNum + 1, 7])
                {
                    // The title spans all seven columns of row 2.
                    range.Merge = true;
                    range.Value = input.PmName ?? "";
                }

                //计划
                using (var range = worksheet.Cells[rowNum + 2, 1])
                {
                    // Label cells get a solid light-gray fill, and the cell or merged range next
                    // to each label holds its value.
                    range.Value = "计划时间";
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                }

                // Values are merged over columns 2 to 4 and 6 to 7, so each header row shows two
                // label/value pairs.
                using (var range = worksheet.Cells[rowNum + 2, 2, rowNum + 2, 4])
                {
                    range.Merge = true;
                    range.Value = input.PlanTime ?? "";
                }

                using (var range = worksheet.Cells[rowNum + 2, 5])
                {
                    range.Value = "文件编号";
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                }

                using (var range = worksheet.Cells[rowNum + 2, 6, rowNum + 2, 7])
                {
                    range.Merge = true;
                    range.Value = input.ExportCode ?? "";
                }

                using (var range = worksheet.Cells[rowNum + 3, 1])
                {
                    range.Value = "任务名称";
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                }

                using (var range = worksheet.Cells[rowNum + 3, 2, rowNum + 3, 4])
                {
                    range.Merge = true;
                    range.Value = input.PmPkgName ?? "";
                }

                using (var range = worksheet.Cells[rowNum + 3, 5])
                {
                    range.Value = "任务备注";
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                }

                using (var range = worksheet.Cells[rowNum + 3, 6, rowNum + 3, 7])
                {
                    range.Merge = true;
                    range.Value = input.PmPkgRemark ?? "";
                }

                // Spans the step header on row 5 plus one row per package step; with three steps,
                // for example, rows 5 to 8 of column 1 are merged.
                using (var range = worksheet.Cells[rowNum + 4, 1, rowNum + 4 + pmStepCount, 1])
                {
                    range.Merge = true;
                    range.Value = "维保任务";
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                }

                using (var range = worksheet.Cells[rowNum + 4, 2, rowNum + 4, 4])
                {
                    range.Merge = true;
                    range.Value = "任务项";
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                }

                using (var range = worksheet.Cells[rowNum + 4, 5, rowNum + 4, 7])
                {
                    range.Merge = true;
                    range.Value = "步骤项描述";
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                }

                // The cursor now sits on the step header row 5, so step number sop is written on
                // row 5 + sop.
                rowNum += 4;
                // sop counts from 1 to line up with the row offset, which is why the list is read
                // at sop - 1.
                for (var sop = 1; sop <= pmStepCount; sop++)
                {
                    using (var range = worksheet.Cells[rowNum + sop, 2, rowNum + sop, 4])
                    {
                        range.Merge = true;
                        range.Value = input.PmSops[sop - 1].SopName ?? "";
                        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left; // 水平居左
                    }

                    using (var range = worksheet.Cells[rowNum + sop, 5, rowNum + sop, 7])
                    {
                        range.Merge = true;
                        range.Value = input.PmSops[sop - 1].SopRemark ?? "";
                        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left; // 水平居左
                    }
                }

                // Moves past the header row and every step: with three steps rowNum becomes 5 + 3
                // + 1 = 9, the first row after the list.
                rowNum += pmStepCount + 1;
                // The audit block is always four rows high (rowNum to rowNum+3) however many
                // records it holds; longer text has to fit through wrapping inside the merged
                // area.
                using (var range = worksheet.Cells[rowNum, 1, rowNum + 3, 1])
                {
                    range.Merge = true;
                    range.Value = "审核情况";
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                }

                using (var range = worksheet.Cells[rowNum, 2, rowNum + 3, 7])
                {
                    // Uses the same four rows as the label, merged across columns 2 to 7.
                    var result = "";
                    // Reads audit records from PmOrders in input order, not in the name order used
                    // for the blocks below. Orders with a null record add nothing, and each kept
                    // record ends with CRLF, so the text ends with a line break whenever it holds
                    // any record.
                    foreach (var item in input.PmOrders)
                    {
                        if (item.OrderAuditRecord != null) result += item.OrderAuditRecord + "\r\n";
                    }

                    range.Merge = true;
                    range.Value = result;
                    range.Style.WrapText = true; // 启用自动换行
                    range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left; // 水平居左
                    range.Style.VerticalAlignment = ExcelVerticalAlignment.Center; // 垂直居中
                }

                // The cursor skips the four audit rows and lands on the first row of the first
                // order block.
                rowNum += 4;
                // OrderBy builds a new sorted list in ascending Name order, leaving input.PmOrders
                // in its original order.
                var pmOrderList = input.PmOrders.OrderBy(x => x.Name).ToList();
                var pmOrderCount = pmOrderList.Count;
                for (var order = 0; order < pmOrderCount; order++)
                {
                    // A failure inside one order is logged and rethrown, so no half-written file
                    // is returned.
                    try
                    {
                        var pmOrder = pmOrderList[order];
                        // An order in either of these two statuses gets a single summary row with
                        // N/A for executor and time, and no steps or parts. Any other status,
                        // including null, takes the full block in the else branch.
                        if (pmOrder.Status == "未下发" || pmOrder.Status == "已作废")
                        {
                            worksheet.Cells[rowNum, 1].Value = pmOrder.Name ?? "";
                            using (var range = worksheet.Cells[rowNum, 2])
                            {
                                range.Value = "任务状态";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum, 3, rowNum, 4])
                            {
                                range.Merge = true;
                                range.Value = pmOrder.Status ?? "";
                            }

                            using (var range = worksheet.Cells[rowNum, 5])
                            {
                                range.Value = "执行人/时间";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum, 6, rowNum, 7])
                            {
                                range.Merge = true;
                                range.Value = "N/A";
                            }

                            // A summary block uses exactly one row, so the cursor moves to the row
                            // right after it.
                            rowNum += 1;
                        }
                        else
                        {
                            // A missing parts list throws here and fails the export through the
                            // catch.
                            var sparePartCount = pmOrder.OrderSpareParts.Count;
                            // The name cell in column 1 covers the whole block: two info rows, the
                            // step header, S step rows, the parts header and max(1, P) part rows.
                            // With S = 2 and P = 0 starting at row 12, it merges rows 12 to 12 + 3
                            // + 2 + 1 = 18, which is the same 4 + S + max(1, P) = 7 rows the
                            // cursor moves past later.
                            using (var range = worksheet.Cells[rowNum, 1, rowNum + 3 + pmOrder.OrderSops.Count + (sparePartCount == 0 ? 1 : sparePartCount), 1])
                            {
                                range.Merge = true;
                                range.Value = pmOrder.Name ?? "";
                            }

                            // The first info row holds status and executor; the second holds
                            // planned and actual times.
                            using (var range = worksheet.Cells[rowNum, 2])
                            {
                                range.Value = "任务状态";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum, 3, rowNum, 4])
                            {
                                range.Merge = true;
                                range.Value = pmOrder.Status ?? "";
                            }

                            using (var range = worksheet.Cells[rowNum, 5])
                            {
                                range.Value = "执行人";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum, 6, rowNum, 7])
                            {
                                range.Merge = true;
                                range.Value =
                                    pmOrder.Executor ?? "";
                            }

                            using (var range = worksheet.Cells[rowNum + 1, 2])
                            {
                                range.Value = "预计执行时间";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum + 1, 3, rowNum + 1, 4])
                            {
                                range.Merge = true;
                                range.Value = pmOrder.BeginTime ?? "";
                            }

                            using (var range = worksheet.Cells[rowNum + 1, 5])
                            {
                                range.Value = "实际执行时间";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum + 1, 6, rowNum + 1, 7])
                            {
                                range.Merge = true;
                                range.Value = pmOrder.RealBeginTime ?? "";
                            }

                            // The column 2 label covers the step header row plus one row per order
                            // step, like the package-level label in column 1 above.
                            using (var range = worksheet.Cells[rowNum + 2, 2, rowNum + 2 + pmOrder.OrderSops.Count, 2])
                            {
                                range.Merge = true;
                                range.Value = "维保任务";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum + 2, 3])
                            {
                                range.Value = "任务项";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum + 2, 4])
                            {
                                range.Value = "结果";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum + 2, 5, rowNum + 2, 6])
                            {
                                range.Merge = true;
                                range.Value = "备注";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum + 2, 7])
                            {
                                range.Value = "照片";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            var orderSopList = pmOrder.OrderSops;
                            // Step rows start one row below the step header, at rowNum + 3, and
                            // sop counts from 1, hence the sop - 1 index.
                            for (var sop = 1; sop <= orderSopList.Count; sop++)
                            {
                                // Only columns 3 to 7 of a step row are left-aligned; the name and
                                // label columns keep the sheet-wide centering.
                                worksheet.Cells[rowNum + 2 + sop, 3, rowNum + 2 + sop, 7].Style.HorizontalAlignment = ExcelHorizontalAlignment.Left; // 水平居左
                                worksheet.Cells[rowNum + 2 + sop, 3].Value = pmOrder.OrderSops[sop - 1].Name ?? "";
                                worksheet.Cells[rowNum + 2 + sop, 4].Value = pmOrder.OrderSops[sop - 1].Result ?? "";
                                worksheet.Cells[rowNum + 2 + sop, 5, rowNum + 2 + sop, 6].Merge = true;
                                worksheet.Cells[rowNum + 2 + sop, 5, rowNum + 2 + sop, 6].Value = pmOrder.OrderSops[sop - 1].Remark ?? "";
                                // Photos are not embedded in the sheet: a step with at least one
                                // link only gets a marker text in the photo column, and a step
                                // with no links leaves that cell empty.
                                if (pmOrder.OrderSops[sop - 1].Links.Count >= 1)
                                    using (var range = worksheet.Cells[rowNum + 2 + sop, 7])
                                    {
                                        range.Value = "(系统内查看)";
                                    }
                            }

                            // Moves to the parts header row: two info rows, the step header and
                            // the order's step rows.
                            rowNum += 3 + pmOrder.OrderSops.Count;


                            // The parts label spans the parts header plus max(1, P) rows, so an
                            // order without parts still keeps one row for its N/A line; with P =
                            // 3, for example, rows rowNum to rowNum + 3 are merged.
                            using (var range = worksheet.Cells[rowNum, 2, rowNum + (sparePartCount == 0 ? 1 : sparePartCount), 2])
                            {
                                range.Merge = true;
                                range.Value = "物料情况";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum, 3])
                            {
                                range.Value = "名称";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum, 4, rowNum, 5])
                            {
                                range.Merge = true;
                                range.Value = "规格";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum, 6])
                            {
                                range.Value = "数量";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            using (var range = worksheet.Cells[rowNum, 7])
                            {
                                range.Value = "单位";
                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                range.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            }

                            // An empty parts list writes one N/A row, so the block keeps the
                            // height that the column 1 and column 2 merges have already assumed.
                            if (sparePartCount == 0)
                            {
                                worksheet.Cells[rowNum + 1, 3].Value = "N/A";
                                using (var range = worksheet.Cells[rowNum + 1, 4, rowNum + 1, 5])
                                {
                                    range.Merge = true;
                                    range.Value = "N/A";
                                }

                                worksheet.Cells[rowNum + 1, 6].Value = "N/A";
                                worksheet.Cells[rowNum + 1, 7].Value = "N/A";
                                // Moves past the header row and the single N/A row.
                                rowNum += 2;
                            }
                            else
                            {
                                // Part number sparePart is written on row rowNum + sparePart, just
                                // below the parts header; each field falls back to an empty string
                                // when it is null.
                                for (var sparePart = 1; sparePart <= sparePartCount; sparePart++)
                                {
                                    worksheet.Cells[rowNum + sparePart, 3].Value = pmOrder.OrderSpareParts[sparePart - 1].Name ?? "";
                                    using (var range = worksheet.Cells[rowNum + sparePart, 4, rowNum + sparePart, 5])
                                    {
                                        range.Merge = true;
                                        range.Value = pmOrder.OrderSpareParts[sparePart - 1].Specification ?? "";
                                    }

                                    worksheet.Cells[rowNum + sparePart, 6].Value = pmOrder.OrderSpareParts[sparePart - 1].Count ?? "";
                                    worksheet.Cells[rowNum + sparePart, 7].Value = pmOrder.OrderSpareParts[sparePart - 1].Unit ?? "";
                                }

                                // Moves past the header row and the P part rows, leaving the
                                // cursor on the first row after this order.
                                rowNum += 1 + sparePartCount;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                        throw;
                    }
                }

                // Runs only after every value is written, so the column widths are based on the
                // final content.
                worksheet.Cells.AutoFitColumns();
                // Borders start at row 2 because row 1 stays empty. rowNum - 1 is the last written
                // row because each section leaves the cursor one row past its end; with no orders,
                // the borders end at the last audit row.
                using (var range = worksheet.Cells[2, 1, rowNum - 1, 7])
                {
                    range.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                    range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                    range.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                    range.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                }
            }
        );
    }
}
