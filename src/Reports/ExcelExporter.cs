/*
 * Writes an estimate to an .xlsx workbook with ClosedXML. Export hands each of data.Sections, in
 * order, to WriteSection. WriteSection writes a bold title row, an optional header row, one row
 * per ReportSectionRow across eight fixed columns and a closing subtotal row, then returns the
 * next free row. With SplitSheetsByLevel each section gets its own sheet named from its title;
 * otherwise all sections share one sheet named after the estimate. Column widths are applied to
 * every sheet only after all writing is done, and then the workbook is saved to path.
 */
using ClosedXML.Excel;
using EstimationHelper.Models;

namespace EstimationHelper.Reports;

/// <summary>見積(総括表と内訳)を .xlsx に書き出す。数値は数値のまま(書式 #,##0)出力する。</summary>
public static class ExcelExporter
{
    /// <summary>
    /// Base format with thousands separators; SetNumber appends ".##" to it for values that have a
    /// fractional part.
    /// </summary>
    private const string NumberFormat = "#,##0";

    public static void Export(EstimateReportData data, ExcelExportOptions options, string path)
    {
        using var wb = new XLWorkbook();
        // In single-sheet mode this sheet is created on the first section and reused for every
        // later one.
        IXLWorksheet? single = null;
        // Carries the next free row from one section to the next on the shared sheet; in split
        // mode it is reset to 1 for each new sheet.
        int row = 1;
        foreach (var section in data.Sections)
        {
            IXLWorksheet ws;
            if (options.SplitSheetsByLevel)
            {
                ws = wb.AddWorksheet(SheetName(wb, section.Title));
                row = 1;
            }
            else
            {
                ws = single ??= wb.AddWorksheet(SheetName(wb, data.EstimateName));
                // A row above 1 means an earlier section is already on the sheet, so one row is
                // skipped to leave a blank line. For example, if the first section returns 12, the
                // next one starts at 13.
                if (row > 1) row++;
            }
            // WriteSection returns the row after the last row it wrote, which is where the next
            // section continues.
            row = WriteSection(ws, row, section, data, options);
        }
        foreach (var ws in wb.Worksheets) SetWidths(ws);
        wb.SaveAs(path);
    }

    /// <summary>1 セクションを row 行目から書き、次に空いている行を返す</summary>
    private static int WriteSection(IXLWorksheet ws, int row, ReportSection section, EstimateReportData data, ExcelExportOptions options)
    {
        // The page settings supply both the header texts and the fill colors used below.
        var ps = data.PageSettings;
        // The full breadcrumb is used as the title when present; otherwise the plain section title
        // is used.
        ws.Cell(row, 1).Value = string.IsNullOrEmpty(section.Breadcrumb) ? section.Title : section.Breadcrumb;
        ws.Cell(row, 1).Style.Font.Bold = true;
        row++;

        if (options.IncludeHeaders)
        {
            // These eight headers line up with the eight columns written for each row and with the
            // eight entries of Widths.
            string[] headers = { ps.HdrNumber, ps.HdrName, ps.HdrSpec, ps.HdrQty, ps.HdrUnit, ps.HdrUnitPrice, ps.HdrAmount, ps.HdrRemarks };
            for (int c = 0; c < headers.Length; c++) ws.Cell(row, c + 1).Value = headers[c];
            Fill(ws, row, options, ps.ColorHeaderEnabled, ps.ColorHeaderArgb);
            row++;
        }

        foreach (var r in section.Rows)
        {
            ws.Cell(row, 1).Value = r.Number;
            ws.Cell(row, 2).Value = r.Name;
            ws.Cell(row, 3).Value = r.Specification;
            // Numbers go through SetNumber so they stay numeric in Excel, and a null leaves the
            // cell blank.
            SetNumber(ws.Cell(row, 4), r.Quantity);
            ws.Cell(row, 5).Value = r.Unit;
            SetNumber(ws.Cell(row, 6), r.UnitPrice);
            // Rows with ShowAmount false leave the amount column empty.
            if (r.ShowAmount) SetNumber(ws.Cell(row, 7), r.Amount);
            ws.Cell(row, 8).Value = r.Remarks;
            // Only rows flagged IsSubtotal get the inner-subtotal fill.
            if (r.IsSubtotal) Fill(ws, row, options, ps.ColorInnerSubtotalEnabled, ps.ColorInnerSubtotalArgb);
            row++;
        }

        // The closing row holds the label in column 2 and the amount in column 7, the same columns
        // as row names and amounts.
        ws.Cell(row, 2).Value = section.SubtotalLabel;
        SetNumber(ws.Cell(row, 7), section.Subtotal);
        // An ordinary section ends here with the section-subtotal color. The summary section
        // instead takes the total color and gets two more rows.
        if (!section.IsSummary)
        {
            Fill(ws, row, options, ps.ColorSectionSubtotalEnabled, ps.ColorSectionSubtotalArgb);
            return row + 1;
        }
        Fill(ws, row, options, ps.ColorTotalEnabled, ps.ColorTotalArgb);
        // 総括表は PDF と同じく、合計の下に消費税と税込合計を置く
        foreach (var (label, amount) in new[] { ($"消費税（{data.TaxRate:0.##}%）", data.TaxAmount), ("税込合計", data.GrandTotal) })
        {
            // row is advanced before each write, so the tax row and the grand-total row sit
            // directly under the total row. TaxRate prints with at most two decimals, for example
            // 10 gives 消費税（10%）.
            row++;
            ws.Cell(row, 2).Value = label;
            SetNumber(ws.Cell(row, 7), amount);
            Fill(ws, row, options, ps.ColorTotalEnabled, ps.ColorTotalArgb);
        }
        // The return value is one past the last written row, whether that is the subtotal row or
        // the grand-total row.
        return row + 1;
    }

    /// <summary>
    /// Widths for columns 1 to 8, in ClosedXML's column-width units.
    /// </summary>
    private static readonly double[] Widths = { 6, 30, 24, 10, 6, 12, 14, 20 };

    private static void SetWidths(IXLWorksheet ws)
    {
        for (int c = 0; c < Widths.Length; c++) ws.Column(c + 1).Width = Widths[c];
    }

    private static void Fill(IXLWorksheet ws, int row, ExcelExportOptions options, bool enabled, int argb)
    {
        // Both the global ColorRows option and the per-kind flag must be on. The fill covers only
        // columns 1 to 8.
        if (options.ColorRows && enabled)
            ws.Range(row, 1, row, 8).Style.Fill.BackgroundColor = XLColor.FromArgb(argb);
    }

    /// <summary>数値をセルへ(null は空欄)。整数なら #,##0、小数があれば小数も見せる</summary>
    internal static void SetNumber(IXLCell cell, decimal? value)
    {
        // A null value returns early, leaving the cell untouched.
        if (value is not decimal v) return;
        cell.Value = v;
        // Whole values get #,##0 and others get #,##0.##. For example, 1200 shows as 1,200 and
        // 12.5 shows as 12.5.
        cell.Style.NumberFormat.Format = v == decimal.Truncate(v) ? NumberFormat : NumberFormat + ".##";
    }

    /// <summary>Excel で使えるシート名(31 文字以内、[]:*?/\ を除く、重複しない)</summary>
    internal static string SheetName(XLWorkbook wb, string title)
    {
        // Characters Excel forbids in sheet names are removed first, then surrounding spaces are
        // trimmed. A title that ends up empty falls back to シート.
        var name = new string((title ?? string.Empty).Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray()).Trim();
        if (name.Length == 0) name = "シート";
        // Names are limited to 31 characters.
        if (name.Length > 31) name = name.Substring(0, 31);
        var unique = name;
        // Counts up from (2) until the name is free. For example, an existing 内訳 gives 内訳(2), then
        // 内訳(3). A 30-character name is cut to 28 characters before "(2)" so the result stays at
        // 31.
        for (int i = 2; wb.Worksheets.Contains(unique); i++)
        {
            var suffix = $"({i})";
            unique = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
        }
        return unique;
    }
}
