/*
 * Builds a merge source either from an estimate already in the repository or from a package file,
 * then appends its contents under a target estimate's root. WouldTrim and Merge share TopLevelFor,
 * so the trim warning uses the same level that CopySubtreeTrimmed is given. Merge optionally
 * inserts a wrapper hierarchy row first, copies each top subtree with one shared id map, and only
 * then remaps links.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>結合元の生成と、結合先への差し込み</summary>
public static class EstimateMergeService
{
    /// <param name="rootId">結合元として選ばれた見積のルート行ID</param>
    public static MergeSource FromEstimate(NodeRepository repo, long rootId)
    {
        // The root is searched for within the fetched subtree, and an id that is not in it throws.
        List<EstimateNode> pool = repo.GetSubtreeOf(rootId);
        EstimateNode root = pool.FirstOrDefault(n => n.Id == rootId)
            ?? throw new InvalidOperationException($"結合元の見積 id={rootId} が見つかりません。");
        return new MergeSource
        {
            Name = root.Name,
            EstimateId = root.EstimateId,
            Root = root,
            Pool = pool,
        };
    }

    /// <param name="filePath">結合元として選ばれた .u1est ファイル</param>
    public static MergeSource FromFile(string filePath)
    {
        EstimatePackage package = EstimatePackageService.Read(filePath);
        (EstimateNode root, List<EstimateNode> pool) = EstimatePackageService.ToNodePool(package);
        return new MergeSource
        {
            Name = root.Name,
            EstimateId = root.EstimateId,
            Root = root,
            Pool = pool,
        };
    }

    /// <summary>取り込むと 6 段を超えて最下層が削れるか</summary>
    public static bool WouldTrim(MergeSource src, EstimateMergeOptions options)
    {
        int topLevel = TopLevelFor(options);
        foreach (EstimateNode top in src.TopNodes)
        {
            // For example, a top at level 2 moved to level 3 gives a shift of 1, so a descendant
            // at level 6 would land at 7 and count as trimmed if that exceeds MaxLevel.
            int shift = topLevel - top.Level;
            if (MaxLevelIn(src.Pool, top) + shift > EstimateIntegrity.MaxLevel)
                return true;
        }
        return false;
    }

    /// <summary>結合元の内容を結合先の見積の末尾へ差し込む</summary>
    /// <param name="targetRootId">結合先の見積のルート行ID</param>
    public static EstimateMergeOutcome Merge(NodeRepository repo, MergeSource src, long targetRootId, EstimateMergeOptions options)
    {
        // Only root rows are searched, so passing the id of a non-root row also throws.
        EstimateNode target = repo.GetRoots().FirstOrDefault(r => r.Id == targetRootId)
            ?? throw new InvalidOperationException("結合先の見積が見つかりません。");

        List<EstimateNode> tops = src.TopNodes;
        if (tops.Count == 0)
            throw new InvalidOperationException("結合元に追加できる内容がありません。");

        var outcome = new EstimateMergeOutcome
        {
            TargetRootId = targetRootId,
            TargetLabel = string.IsNullOrWhiteSpace(target.EstimateId)
                ? target.Name
                : $"{target.EstimateId}  {target.Name}",
            Trimmed = WouldTrim(src, options),
        };

        List<EstimateNode> existing = repo.GetChildren(targetRootId);
        // Appends after the existing children: if their highest SortOrder is 4, the new rows start
        // at 5; with no children they start at 0.
        int sortOrder = existing.Count == 0 ? 0 : existing.Max(n => n.SortOrder) + 1;
        long parentId = targetRootId;
        int topLevel = TopLevelFor(options);

        if (options.WrapInHierarchy)
        {
            var wrapper = new EstimateNode
            {
                ParentId = targetRootId,
                Level = target.Level + 1,
                SortOrder = sortOrder,
                Name = string.IsNullOrWhiteSpace(options.WrapName) ? src.Name : options.WrapName.Trim(),
                IsHierarchy = true,
            };
            repo.Insert(wrapper);
            // Read after Insert so that the copied tops hang under the new wrapper row.
            parentId = wrapper.Id;
            // The wrapper is new and has no children, so its children are numbered from 0.
            sortOrder = 0;
            outcome.AddedNodeCount++;
            outcome.AddedTopCount = 1;
        }

        // A single map across all tops lets RemapCopiedLinks resolve links that point between
        // different tops, and its entry count is the number of copied rows.
        var idMap = new Dictionary<long, long>();
        foreach (EstimateNode top in tops)
        {
            EstimateService.CopySubtreeTrimmed(repo, src.Pool, top, parentId, topLevel, sortOrder++, idMap);
        }
        EstimateService.RemapCopiedLinks(repo, src.Pool, idMap);
        outcome.AddedNodeCount += idMap.Count;

        if (!options.WrapInHierarchy)
            outcome.AddedTopCount = tops.Count;

        return outcome;
    }

    /// <summary>取り込んだ最上段の行が結合先で付く段</summary>
    private static int TopLevelFor(EstimateMergeOptions options) =>
        options.WrapInHierarchy ? 3 : 2;

    /// <summary>node とその子孫のうち最も深い段</summary>
    private static int MaxLevelIn(IReadOnlyList<EstimateNode> pool, EstimateNode node)
    {
        int max = node.Level;
        // Recurses over the whole pool for each node, so its cost grows with pool size times
        // depth.
        foreach (EstimateNode child in pool.Where(n => n.ParentId == node.Id))
        {
            max = Math.Max(max, MaxLevelIn(pool, child));
        }
        return max;
    }
}
