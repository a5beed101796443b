/*
 * Adds an outline to a PDF that has already been generated. The per-section page counts come from
 * the matching document class, and their sum is taken to be the final pages of the file, with any
 * earlier pages treated as cover and conditions. Sections are nested by DbLevel using a stack, and
 * the file is then rewritten in place.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EstimationHelper.Reports;

/// <summary>
/// 完成したPDFに PDF しおり(アウトライン)を後付けします。
/// セクションの階層(DbLevel)からしおりツリーを組み立て、PDFSharpで書き戻す。
/// </summary>
public static class PdfBookmarkWriter
{
    /// <summary>
    /// しおり付与。成功した場合 true。
    /// </summary>
    public static bool TryAddBookmarks(string pdfPath, EstimateReportData data, ReportKind kind = ReportKind.Estimate)
    {
        // Every exception becomes false instead of propagating.
        try
        {
            AddBookmarks(pdfPath, data, kind);
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    private static void AddBookmarks(string pdfPath, EstimateReportData data, ReportKind kind)
    {
        // セクションごとのページ数は帳票の種類ごとの導出を使う。
        var pageCounts = kind == ReportKind.Budget ? BudgetPdfDocument.SectionPageCounts(data) : EstimatePdfDocument.SectionPageCounts(data);
        var trailing = pageCounts.Sum();
        if (trailing == 0) return;

        using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
        // For example, 10 pages with section counts 2, 3 and 1 sum to 6, so offset is 4 and the
        // first section starts at page index 4.
        var offset = document.PageCount - trailing;
        // An estimate needs at least one leading page for the cover, while a budget may start
        // directly with its sections.
        if (offset < (kind == ReportKind.Budget ? 0 : 1)) return; // 想定外のページ数: 何もしない

        if (kind != ReportKind.Budget)
        {
            // 見積書は先頭に表紙、条件書があればその次のページ。
            document.Outlines.Add("表紙", document.Pages[0], true);
            if (offset >= 2 && HasConditionsPage(data)) document.Outlines.Add("見積条件書", document.Pages[1], true);
        }

        var stack = new List<(int Level, PdfOutline Node)>();
        var page = offset;
        for (var index = 0; index < data.Sections.Count; index++)
        {
            var section = data.Sections[index];
            // Stops if the counts run past the real page total, rather than indexing beyond the
            // last page.
            if (page >= document.PageCount) break;

            // 同じか深い階層のノードを閉じて親を決める。
            while (stack.Count > 0 && stack[^1].Level >= section.DbLevel) stack.RemoveAt(stack.Count - 1);
            var parent = stack.Count > 0 ? stack[^1].Node.Outlines : document.Outlines;
            var node = parent.Add(BookmarkTitle(section), document.Pages[page], true);
            stack.Add((section.DbLevel, node));
            page += pageCounts[index];
        }

        // 一時ファイルへ保存してから元のパスへ上書きする。
        var temp = pdfPath + ".bm.tmp";
        document.Save(temp);
        File.Copy(temp, pdfPath, true);
        File.Delete(temp);
    }

    /// <summary>
    /// 条件書のページが印字されるかを判定する。
    /// </summary>
    private static bool HasConditionsPage(EstimateReportData data) => !string.IsNullOrWhiteSpace(data.ConditionsText) && !data.SkipConditionsPrint;

    private static string BookmarkTitle(ReportSection section)
    {
        // This branch can return an empty string, unlike the deeper branch, which falls back to a
        // placeholder title.
        if (section.DbLevel <= 1) return Flatten(string.IsNullOrWhiteSpace(section.Title) ? section.ParentName : section.Title);

        var code = (section.ParentNumber ?? string.Empty).Trim();
        var name = Flatten(section.ParentName);
        var title = string.IsNullOrEmpty(code) ? name : code + " " + name;
        return string.IsNullOrWhiteSpace(title) ? "(無題)" : title;
    }

    /// <summary>
    /// "\r\n" is replaced first so that it becomes one space rather than two.
    /// </summary>
    internal static string Flatten(string? s) => (s ?? string.Empty).Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
}
