/*
 * Compares two estimates row by row. Each non-root row gets a key made of its path text and how
 * many earlier rows in tree order share that path, so same-named siblings pair up by order. Keys
 * found only on the left are reported as removed, keys only on the right as added, and matched
 * rows are compared as text on every catalog field except the name.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>2 つの見積を比べたときの 1 行分の違い（位置・種類・違う値）。</summary>
public sealed record EstimateDiff(string Path, DiffKind Kind, string Detail);

/// <summary>
/// 見積どうしの比較。ルートの下の行を、位置（<see cref="NodePathFormatter.PathOf"/>）と
/// 同じ位置の何番目か、で対応させ、追加・削除・変更を挙げる。
/// </summary>
public static class EstimateCompareService
{
    /// <summary><paramref name="a"/>（比較元）から <paramref name="b"/>（比較先）への違い。</summary>
    public static List<EstimateDiff> Compare(IReadOnlyList<EstimateNode> a, IReadOnlyList<EstimateNode> b)
    {
        var left = Keyed(a);
        // ToDictionary would throw on a duplicate key, but the occurrence index makes every key
        // unique.
        var right = Keyed(b).ToDictionary(x => x.Key, x => x.Node);
        var leftKeys = new HashSet<(string, int)>(left.Select(x => x.Key));
        var result = new List<EstimateDiff>();
        foreach (var (key, n) in left)
        {
            if (!right.TryGetValue(key, out var m))
                result.Add(new EstimateDiff(key.Path, DiffKind.Removed, Values(n)));
            else if (Differences(n, m) is { Length: > 0 } d)
                result.Add(new EstimateDiff(key.Path, DiffKind.Changed, d));
        }
        foreach (var (key, m) in Keyed(b))
            if (!leftKeys.Contains(key))
                result.Add(new EstimateDiff(key.Path, DiffKind.Added, Values(m)));
        return result;
    }

    /// <summary>ツリーの並び（親→子、兄弟は並び順）に並べ直す。</summary>
    public static List<EstimateNode> InTreeOrder(IReadOnlyList<EstimateNode> nodes)
    {
        var ids = new HashSet<long>(nodes.Select(n => n.Id));
        var byParent = nodes.ToLookup(n => n.ParentId);
        // Depth first: each node comes before its children, which are sorted by SortOrder and then
        // by Id.
        IEnumerable<EstimateNode> Walk(EstimateNode n) => byParent[n.Id].OrderBy(c => c.SortOrder).ThenBy(c => c.Id).SelectMany(Walk).Prepend(n);
        // Roots are nodes with no parent or with a parent outside the list, so a subtree passed on
        // its own is still walked from its top.
        return nodes.Where(n => n.ParentId is not { } p || !ids.Contains(p)).SelectMany(Walk).ToList();
    }

    /// <summary>ルートを除く行に（位置, 同じ位置の何番目か）を付ける。</summary>
    private static List<((string Path, int Index) Key, EstimateNode Node)> Keyed(IReadOnlyList<EstimateNode> nodes)
    {
        var seen = new Dictionary<string, int>();
        var list = new List<((string, int), EstimateNode)>();
        foreach (var n in InTreeOrder(nodes).Where(n => n.ParentId != null))
        {
            var path = NodePathFormatter.PathOf(n, nodes);
            // The first row at a given path gets index 0, the second gets 1, and so on.
            var i = seen.GetValueOrDefault(path);
            seen[path] = i + 1;
            list.Add(((path, i), n));
        }
        return list;
    }

    /// <summary>名称以外の比べる値（名称は位置に含まれる）。</summary>
    private static IEnumerable<LinkFieldInfo> Fields => LinkFieldCatalog.All.Where(f => f.Flag != LinkFields.Name);

    /// <summary>
    /// Values are compared in their string form; null becomes empty.
    /// </summary>
    private static string Text(LinkFieldInfo f, EstimateNode n) => Convert.ToString(f.SqlValue(n)) ?? string.Empty;

    private static string Differences(EstimateNode a, EstimateNode b)
        => string.Join("、", Fields.Where(f => Text(f, a) != Text(f, b)).Select(f => $"{f.Label}: {Show(Text(f, a))} → {Show(Text(f, b))}"));

    private static string Values(EstimateNode n)
        => string.Join("、", Fields.Select(f => (f.Label, Value: Text(f, n))).Where(x => x.Value is not ("" or "0")).Select(x => $"{x.Label}: {x.Value}"));

    private static string Show(string v) => v.Length == 0 ? "(空欄)" : v;
}
