/*
 * Lays out section pages for QuestPDF documents. ComposeSections splits each section's rows into
 * pages of PerPage rows and appends the caller's total lines to the last page. Each page gets a
 * header row from ReportHeaderFooter, a heading row, the table lines and a footer. Callers supply
 * the columns, the conversion from a row to a Line and the total lines. PageCounts uses the same
 * PagesOf arithmetic, so counts computed ahead of time match the pages actually drawn.
 */
using System.Collections.Generic;
using System.Linq;
using EstimationHelper.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Color = QuestPDF.Infrastructure.Color;

namespace EstimationHelper.Reports;

/// <summary>
/// 見積書・実行予算書で共用する区分ページ（見出し・表・脚注）の描画。
/// 1区分は RowsPerPage 行ずつのページに分け、末尾のページに計の行を付ける。
/// </summary>
internal static class ReportTable
{
    /// <summary>A4 横（pt）。</summary>
    public const float PageWidth = 841.89f, PageHeight = 595.28f;

    /// <summary>表の見出し行の高さ（pt）。</summary>
    private const float HeadingHeight = 20f;

    /// <summary>表の列。Width が正なら固定幅（pt）、負なら相対幅。Numeric の列は計の行でも欄の配置を保つ。</summary>
    internal sealed record Column(string Header, float Width, PrintFontSpec Font, bool Numeric = false);

    /// <summary>表の1行。Font は欄の書体に代えて使う書体（小計・合計行）。</summary>
    internal sealed record Line(string[] Cells, Color? Fill = null, PrintFontSpec? Font = null);

    /// <summary>区分ごとのページ数（行数 ÷ RowsPerPage の切り上げ、最低1）。</summary>
    public static int[] PageCounts(EstimateReportData data) => data.Sections.Select(s => PagesOf(s, data.PageSettings)).ToArray();

    /// <summary>
    /// A RowsPerPage of zero or less is treated as 1, which avoids a division by zero below.
    /// </summary>
    private static int PerPage(PageSettings ps) => Math.Max(1, ps.RowsPerPage);

    /// <summary>
    /// Rounds up. For example, 25 rows at 10 per page gives (25+9)/10 = 3. Zero rows still gives
    /// one page, which carries the heading and the total lines.
    /// </summary>
    private static int PagesOf(ReportSection s, PageSettings ps) => Math.Max(1, (s.Rows.Count + PerPage(ps) - 1) / PerPage(ps));

    /// <summary>ARGB の塗りつぶし色（無効なら null）。</summary>
    public static Color? Fill(bool enabled, int argb) => enabled ? Color.FromHex($"#{argb & 0xFFFFFF:X6}") : null;

    /// <summary>
    /// Formats a whole-number amount with separators, for example 1234.4 gives "1,234". Null gives
    /// an empty string.
    /// </summary>
    public static string Money(decimal? v) => v?.ToString("#,##0") ?? string.Empty;

    /// <summary>
    /// Keeps up to two decimals, for example 12.5 gives "12.5" and 3 gives "3". Null gives an empty
    /// string.
    /// </summary>
    public static string Number(decimal? v) => v?.ToString("#,##0.##") ?? string.Empty;

    /// <summary>A4 横とページ設定の余白。</summary>
    public static void SetPage(PageDescriptor page, PageSettings ps)
    {
        page.Size(PageWidth, PageHeight);
        // Negative margins are treated as 0, and millimeters are converted to points with PtPerMm.
        page.MarginLeft(Math.Max(0f, ps.MarginLeftMm) * CoverPdfRenderer.PtPerMm);
        page.MarginTop(Math.Max(0f, ps.MarginTopMm) * CoverPdfRenderer.PtPerMm);
        page.MarginRight(Math.Max(0f, ps.MarginRightMm) * CoverPdfRenderer.PtPerMm);
        page.MarginBottom(Math.Max(0f, ps.MarginBottomMm) * CoverPdfRenderer.PtPerMm);
    }

    /// <summary>全区分のページを描く。totals は区分末尾のページに付ける計の行。</summary>
    public static void ComposeSections(IDocumentContainer doc, EstimateReportData data, ReportHeaderFooter hf, Column[] cols, Color? headingFill,
        Func<ReportSection, ReportSectionRow, Line> rowLine, Func<ReportSection, List<Line>> totals)
    {
        var ps = data.PageSettings;
        var per = PerPage(ps);
        // Height left for table rows: the page height minus the top and bottom margins, the header
        // row, the footer (only when HasFooter), the table padding and the heading row. These
        // deductions must match what the page actually lays out, or rows overflow the page.
        var room = PageHeight - (Math.Max(0f, ps.MarginTopMm) + Math.Max(0f, ps.MarginBottomMm)) * CoverPdfRenderer.PtPerMm - ReportHeaderFooter.HeaderRowHeight
                   - (ps.HasFooter ? ReportHeaderFooter.FooterPaddingTop + ReportHeaderFooter.FooterRowHeight : 0f)
                   - ReportHeaderFooter.TablePaddingTop - HeadingHeight;
        // The same heading line, in the header font and headingFill, is drawn at the top of every
        // page.
        var heading = new Line(cols.Select(c => c.Header).ToArray(), headingFill, ps.Fonts.Header);
        foreach (var section in data.Sections)
        {
            var pages = PagesOf(section, ps);
            var tail = totals(section);
            // The number of rows on the last page. For example, 25 rows at 10 per page over 3
            // pages leaves 25 − 20 = 5.
            var lastRows = section.Rows.Count - (pages - 1) * per;
            // 行の高さは RowHeightPt。末尾ページの行と計が収まらないときは縮める。
            var rowHeight = Math.Max(8f, Math.Min(ps.RowHeightPt, room / Math.Max(per, lastRows + tail.Count)));
            for (var p = 0; p < pages; p++)
            {
                // Takes this page's slice of rows and converts each one with the caller's rowLine.
                var lines = section.Rows.Skip(p * per).Take(per).Select(r => rowLine(section, r)).ToList();
                // Total lines go only on the last page, so they follow the final data row.
                if (p == pages - 1) lines.AddRange(tail);
                doc.Page(page =>
                {
                    SetPage(page, ps);
                    // The page label such as "2/3" is shown only when a section spans more than
                    // one page.
                    page.Header().Height(ReportHeaderFooter.HeaderRowHeight)
                        .Row(r => hf.ComposeHeaderRow(r, section, pages > 1 ? $"{p + 1}/{pages}" : string.Empty));
                    page.Content().PaddingTop(ReportHeaderFooter.TablePaddingTop).Column(c =>
                    {
                        ComposeLine(c.Item().Height(HeadingHeight), cols, heading, HeadingHeight, true);
                        foreach (var line in lines) ComposeLine(c.Item().Height(rowHeight), cols, line, rowHeight, false);
                    });
                    // ReportHeaderFooter draws the footer for the section.
                    hf.ComposeFooter(page, section);
                });
            }
        }
    }

    /// <summary>
    /// Draws one table row as bordered cells, one per column, with cell i taking line.Cells[i].
    /// </summary>
    private static void ComposeLine(IContainer container, Column[] cols, Line line, float height, bool heading)
    {
        (line.Fill is { } fill ? container.Background(fill) : container).Row(row =>
        {
            for (var i = 0; i < cols.Length; i++)
            {
                var col = cols[i];
                // A line's own font, used for subtotal and total rows, overrides the column font.
                var font = line.Font ?? col.Font;
                // A line without its own font uses the column's alignment. A line with a font uses
                // that font's alignment, except in numeric columns of non-heading lines, which
                // keep the column alignment so figures stay aligned in total rows.
                var align = line.Font == null || (col.Numeric && !heading) ? col.Font.Align : line.Font.Align;
                // A positive Width is a fixed width in points; a negative one is a relative share,
                // for example −2 gives RelativeItem(2).
                var cell = (col.Width > 0 ? row.ConstantItem(col.Width) : row.RelativeItem(-col.Width))
                    .Border(0.3f).BorderColor(Colors.Black).PaddingHorizontal(3f);
                cell = align switch
                {
                    PrintTextAlign.Center => cell.AlignCenter(),
                    PrintTextAlign.Right => cell.AlignRight(),
                    _ => cell.AlignLeft(),
                };
                var text = line.Cells[i];
                cell.AlignMiddle().Text(t =>
                {
                    // Allows as many text lines as fit in the row, with at least one. For example,
                    // height 18 at size 9 gives 16/12.15, so 1 line; height 30 gives 2 lines.
                    t.ClampLines((int)Math.Max(1, (height - 2f) / (font.EffectiveSize * 1.35f)));
                    var span = t.Span(text).FontFamily(font.EffectiveFamily).FontSize(font.EffectiveSize);
                    if (font.Bold) span.Bold();
                });
            }
        });
    }
}
