/*
 * Renders the execution-budget PDF by giving ReportTable.ComposeSections a ten-column layout and
 * two callbacks. The row callback lays out each section row as its estimate amount, the actual
 * quantity, unit, unit price and amount, gross profit and profit rate. The section callback
 * returns one line: the section subtotal, or the total for the summary section. Fills apply only
 * when BudgetNoColor is off and the matching color option is on.
 */
using System.Collections.Generic;
using QuestPDF.Infrastructure;
using static EstimationHelper.Reports.ReportTable;

namespace EstimationHelper.Reports;

/// <summary>
/// 実行予算書の PDF（総括表・内訳の区分に、見積金額と実行側の数量・単位・単価・金額・粗利益）。表紙・条件書は付けない。
/// </summary>
public sealed class BudgetPdfDocument : IDocument
{
    private readonly EstimateReportData _data;

    public BudgetPdfDocument(EstimateReportData data) => _data = data;

    /// <summary>区分ごとのページ数（描く通り）。</summary>
    public static int[] SectionPageCounts(EstimateReportData data) => PageCounts(data);

    public void Compose(IDocumentContainer container)
    {
        var d = _data;
        var ps = d.PageSettings;
        var f = ps.Fonts;
        // BudgetNoColor turns off every fill, whatever the individual color settings are.
        var color = !ps.BudgetNoColor;
        Column[] cols =
        {
            new(ps.HdrNumber, 36f, f.Number),
            new(ps.HdrName, -3f, f.Name),
            new("見積金額", 80f, f.Amount, true),
            new("実行数量", 56f, f.Qty, true),
            new(ps.HdrUnit, 36f, f.Unit),
            new("実行単価", 72f, f.UnitPrice, true),
            new("実行金額", 80f, f.Amount, true),
            new("粗利益", 80f, f.Amount, true),
            new("粗利率", 48f, f.Amount, true),
            new(ps.HdrRemarks, -2f, f.Remarks),
        };

        // Profit rate from estimate and actual, e.g. 1,000 and 850 give 15.0%, and an actual above
        // the estimate gives a negative rate; a zero estimate gives an empty cell instead of
        // dividing by zero.
        static string rate(decimal amount, decimal actual) => amount == 0 ? "" : $"{decimal.Round((amount - actual) / amount * 100m, 1, MidpointRounding.AwayFromZero):0.0}%";

        // The total line's gross profit is the section's estimate subtotal minus its actual
        // subtotal.
        ComposeSections(container, d, new ReportHeaderFooter(d, titlePrefix: "実行予算"), cols, Fill(color && ps.ColorHeaderEnabled, ps.ColorHeaderArgb),
            (s, r) => new Line(new[]
                {
                    r.Number, r.Name, Money(r.Amount), Number(r.ActualQuantity), r.ActualUnit, Number(r.ActualUnitPrice),
                    Money(r.ActualAmount), Money(r.GrossProfit), rate(r.Amount, r.ActualAmount), r.ExecutionRemarks,
                },
                r.IsSubtotal ? Fill(color && ps.ColorInnerSubtotalEnabled, ps.ColorInnerSubtotalArgb) : null,
                r.IsSubtotal ? f.Subtotal : null),
            s => new List<Line>
            {
                new(new[] { "", s.SubtotalLabel, Money(s.Subtotal), "", "", "", Money(s.ActualSubtotal), Money(s.Subtotal - s.ActualSubtotal), rate(s.Subtotal, s.ActualSubtotal), "" },
                    s.IsSummary ? Fill(color && ps.ColorTotalEnabled, ps.ColorTotalArgb) : Fill(color && ps.ColorSectionSubtotalEnabled, ps.ColorSectionSubtotalArgb),
                    s.IsSummary ? f.Total : f.Subtotal),
            });
    }
}
