/*
 * Undoes deletions and link changes from an entry of saved row copies. Copy snapshots every
 * readable and writable property by reflection. Undo, in one transaction, inserts the deleted rows
 * again and writes back the changed rows.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>元に戻す（Ctrl+Z）ための控え。削除した行と、値やリンクが変わった行の変更前の写し。</summary>
public sealed record DeleteUndoEntry(string Label, IReadOnlyList<EstimateNode> Deleted, IReadOnlyList<EstimateNode> Changed, long FocusId);

/// <summary>削除・リンク解除の取り消し。</summary>
public static class DeleteUndoService
{
    /// <summary>
    /// Collected once; the copy is shallow, so reference-type property values are shared with the
    /// source row.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo[] Props =
        typeof(EstimateNode).GetProperties().Where(p => p.CanRead && p.CanWrite).ToArray();

    /// <summary>行の写し（全プロパティ）。</summary>
    public static EstimateNode Copy(EstimateNode n)
    {
        var c = new EstimateNode();
        foreach (var p in Props) p.SetValue(c, p.GetValue(n));
        return c;
    }

    /// <summary>削除した行を同じ id で入れ直し（親から順に）、変わった行を控えの値（リンクを含む）に戻す。</summary>
    public static void Undo(NodeRepository repo, DeleteUndoEntry e) => repo.InTransaction(() =>
    {
        // Ordering by level inserts parents before their children.
        foreach (EstimateNode n in e.Deleted.OrderBy(n => n.Level))
            repo.Restore(n);
        foreach (EstimateNode n in e.Changed)
        {
            repo.Update(n);
            // リンクを戻した行は、リンク元のいまの値を写し直す
            if (n.LinkSourceId is { } sourceId) repo.SetLink(n.Id, sourceId, n.LinkFields);
        }
        return 0;
    });
}
