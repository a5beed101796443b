/*
 * Turns estimate nodes into rows of strings in Table, walking them in the order TreeOrder gives,
 * and then writes those rows as a CSV file or joins them into tab-separated clipboard text. For
 * each node, Table decides which cells are filled: quantity and unit for leaf detail rows and for
 * non-subtotal parents that have a unit, unit price only for leaf detail rows, and execution
 * columns only on request. Subtotal rows take their amounts from Aggregate. For the clipboard,
 * tabs and line breaks in values become spaces, so each node stays one row.
 */
using System.Globalization;
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper.Reports;

/// <summary>見積の行を CSV ファイルと、クリップボード用のタブ区切り文字列にする。</summary>
public static class CsvExporter
{
    /// <summary>
    /// The order here must match the cells built in Table.
    /// </summary>
    private static readonly string[] Headers = { "階層", "上位階層", "名称", "摘要", "数量", "単位", "単価", "金額", "備考" };
    private static readonly string[] ExecutionHeaders = { "実行数量", "実行単位", "実行単価", "実行金額", "粗利", "実行備考" };

    /// <param name="nodes">見積の行(Aggregate 設定済み)。ルート行は出力しない</param>
    public static void Export(IReadOnlyList<EstimateNode> nodes, CsvExportOptions o, string path)
    {
        // Each row goes through Line, which quotes a value such as a"b,c as "a""b,c".
        var lines = Table(nodes, o.Layout, o.IncludeExecution, o.IncludeSubtotalRows, o.IncludeHeaderRow).Select(Line);
        // UTF-8 is written with a byte-order mark.
        WriteLines(path, lines, o.Encoding == CsvTextEncoding.ShiftJis ? ShiftJis : new UTF8Encoding(true));
    }

    /// <summary>見積全体をタブ区切りにした文字列(Excel にそのまま貼り付けられる形)</summary>
    public static string ClipboardText(IReadOnlyList<EstimateNode> nodes) =>
        string.Join("\r\n", Table(nodes, CsvLayout.AllRows, false, true, true)
            .Select(r => string.Join("\t", r.Select(v => v.Replace('\t', ' ').Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ')))));

    private static IEnumerable<string[]> Table(IReadOnlyList<EstimateNode> nodes, CsvLayout layout,
        bool execution, bool subtotals, bool header)
    {
        // With execution on, the header is the base headers followed by the execution headers.
        if (header) yield return execution ? [.. Headers, .. ExecutionHeaders] : Headers;
        foreach (var (n, path) in TreeOrder(nodes))
        {
            // Subtotal rows are kept only when subtotals are requested; other rows are dropped
            // only when the layout is LeafOnly and the row is not a leaf.
            if (n.IsSubtotal ? !subtotals : layout == CsvLayout.LeafOnly && !n.IsLeaf) continue;
            bool detail = n.IsLeaf && !n.IsSubtotal;
            // A parent row with a unit, e.g. "式", still shows its quantity and unit, but not a
            // unit price.
            bool showQty = detail || (!n.IsSubtotal && n.Unit.Length > 0);
            // A subtotal row with no Aggregate counts as 0.
            var estimate = n.IsSubtotal ? n.Aggregate?.EstimateAmount ?? 0m : n.DisplayEstimateAmount;
            // Level is shifted down by one, so the root's direct children are written as level 1.
            var row = new List<string>
            {
                (n.Level - 1).ToString(CultureInfo.InvariantCulture), path, n.Name, n.Specification,
                showQty ? Num(n.Quantity) : "", showQty ? n.Unit : "",
                detail ? Num(n.DisplayEstimateUnitPrice) : "", Num(estimate), n.Remarks,
            };
            if (execution)
            {
                // Gross profit in the row is the estimate minus this actual amount.
                var actual = n.IsSubtotal ? n.Aggregate?.ActualAmount ?? 0m : n.DisplayActualAmount;
                row.AddRange(new[]
                {
                    showQty ? Num(n.ActualQuantity) : "", showQty ? n.ActualUnit : "",
                    detail ? Num(n.DisplayActualUnitPrice) : "", Num(actual), Num(estimate - actual), n.ExecutionRemarks,
                });
            }
            yield return row.ToArray();
        }
    }

    /// <summary>木の順(親→子、SortOrder 順)の行と、その上位の名称パス。見積のルート行(Level 1)は含めない</summary>
    internal static IEnumerable<(EstimateNode Node, string Path)> TreeOrder(IReadOnlyList<EstimateNode> nodes)
    {
        // Maps each node Id to the full name path of that node, so a child can look up its
        // parent's path; this relies on InTreeOrder yielding parents before children.
        var paths = new Dictionary<long, string>();
        foreach (var n in EstimateCompareService.InTreeOrder(nodes))
        {
            var path = n.ParentId is long p && paths.TryGetValue(p, out var parentPath) ? parentPath : string.Empty;
            // The root stores an empty path; child A stores "A"; grandchild B stores "A > B" and
            // is yielded with the path "A".
            paths[n.Id] = n.Level <= 1 ? path : path.Length == 0 ? n.Name : path + " > " + n.Name;
            if (n.Level > 1) yield return (n, path);
        }
    }

    /// <summary>
    /// Windows code page 932, the Japanese Shift_JIS encoding.
    /// </summary>
    internal static Encoding ShiftJis => Encoding.GetEncoding(932);

    /// <summary>
    /// Up to four decimals, no grouping, invariant culture: 1234.50 gives "1234.5" and 2.00 gives
    /// "2".
    /// </summary>
    internal static string Num(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>CSV の 1 行。カンマ・引用符・改行を含む値は引用符で囲む</summary>
    internal static string Line(IEnumerable<string> values) =>
        string.Join(",", values.Select(v => v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v));

    /// <summary>
    /// Lines are joined with CRLF, and a final CRLF ends the file.
    /// </summary>
    internal static void WriteLines(string path, IEnumerable<string> lines, Encoding encoding) =>
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", encoding);
}
