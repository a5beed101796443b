/*
 * Checks and repairs level, parent and sibling order for an estimate tree stored as a flat list of
 * nodes linked by ParentId. Check and Repair each build a parent-to-children map and walk
 * depth-first from the given root, so nodes not reachable from that root are ignored. Check only
 * reports issues. Repair computes new placements, saves them through the repository and then
 * updates the in-memory nodes to match. Describe turns Check's issues into a summary for the user.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// 見積木の整合性チェック・修復。
///
/// <para>
/// 木の構造( <see cref="EstimateNode.ParentId"/> )を正本とし、
/// レベルは深さ(ルートが 1)に揃える。ただし <see cref="MaxLevel"/> 止まりで、
/// それより深い行は親の下に付け直す。
/// </para>
/// </summary>
public static class EstimateIntegrity
{
    /// <summary>受け入れるレベルの上限(表示上は L5)。</summary>
    public const int MaxLevel = 6;

    /// <summary>親→子(ソート順)の対応表。</summary>
    private static Dictionary<long, List<EstimateNode>> ChildrenByParent(List<EstimateNode> nodes)
        => nodes.Where(n => n.ParentId.HasValue)
                .GroupBy(n => n.ParentId!.Value)
                .ToDictionary(g => g.Key, g => g.OrderBy(x => x.SortOrder).ThenBy(x => x.Id).ToList());

    /// <summary>
    /// 整合性を調べる(正本は変えない。木の構造だけを辿る)。
    /// </summary>
    public static List<IntegrityIssue> Check(List<EstimateNode> nodes, long rootId)
    {
        var root = nodes.FirstOrDefault(n => n.Id == rootId);
        var issues = new List<IntegrityIssue>();
        // A missing root yields an empty list, the same result as a tree with no problems.
        if (root == null) return issues;

        var children = ChildrenByParent(nodes);

        void Walk(EstimateNode n, int level)
        {
            // TooDeep takes precedence, so a node past MaxLevel is never also reported as a
            // mismatch. For example, depth 7 stored as level 7 is still TooDeep.
            if (level > MaxLevel)
                issues.Add(new IntegrityIssue(n.Id, n.Name, IntegrityKind.TooDeep, n.Level, level));
            else if (n.Level != level)
                issues.Add(new IntegrityIssue(n.Id, n.Name, IntegrityKind.LevelMismatch, n.Level, level));

            if (children.TryGetValue(n.Id, out var kids))
                foreach (var k in kids) Walk(k, level + 1);
        }
        Walk(root, 1);
        return issues;
    }

    /// <summary>
    /// 問題を直す(見積1つぶんを再配置して保存し、直した件数を返す)。
    /// 兄弟間の並びは SortOrder 昇順、同値は Id 昇順に従い、0 始まりで振り直す。
    /// </summary>
    public static int Repair(NodeRepository repo, List<EstimateNode> nodes, long rootId)
    {
        var root = nodes.FirstOrDefault(n => n.Id == rootId);
        if (root == null) return 0;
        var children = ChildrenByParent(nodes);

        var placements = new List<(long Id, long? ParentId, int Level, int SortOrder)>();
        var sortCounter = new Dictionary<long, int>();

        void Walk(EstimateNode n, long? parentId, int level)
        {
            // The root keeps sort 0 and uses no counter. Every other node takes the next number
            // under its new parent, so siblings are renumbered 0, 1, 2 in walk order.
            int sort = 0;
            if (parentId.HasValue)
            {
                sort = sortCounter.GetValueOrDefault(parentId.Value);
                sortCounter[parentId.Value] = sort + 1;
            }
            // Only rows whose parent, level or sort actually change are recorded, so the return
            // value counts changed rows.
            if (n.ParentId != parentId || n.Level != level || n.SortOrder != sort)
                placements.Add((n.Id, parentId, level, sort));

            // 上限を超える子は、この行と同じ親・同じレベルへ付け直す。
            long? childParent = n.Id;
            int nextLevel = level + 1;
            // Example: the children of a level-6 node would be level 7. They become level-6
            // siblings under that node's parent and take the sort numbers right after it. Deeper
            // descendants are flattened the same way.
            if (nextLevel > MaxLevel)
            {
                childParent = parentId;
                nextLevel = level;
            }
            if (children.TryGetValue(n.Id, out var kids))
                foreach (var k in kids) Walk(k, childParent, nextLevel);
        }
        Walk(root, null, 1);

        if (placements.Count > 0)
        {
            // Storage is written first. The caller's node objects are then updated so later
            // additions see the new placement.
            repo.UpdatePlacements(placements);
            // 帳簿側も新しい置き場所に合わせる(以降の追加・取込も正しい場所へ入る)。
            var byId = nodes.ToDictionary(n => n.Id);
            foreach (var (id, parentId, level, sort) in placements)
            {
                if (byId.TryGetValue(id, out var cur))
                {
                    cur.ParentId = parentId;
                    cur.Level = level;
                    cur.SortOrder = sort;
                }
            }
        }
        return placements.Count;
    }

    /// <summary>点検結果を、利用者向けの文面へ。</summary>
    public static string Describe(List<IntegrityIssue> issues, int sampleCount = 5)
    {
        int tooDeep = issues.Count(i => i.Kind == IntegrityKind.TooDeep);
        // Every issue that is not TooDeep counts as a level mismatch.
        int mismatch = issues.Count - tooDeep;
        var sb = new System.Text.StringBuilder();
        if (mismatch > 0) sb.AppendLine($"・階層レベルの不一致: {mismatch} 件");
        if (tooDeep > 0) sb.AppendLine($"・L5 より深い階層: {tooDeep} 件");
        sb.AppendLine();
        foreach (var i in issues.Take(sampleCount))
        {
            string name = string.IsNullOrWhiteSpace(i.Name) ? "(未入力)" : i.Name;
            // Levels are shown minus one, so stored level 6 appears as L5 and depth 7 as L6.
            sb.AppendLine(i.Kind == IntegrityKind.TooDeep
                ? $"  {name} : 構造上 L{i.ActualDepth - 1} 相当 (L5 まで)"
                : $"  {name} : L{i.StoredLevel - 1} → L{i.ActualDepth - 1}");
        }
        // Only the first sampleCount issues are listed. For example, 8 issues with the default of
        // 5 adds a line for the remaining 3.
        if (issues.Count > sampleCount) sb.AppendLine($"  ... 他 {issues.Count - sampleCount} 件");
        return sb.ToString();
    }
}
