/*
 * Holds one report section's data as plain settable properties: heading texts, rows, totals and
 * whether it is the summary. The Excel and PDF writers read these values; nothing here computes
 * the totals.
 */
using System.Collections.Generic;

namespace EstimationHelper.Reports;

/// <summary>
/// 帳票の1区分（総括表、または1つの親行の内訳）。
/// </summary>
public sealed class ReportSection
{
    /// <summary>見出しに出す区分名（例: 総括表、Ａ 仮設工事 内訳）。</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>親行の階層（総括表は見積行の 1）。</summary>
    public int DbLevel { get; set; }

    public string ParentName { get; set; } = string.Empty;

    /// <summary>親行が上の区分で振られた番号。</summary>
    public string ParentNumber { get; set; } = string.Empty;

    /// <summary>見積から親行までの名称の道筋（「 > 」区切り）。</summary>
    public string Breadcrumb { get; set; } = string.Empty;

    public List<ReportSectionRow> Rows { get; set; } = new();

    /// <summary>区分の見積金額の計（小計行を除く）。</summary>
    public decimal Subtotal { get; set; }

    /// <summary>区分の実行金額の計（小計行を除く）。</summary>
    public decimal ActualSubtotal { get; set; }

    /// <summary>区分末尾の計の行のラベル。</summary>
    public string SubtotalLabel { get; set; } = string.Empty;

    /// <summary>
    /// When true, the exporters color the closing row as the total and add the tax and grand-total
    /// rows. SectionValue also returns tax and grand total only for such a section.
    /// </summary>
    public bool IsSummary { get; set; }
}
