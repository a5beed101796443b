/*
 * Searches and replaces text in four text columns of estimate rows, using ordinal, case-sensitive
 * matching. Find lists every matching row and column pair. ReplaceIn changes one column in memory
 * unless that column is copied from a link source. ReplaceAll runs the two over every hit and then
 * saves each changed row once.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// 見積の行の文字の検索と置換。対象は名称・摘要・備考・実行備考。
/// リンク先の行で、リンク元から写している列は置換しない。
/// </summary>
public static class FindReplaceService
{
    /// <summary>対象の列（グリッドの列名）と値の読み書き。</summary>
    private static readonly (string Column, Func<EstimateNode, string> Get, Action<EstimateNode, string> Set)[] Columns =
    [
        ("colName", n => n.Name ?? "", (n, v) => n.Name = v),
        ("colSpec", n => n.Specification ?? "", (n, v) => n.Specification = v),
        ("colRemarks", n => n.Remarks ?? "", (n, v) => n.Remarks = v),
        ("colExecRemarks", n => n.ExecutionRemarks ?? "", (n, v) => n.ExecutionRemarks = v),
    ];

    /// <summary><paramref name="text"/> を含む（行, 列）を、行の順・列の順に挙げる。</summary>
    public static List<(EstimateNode Node, string Column)> Find(IEnumerable<EstimateNode> rows, string text)
        => string.IsNullOrEmpty(text)
            ? []
            : rows.SelectMany(n => Columns.Where(c => c.Get(n).Contains(text)).Select(c => (n, c.Column))).ToList();

    /// <summary>リンク元から写している列でなければ、行の 1 列を置換する（保存はしない）。</summary>
    public static bool ReplaceIn(EstimateNode node, string column, string find, string replace)
    {
        // First throws when column is not one of the four names in Columns.
        var c = Columns.First(x => x.Column == column);
        if (LinkFieldCatalog.IsLinkedColumn(node, column) || !c.Get(node).Contains(find)) return false;
        c.Set(node, c.Get(node).Replace(find, replace));
        return true;
    }

    /// <summary>すべて置換して保存し、置換した列の数を返す。</summary>
    public static int ReplaceAll(NodeRepository repo, IEnumerable<EstimateNode> rows, string find, string replace)
    {
        // ToList applies every replacement before any row is saved; the count is of columns, so a
        // row changed in two columns counts twice but is saved once.
        var hits = Find(rows, find).Where(h => ReplaceIn(h.Node, h.Column, find, replace)).ToList();
        // リンク先を先に保存する。後でリンク元を保存すると、リンク先の写しの列も新しい値になる。
        foreach (var n in hits.Select(h => h.Node).Distinct().OrderBy(n => n.IsLinkTarget ? 0 : 1))
            repo.Update(n);
        return hits.Count;
    }
}
