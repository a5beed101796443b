/*
 * Fills a user-supplied template workbook rather than building sheets from scratch. The cover,
 * section and conditions parts each run only when enabled and look up their sheet by the
 * configured name. Settings dictionaries map a data key to a target: a cell address for Put, or a
 * column letter for detail rows. CoverValue, SectionValue and WriteDetails turn each key into a
 * value, and an unknown key gives null, which leaves the template's cell as it was. SetValue sends
 * decimals through ExcelExporter.SetNumber and writes everything else as text.
 */
using ClosedXML.Excel;

namespace EstimationHelper.Reports;

/// <summary>
/// ひな型ブックを写して値を埋める。表紙はセル、内訳はセクションごとにひな型シートを複製して
/// セクションのセルと明細行(DetailStartRow から)、条件書は ConditionsCell に本文を書く。
/// </summary>
public static class ExcelTemplateExporter
{
    public static void Export(EstimateReportData data, ExcelTemplateSettings settings, string outputPath)
    {
        // Stops before anything is opened, with the missing path in the message.
        if (!File.Exists(settings.TemplatePath))
            throw new InvalidOperationException($"ひな型ファイルが見つかりません。\n{settings.TemplatePath}");

        using var wb = new XLWorkbook(settings.TemplatePath);
        // A sheet name that is not in the template throws InvalidOperationException, so a
        // misconfigured setting ends the export before anything is saved.
        IXLWorksheet Sheet(string name) => wb.Worksheets.TryGetWorksheet(name, out var ws)
            ? ws
            : throw new InvalidOperationException($"ひな型に「{name}」シートがありません。\nひな型のシート名と設定を確認してください。");

        if (settings.CoverEnabled)
        {
            var cover = Sheet(settings.CoverSheet);
            // Each configured cover cell gets the value of its key from the report data.
            Put(cover, settings.CoverCells, key => CoverValue(data, key));
        }

        if (settings.SectionEnabled)
        {
            // The template sheet is looked up even if Sections is empty, so a missing sheet still
            // throws.
            var template = Sheet(settings.SectionSheet);
            if (settings.SplitSheetsBySection)
            {
                // 複製はひな型シートの位置に順に並べ、最後にひな型シートを消す
                int position = template.Position;
                foreach (var section in data.Sections)
                {
                    // position++ gives each copy the next slot, so the copies keep section order
                    // starting where the template sheet stood. SheetName still sees the template
                    // sheet here, so a section titled like it receives a "(2)" suffix.
                    var ws = template.CopyTo(wb, ExcelExporter.SheetName(wb, section.Title), position++);
                    Put(ws, settings.SectionCells, key => SectionValue(data, section, key));
                    // Each copy starts its detail rows at DetailStartRow. The returned next row is
                    // not needed here.
                    WriteDetails(ws, settings, section.Rows, settings.DetailStartRow);
                }
                // The template is deleted after all copies are made. With no sections, this leaves
                // no section sheet in the output at all.
                template.Delete();
            }
            else
            {
                // 1 枚に続けて書く。セクションのセルは総括表(先頭)の値
                if (data.Sections.Count > 0)
                    Put(template, settings.SectionCells, key => SectionValue(data, data.Sections[0], key));
                // All sections run down the one template sheet from DetailStartRow.
                int row = settings.DetailStartRow;
                foreach (var section in data.Sections)
                {
                    // The heading row carries only the section title; ShowAmount false keeps its
                    // 0m amount from being written.
                    var heading = new ReportSectionRow("", section.Title, "", "", null, "", null, 0m, ShowAmount: false);
                    // The closing row carries SubtotalLabel and Subtotal, mirroring the subtotal
                    // row of ExcelExporter.
                    var total = new ReportSectionRow("", section.SubtotalLabel, "", "", null, "", null, section.Subtotal, IsSubtotal: true);
                    // The +1 leaves a blank row between sections. For example, with DetailStartRow
                    // 10 and three rows, rows 10 to 14 are written, WriteDetails returns 15, and
                    // the next section starts at 16.
                    row = WriteDetails(template, settings, [heading, .. section.Rows, total], row) + 1;
                }
            }
        }

        // A null ConditionsText writes an empty string, which clears whatever the template cell
        // held.
        if (settings.ConditionsEnabled)
            Sheet(settings.ConditionsSheet).Cell(settings.ConditionsCell).Value = data.ConditionsText ?? string.Empty;

        wb.SaveAs(outputPath);
    }

    /// <summary>キー→セル番地の表に従って値を書く</summary>
    private static void Put(IXLWorksheet ws, Dictionary<string, string> cells, Func<string, object?> value)
    {
        // Entries with a blank address are skipped. The key is passed to the value function, and a
        // null result leaves the cell as it was.
        foreach (var pair in cells)
            if (!string.IsNullOrWhiteSpace(pair.Value)) SetValue(ws.Cell(pair.Value.Trim()), value(pair.Key));
    }

    private static int WriteDetails(IXLWorksheet ws, ExcelTemplateSettings settings, IEnumerable<ReportSectionRow> rows, int row)
    {
        foreach (var r in rows)
        {
            foreach (var pair in settings.DetailColumns)
            {
                // A blank column letter means this field is not placed in the template.
                if (string.IsNullOrWhiteSpace(pair.Value)) continue;
                // Maps a detail key to a row field; a key not listed gives null, and that cell is
                // skipped.
                object? value = pair.Key switch
                {
                    "Number" => r.Number,
                    "Name" => r.Name,
                    "Specification" => r.Specification,
                    "Quantity" => r.Quantity,
                    "Unit" => r.Unit,
                    "UnitPrice" => r.UnitPrice,
                    "Amount" => r.ShowAmount ? r.Amount : null,
                    "Remarks" => r.Remarks,
                    _ => null,
                };
                // The row comes from the loop counter and the column from the configured letter,
                // trimmed.
                SetValue(ws.Cell(row, pair.Value.Trim()), value);
            }
            // Each ReportSectionRow takes exactly one worksheet row.
            row++;
        }
        return row;
    }

    private static void SetValue(IXLCell cell, object? value)
    {
        // Decimals keep their numeric format. Any other non-null value, such as a string or an
        // int, is written as its ToString text, and null writes nothing.
        if (value is decimal d) ExcelExporter.SetNumber(cell, d);
        else if (value != null) cell.Value = value.ToString();
    }

    /// <summary>
    /// Maps a cover key to a value from the report data. CustomerNameWithHonorific joins the name
    /// and honorific with a space and gives "" when there is no customer name.
    /// </summary>
    private static object? CoverValue(EstimateReportData d, string key) => key switch
    {
        "EstimateId" => d.EstimateId,
        "IssueDate" => d.IssueDate,
        "SubmissionDate" => d.SubmissionDate,
        "DeliveryDate" => d.DeliveryDate,
        "EstimateName" => d.EstimateName,
        "ProjectLocation" => d.ProjectLocation,
        "CustomerName" => d.CustomerName,
        "CustomerHonorific" => d.CustomerHonorific,
        "CustomerNameWithHonorific" => string.IsNullOrEmpty(d.CustomerName) ? "" : $"{d.CustomerName} {d.CustomerHonorific}",
        "CustomerPostalCode" => d.CustomerPostalCode,
        "CustomerAddress" => d.CustomerAddress,
        "CustomerTel" => d.CustomerTel,
        "TotalAmount" => d.TotalAmount,
        "TaxRate" => d.TaxRate,
        "TaxAmount" => d.TaxAmount,
        "GrandTotal" => d.GrandTotal,
        "IssuerName" => d.IssuerName,
        "IssuerPostalCode" => d.IssuerPostalCode,
        "IssuerAddress" => d.IssuerAddress,
        "IssuerTel" => d.IssuerTel,
        "IssuerFax" => d.IssuerFax,
        "IssuerContactPerson" => d.IssuerContactPerson,
        _ => null,
    };

    /// <summary>
    /// Tax and grand total are returned only for the summary section. For every other section they
    /// are null, which leaves those template cells unchanged.
    /// </summary>
    private static object? SectionValue(EstimateReportData d, ReportSection s, string key) => key switch
    {
        "Title" => s.Title,
        "Breadcrumb" => s.Breadcrumb,
        "ParentNumber" => s.ParentNumber,
        "ParentName" => s.ParentName,
        "SubtotalLabel" => s.SubtotalLabel,
        "Subtotal" => s.Subtotal,
        "TaxAmount" => s.IsSummary ? d.TaxAmount : null,
        "GrandTotal" => s.IsSummary ? d.GrandTotal : null,
        "EstimateName" => d.EstimateName,
        "EstimateId" => d.EstimateId,
        _ => null,
    };
}
