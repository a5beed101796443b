/*
 * Renders the estimate PDF in order: a cover page sized and drawn from CoverLayout, an optional
 * conditions page, then the summary and detail sections through ReportTable.ComposeSections with
 * an eight-column layout. The row callback blanks the quantity, unit price or amount when the page
 * settings hide them. The section callback adds one subtotal line for a detail section, and three
 * lines for the summary: total, consumption tax and grand total.
 */
using System.Collections.Generic;
using EstimationHelper.Models;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using static EstimationHelper.Reports.ReportTable;
using Color = QuestPDF.Infrastructure.Color;

namespace EstimationHelper.Reports;

/// <summary>
/// 見積書の PDF（表紙、見積条件書、総括表・内訳の区分）。
/// </summary>
public sealed class EstimatePdfDocument : IDocument
{
    private readonly EstimateReportData _data;

    public EstimatePdfDocument(EstimateReportData data) => _data = data;

    /// <summary>区分ごとのページ数（表紙・条件書を除く。描く通り）。</summary>
    public static int[] SectionPageCounts(EstimateReportData data) => PageCounts(data);

    public void Compose(IDocumentContainer container)
    {
        var d = _data;
        var ps = d.PageSettings;
        var f = ps.Fonts;

        container.Page(page =>
        {
            // The cover size is kept in millimetres and converted to points with PtPerMm.
            page.Size(d.CoverLayout.PageWidthMm * CoverPdfRenderer.PtPerMm, d.CoverLayout.PageHeightMm * CoverPdfRenderer.PtPerMm);
            CoverPdfRenderer.Compose(page.Content(), d.CoverLayout, d, f.Name.EffectiveFamily);
        });

        // The conditions page is added only when the text is not blank and printing it is not
        // skipped.
        if (!string.IsNullOrWhiteSpace(d.ConditionsText) && !d.SkipConditionsPrint)
        {
            container.Page(page =>
            {
                SetPage(page, ps);
                page.Content().Column(c =>
                {
                    c.Item().Height(40f).AlignCenter().AlignMiddle().Text("見 積 条 件 書").FontSize(16f).Bold();
                    // The conditions text is one point larger than the name font.
                    c.Item().Border(0.5f).Padding(10f).Text(d.ConditionsText).FontSize(f.Name.EffectiveSize + 1f);
                });
            });
        }

        Column[] cols =
        {
            new(ps.HdrNumber, 36f, f.Number),
            new(ps.HdrName, -3f, f.Name),
            new(ps.HdrSpec, -2.4f, f.Spec),
            new(ps.HdrQty, 56f, f.Qty, true),
            new(ps.HdrUnit, 36f, f.Unit),
            new(ps.HdrUnitPrice, 76f, f.UnitPrice, true),
            new(ps.HdrAmount, 88f, f.Amount, true),
            new(ps.HdrRemarks, -2f, f.Remarks),
        };

        // Places the label in the name column and the amount in the amount column, which stays
        // blank when HidesAmount is set.
        Line total(string label, decimal amount, Color? fill, PrintFontSpec font)
            => new(new[] { "", label, "", "", "", "", ps.HidesAmount ? "" : Money(amount), "" }, fill, font);

        // Subtotal rows get the inner-subtotal fill; every other row of the summary section gets
        // the parent-row fill.
        ComposeSections(container, d, new ReportHeaderFooter(d), cols, Fill(ps.ColorHeaderEnabled, ps.ColorHeaderArgb),
            (s, r) => new Line(new[]
                {
                    r.Number, r.Name, r.Specification, ps.HidesQuantity ? "" : Number(r.Quantity), r.Unit,
                    ps.HidesUnitPriceFor(r.IsLumpSum) ? "" : Number(r.UnitPrice),
                    ps.HidesAmount || !r.ShowAmount ? "" : Money(r.Amount), r.Remarks,
                },
                r.IsSubtotal ? Fill(ps.ColorInnerSubtotalEnabled, ps.ColorInnerSubtotalArgb) : s.IsSummary ? Fill(ps.ColorParentEnabled, ps.ColorParentArgb) : null,
                r.IsSubtotal ? f.Subtotal : null),
            s =>
            {
                // Detail sections end with a single subtotal line.
                if (!s.IsSummary) return new List<Line> { total(s.SubtotalLabel, s.Subtotal, Fill(ps.ColorSectionSubtotalEnabled, ps.ColorSectionSubtotalArgb), f.Subtotal) };
                var fill = Fill(ps.ColorTotalEnabled, ps.ColorTotalArgb);
                // The summary uses the report's TotalAmount, TaxAmount and GrandTotal; a rate of
                // 10 gives the label 消費税（10%） and 8.5 gives 消費税（8.5%）.
                return new List<Line>
                {
                    total(s.SubtotalLabel, d.TotalAmount, fill, f.Total),
                    total($"消費税（{d.TaxRate:0.##}%）", d.TaxAmount, fill, f.Total),
                    total("税込合計", d.GrandTotal, fill, f.Total),
                };
            });
    }
}
