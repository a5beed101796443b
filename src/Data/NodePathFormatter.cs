/*
 * Gives names for each level and a readable path for a row.
 */
using EstimationHelper.Models;
using EstimationHelper.Reports;

namespace EstimationHelper.Data;

/// <summary>階層の呼び名と、行の位置を示すパス文字列。</summary>
public static class NodePathFormatter
{
    /// <summary>レベルごとの呼び名（添字 = <see cref="EstimateNode.Level"/>）。</summary>
    public static readonly string[] LevelNames = ["", "見積", "工種", "種別", "細目", "明細", "明細行"];

    /// <summary>見積（ルート）の下からこの行までの名前を「 > 」でつないだもの（例: 工種 > 種別 > 名称）。</summary>
    public static string PathOf(EstimateNode n, IReadOnlyList<EstimateNode> all)
    {
        var parts = new List<string>();
        // Walks up while the current row has a parent, so the root's name is left out; a parent
        // absent from all ends the walk. Example: root > A > B > C gives "A > B > C".
        for (EstimateNode? cur = n; cur is { ParentId: { } parentId }; cur = all.FirstOrDefault(x => x.Id == parentId))
            parts.Insert(0, PdfBookmarkWriter.Flatten(cur.Name));
        return parts.Count == 0 ? PdfBookmarkWriter.Flatten(n.Name) : string.Join(" > ", parts);
    }
}
