/*
 * Copies estimate rows, either a whole estimate under a new root or one row with its descendants
 * under another parent. Both paths first insert the copies depth-first through CopySubtreeTrimmed,
 * which records each source id and its new id in a shared map. Only then do they call
 * RemapCopiedLinks, because a link can point at a copy only once both copies exist.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// 見積・行の複製。写しの中で閉じたリンクは写しの行同士につなぎ直し、写しの外を指すリンクは付けない。
/// 階層は <see cref="EstimateIntegrity.MaxLevel"/> 段までで、それより深い行は写さない。
/// </summary>
public static class EstimateService
{
    /// <summary>見積を丸ごと複製し、新しいルートの id を返す。印刷設定も引き継ぐ。</summary>
    public static long DuplicateEstimate(NodeRepository repo, long rootId, string name, string? estimateId)
    {
        List<EstimateNode> pool = repo.GetSubtreeOf(rootId);
        EstimateNode root = pool.FirstOrDefault(n => n.Id == rootId)
            ?? throw new InvalidOperationException("複製元の見積が見つかりません。");
        // top stands in for root in the recursion, which finds children and keys the id map by
        // node.Id, so top must still carry root's id.
        EstimateNode top = DeleteUndoService.Copy(root);
        top.Name = name;
        top.EstimateId = estimateId;

        var idMap = new Dictionary<long, long>();
        // The new root goes at level 1 with no parent and keeps the source root's sort order.
        long newId = CopySubtreeTrimmed(repo, pool, top, null, 1, root.SortOrder, idMap);
        RemapCopiedLinks(repo, pool, idMap);

        var pages = new PageSettingsRepository();
        PageSettings settings = pages.GetOrDefault(rootId);
        settings.EstimateRootId = newId;
        pages.Save(settings);
        return newId;
    }

    /// <summary><paramref name="src"/> を <paramref name="targetParent"/> の下へ写すと、最下層が削れるか。</summary>
    public static bool WouldTrimDescendants(IReadOnlyList<EstimateNode> pool, EstimateNode src, EstimateNode targetParent)
        => DeepestLevel(pool, src) - src.Level + targetParent.Level + 1 > EstimateIntegrity.MaxLevel;

    /// <summary><paramref name="src"/> を配下ごと <paramref name="targetParent"/> の末尾へ写し、写しの id を返す。</summary>
    public static long DuplicateNodeUnderTrimmed(NodeRepository repo, IReadOnlyList<EstimateNode> pool, EstimateNode src, EstimateNode targetParent)
    {
        List<EstimateNode> siblings = repo.GetChildren(targetParent.Id);
        // Appends after the last child: sibling orders 0, 2 and 5 give 6, and no children give 0.
        int sortOrder = siblings.Count == 0 ? 0 : siblings.Max(n => n.SortOrder) + 1;
        var idMap = new Dictionary<long, long>();
        long newId = CopySubtreeTrimmed(repo, pool, src, targetParent.Id, targetParent.Level + 1, sortOrder, idMap);
        RemapCopiedLinks(repo, pool, idMap);
        return newId;
    }

    /// <summary>
    /// <paramref name="node"/> と配下を <paramref name="parentId"/> の下の <paramref name="level"/> 段へ写す。
    /// 元 id → 新 id を <paramref name="idMap"/> に記録し、写しの id を返す。リンクは付けない（<see cref="RemapCopiedLinks"/> で張る）。
    /// 1 つのトランザクションで書く。
    /// </summary>
    public static long CopySubtreeTrimmed(NodeRepository repo, IReadOnlyList<EstimateNode> pool, EstimateNode node,
        long? parentId, int level, int sortOrder, Dictionary<long, long> idMap) => repo.InTransaction(() =>
    {
        EstimateNode copy = DeleteUndoService.Copy(node);
        copy.ParentId = parentId;
        copy.Level = level;
        copy.SortOrder = sortOrder;
        copy.LinkSourceId = null;
        copy.LinkFields = LinkFields.None;
        long newId = repo.Insert(copy);
        idMap[node.Id] = newId;

        // A row at MaxLevel is copied but its children are not; the nested calls run inside this
        // call's transaction.
        if (level < EstimateIntegrity.MaxLevel)
        {
            int i = 0;
            // Children are copied in SortOrder then Id order and renumbered 0, 1, 2, so gaps in
            // the source order close up.
            foreach (EstimateNode child in pool.Where(n => n.ParentId == node.Id).OrderBy(n => n.SortOrder).ThenBy(n => n.Id))
                CopySubtreeTrimmed(repo, pool, child, newId, level + 1, i++, idMap);
        }
        return newId;
    });

    /// <summary>写した行のうち、リンク元も写した行のものだけ、写し同士でリンクを張り直す。</summary>
    public static void RemapCopiedLinks(NodeRepository repo, IReadOnlyList<EstimateNode> pool, Dictionary<long, long> idMap) => repo.InTransaction(() =>
    {
        foreach (EstimateNode n in pool)
        {
            // Example: row 10 links to row 7, and they were copied as 20 and 17, so 20 is linked
            // to 17 with the same fields; if row 7 was not copied, 20 stays unlinked.
            if (n.LinkSourceId is { } sourceId && idMap.TryGetValue(n.Id, out long newTarget) && idMap.TryGetValue(sourceId, out long newSource))
                repo.SetLink(newTarget, newSource, n.LinkFields);
        }
        return 0;
    });

    /// <summary>
    /// Gives the largest stored Level in node's subtree within pool, or node's own Level when it
    /// has no children there.
    /// </summary>
    private static int DeepestLevel(IReadOnlyList<EstimateNode> pool, EstimateNode node)
        => pool.Where(n => n.ParentId == node.Id).Select(c => DeepestLevel(pool, c)).DefaultIfEmpty(node.Level).Max();
}
