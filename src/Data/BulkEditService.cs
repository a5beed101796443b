/*
 * Bulk-edits estimate rows in memory and saves each row that changed. MultiplyPrices scales the
 * unit prices of detail rows, and ConvertText reformats the chosen text columns. Both skip columns
 * linked to a source and count a row only when a value actually changed. Save writes the row and
 * copies its fields into its link targets within the same row list.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// ツールタブの一括編集（単価の一括変更・文字の一括変換）。リンク中の列はリンク元に任せて変えない。
/// </summary>
public static class BulkEditService
{
    /// <summary>文字の一括変換の対象にできる列（グリッド列名・値の読み書き）。</summary>
    private static readonly (string Column, Func<EstimateNode, string> Get, Action<EstimateNode, string> Set)[] TextColumns =
    {
        ("colName", n => n.Name, (n, v) => n.Name = v),
        ("colSpec", n => n.Specification, (n, v) => n.Specification = v),
        ("colUnit", n => n.Unit, (n, v) => n.Unit = v),
        ("colRemarks", n => n.Remarks, (n, v) => n.Remarks = v),
    };

    /// <summary>
    /// 明細行（小計・経費行を除く葉行）の見積単価・実行単価に倍率を掛け、端数処理して保存する。
    /// 変わった行の数を返す。
    /// </summary>
    public static int MultiplyPrices(NodeRepository repo, IEnumerable<EstimateNode> rows, decimal rate, bool estimate, bool actual, RoundMode mode)
    {
        var list = rows.ToList();
        int count = 0;
        foreach (var n in list.Where(r => r.IsLeaf && !r.IsSubtotal && !r.IsExpenseRow))
        {
            // A linked price column keeps its value; otherwise, e.g. 1,234 at rate 1.1 is 1,357.4
            // before RoundAmount applies the mode.
            var est = estimate && !LinkFieldCatalog.IsLinkedColumn(n, "colEstU")
                ? Rounding.RoundAmount(n.EstimateUnitPrice * rate, mode) : n.EstimateUnitPrice;
            var act = actual && !LinkFieldCatalog.IsLinkedColumn(n, "colActU")
                ? Rounding.RoundAmount(n.ActualUnitPrice * rate, mode) : n.ActualUnitPrice;
            // A row whose new prices equal the old ones, e.g. a price of 0, is neither saved nor
            // counted.
            if (est == n.EstimateUnitPrice && act == n.ActualUnitPrice) continue;
            n.EstimateUnitPrice = est;
            n.ActualUnitPrice = act;
            Save(repo, n, list);
            count++;
        }
        return count;
    }

    /// <summary>
    /// 選んだ列（colName/colSpec/colUnit/colRemarks）の文字を整形して保存する。
    /// 名称は改行の前後を別々に整形する（自動変換の名称・名称2行目と同じ扱い）。変わった行の数を返す。
    /// </summary>
    public static int ConvertText(NodeRepository repo, IEnumerable<EstimateNode> rows, ICollection<string> columns, TextConvertMode mode, bool skipSpace)
    {
        var list = rows.ToList();
        int count = 0;
        foreach (var n in list)
        {
            bool changed = false;
            foreach (var (column, get, set) in TextColumns)
            {
                if (!columns.Contains(column) || LinkFieldCatalog.IsLinkedColumn(n, column)) continue;
                // Null text is treated as empty so that conversion and comparison still work.
                var before = get(n) ?? string.Empty;
                // For names, the text on both sides of a newline uses the same mode and space
                // option.
                var after = column == "colName"
                    ? TextConvert.ApplySplitByNewline(before, mode, skipSpace, mode, skipSpace)
                    : TextConvert.Apply(before, mode, skipSpace);
                if (after == before) continue;
                set(n, after);
                changed = true;
            }
            if (!changed) continue;
            Save(repo, n, list);
            count++;
        }
        return count;
    }

    /// <summary>
    /// 行を保存する。リンク元なら、手元のリンク先の行にも同じ値を写す（あとでリンク先を保存するとき古い値で上書きしないため）。
    /// </summary>
    private static void Save(NodeRepository repo, EstimateNode n, List<EstimateNode> rows)
    {
        repo.Update(n);
        // Targets are looked up only in the passed rows; copying keeps their in-memory values
        // current for later saves.
        foreach (var target in LinkService.TargetsOf(n.Id, rows)) LinkService.CopyFields(n, target, target.LinkFields);
    }
}
