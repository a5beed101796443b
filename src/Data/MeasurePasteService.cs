/*
 * Keeps a per-parent counter of next sort orders that the local Add shares, so rows under each
 * parent keep their input order after any existing children. Insert fills in each node's Id, which
 * lets a newly made trade row serve as a parent at once.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>積算ヘルパーの集計行を、見積の階層の下へ明細行として追加する（有償機能の本体）。</summary>
public static class MeasurePasteService
{
    /// <summary>
    /// <paramref name="rows"/> を <paramref name="parent"/> の末尾へ追加する。各行は <see cref="MeasureImportOptions.ApplyTo"/> で書く。
    /// GroupByTrade のときは工種ごとに階層を 1 つ作り (同じ名前の階層が既にあればそれを使う)、その下へ入れる。
    /// 工種が空の行と、階層を作る余地がない (親が L4 より深い) ときは親の直下へ入れる。
    /// </summary>
    /// <returns>追加した行 (作った階層を含む) の Id。</returns>
    public static List<long> Paste(NodeRepository repo, EstimateNode parent, IReadOnlyList<MeasureRow> rows, MeasureImportOptions options)
    {
        var children = repo.GetSubtreeOf(parent.Id).Where(n => n.ParentId == parent.Id).ToList();
        var nextSort = new Dictionary<long, int> { [parent.Id] = NextSort(children) };
        var tradeNodes = new Dictionary<string, EstimateNode>(StringComparer.Ordinal);
        var newIds = new List<long>();
        // Grouping needs room for two more levels, so it is off when parent.Level is 5 or more.
        var group = options.GroupByTrade && parent.Level < 5;

        void Add(EstimateNode under, EstimateNode node)
        {
            node.ParentId = under.Id;
            node.Level = under.Level + 1;
            node.SortOrder = nextSort[under.Id]++;
            newIds.Add(repo.Insert(node));
        }

        foreach (var r in rows)
        {
            var under = parent;
            var trade = r.TradeLabel.Trim();
            if (group && trade.Length > 0)
            {
                if (!tradeNodes.TryGetValue(trade, out under))
                {
                    // An existing child is reused only if it has the trade's exact name and is
                    // neither a subtotal nor a leaf; a reused row is not added to the returned
                    // ids.
                    under = children.FirstOrDefault(c => c.Name == trade && !c.IsSubtotal && !c.IsLeaf);
                    if (under is null)
                    {
                        under = new EstimateNode { Name = trade, IsHierarchy = true };
                        Add(parent, under);
                        nextSort[under.Id] = 0;
                    }
                    else
                    {
                        nextSort[under.Id] = NextSort(repo.GetChildren(under.Id));
                    }
                    tradeNodes[trade] = under;
                }
            }
            var node = new EstimateNode();
            options.ApplyTo(node, r);
            Add(under, node);
        }
        return newIds;
    }

    /// <summary>
    /// Next free sort order after the largest: orders 0, 1 and 4 give 5, and no siblings give 0.
    /// </summary>
    private static int NextSort(IEnumerable<EstimateNode> siblings)
        => siblings.Select(n => n.SortOrder).DefaultIfEmpty(-1).Max() + 1;
}
