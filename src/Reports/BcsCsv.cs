/*
 * Writes one estimate to a Shift_JIS CSV and reads such a file back as a new estimate. Each
 * Columns entry pairs a header with the getter that Write uses and the setter that Read uses, so
 * one edit there changes the output, the parsing and the header check together. Read parses and
 * checks every row before it inserts any. It then inserts the rows in file order and gives each
 * one, as its parent, the last row inserted one level higher.
 */
using System.Globalization;
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper.Reports;

/// <summary>
/// BCS 連携用 CSV(Shift_JIS)。1 行 = 見積の 1 行で、先頭列が階層(1=見積)。
/// 列の並びは <see cref="Columns"/> だけで決まり、書き出しと取り込みの両方がこれを使う。
/// </summary>
public static class BcsCsv
{
    /// <summary>
    /// Read hands cell c to setter c, so the order here matters. Level passes through Dec and a
    /// cast: "2.7" becomes 2 and a blank cell becomes 0, which the level check in Read rejects.
    /// </summary>
    private static readonly (string Header, Func<EstimateNode, string> Get, Action<EstimateNode, string> Set)[] Columns =
    {
        ("階層", n => n.Level.ToString(CultureInfo.InvariantCulture), (n, v) => n.Level = (int)Dec(v)),
        ("名称", n => n.Name, (n, v) => n.Name = v),
        ("摘要", n => n.Specification, (n, v) => n.Specification = v),
        ("数量", n => CsvExporter.Num(n.Quantity), (n, v) => n.Quantity = Dec(v)),
        ("単位", n => n.Unit, (n, v) => n.Unit = v),
        ("単価", n => CsvExporter.Num(n.EstimateUnitPrice), (n, v) => n.EstimateUnitPrice = Dec(v)),
        ("備考", n => n.Remarks, (n, v) => n.Remarks = v),
        ("実行数量", n => CsvExporter.Num(n.ActualQuantity), (n, v) => n.ActualQuantity = Dec(v)),
        ("実行単位", n => n.ActualUnit, (n, v) => n.ActualUnit = v),
        ("実行単価", n => CsvExporter.Num(n.ActualUnitPrice), (n, v) => n.ActualUnitPrice = Dec(v)),
        ("実行備考", n => n.ExecutionRemarks, (n, v) => n.ExecutionRemarks = v),
        ("税率", n => CsvExporter.Num(n.TaxRate), (n, v) => n.TaxRate = Dec(v)),
        ("階層行", n => Flag(n.IsHierarchy), (n, v) => n.IsHierarchy = v == "1"),
        ("小計行", n => Flag(n.IsSubtotal), (n, v) => n.IsSubtotal = v == "1"),
        ("経費行", n => Flag(n.IsExpense), (n, v) => n.IsExpense = v == "1"),
        ("数量合わせ", n => Flag(n.ScaleByQuantity), (n, v) => n.ScaleByQuantity = v == "1"),
    };

    /// <param name="nodes">見積のルート行とその配下</param>
    public static void Write(IReadOnlyList<EstimateNode> nodes, long rootId, string path)
    {
        var rows = new List<EstimateNode> { nodes.First(n => n.Id == rootId) };
        rows.AddRange(CsvExporter.TreeOrder(nodes).Select(x => x.Node));
        var lines = rows.Select(n => CsvExporter.Line(Columns.Select(c => c.Get(n))))
            .Prepend(CsvExporter.Line(Columns.Select(c => c.Header)));
        CsvExporter.WriteLines(path, lines, CsvExporter.ShiftJis);
    }

    /// <summary>BCS CSV から新しい見積を作り、そのルート行の ID を返す</summary>
    /// <exception cref="InvalidDataException">BCS CSV の形式でないとき(何も追加しない)</exception>
    public static long Read(string path)
    {
        var table = CsvReader.ReadCsv(CsvReader.ReadFileText(path));
        // Fewer than two rows means there is no data row. Only the first Columns.Length header
        // cells are trimmed and compared, so extra trailing columns pass, but a missing or renamed
        // header rejects the file.
        if (table.Count < 2 || !table[0].Select(h => h.Trim()).Take(Columns.Length).SequenceEqual(Columns.Select(c => c.Header)))
            throw new InvalidDataException("BCS CSV の形式ではありません。\nBCS CSV出力で書き出したファイルを選んでください。");

        // 全行を読んでから登録する(途中で形式違いが見つかったら何も追加しない)
        var nodes = new List<EstimateNode>();
        for (int i = 1; i < table.Count; i++)
        {
            if (table[i].All(string.IsNullOrWhiteSpace)) continue;
            var node = new EstimateNode();
            try
            {
                // A short row reads its missing trailing cells as empty, which gives 0 for numbers
                // and false for flags.
                for (int c = 0; c < Columns.Length; c++)
                    Columns[c].Set(node, c < table[i].Count ? table[i][c] : string.Empty);
            }
            catch (FormatException)
            {
                throw new InvalidDataException($"{i + 1} 行目の数値が読めません。");
            }
            // The first row must be level 1. Each later row must be at least 2 and at most one
            // level deeper than the row before it, capped at MaxLevel, so a file holds exactly one
            // root. After a level 3 row, levels 2 to 4 pass.
            int expectedMax = nodes.Count == 0 ? 1 : Math.Min(EstimateIntegrity.MaxLevel, nodes[nodes.Count - 1].Level + 1);
            if (node.Level > expectedMax || node.Level < (nodes.Count == 0 ? 1 : 2))
                throw new InvalidDataException($"{i + 1} 行目の階層 ({node.Level}) が正しくありません。");
            nodes.Add(node);
        }
        if (nodes.Count == 0)
            throw new InvalidDataException("BCS CSV に取り込む行がありません。");

        var repo = new NodeRepository();
        // parents[k] is the ID of the latest row inserted at level k. The level check above
        // guarantees that parents[Level - 1] is already set when a row reads it.
        var parents = new long[7];
        var sortOrders = new Dictionary<long, int>();
        foreach (var node in nodes)
        {
            if (node.Level == 1)
            {
                // A new root goes after the existing roots. With no roots, DefaultIfEmpty(-1)
                // gives sort order 0.
                node.SortOrder = repo.GetRoots().Select(r => r.SortOrder).DefaultIfEmpty(-1).Max() + 1;
            }
            else
            {
                long parentId = parents[node.Level - 1];
                node.ParentId = parentId;
                node.SortOrder = sortOrders.TryGetValue(parentId, out var s) ? s : 0;
                sortOrders[parentId] = node.SortOrder + 1;
            }
            parents[node.Level] = repo.Insert(node);
        }
        return parents[1];
    }

    private static string Flag(bool value) => value ? "1" : "";

    /// <summary>
    /// A blank cell gives 0. Invariant culture with NumberStyles.Number reads "1,234.5" as 1234.5,
    /// and text that is not a number throws FormatException, which Read reports with the row
    /// number.
    /// </summary>
    private static decimal Dec(string v) =>
        string.IsNullOrWhiteSpace(v) ? 0m : decimal.Parse(v.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
}
