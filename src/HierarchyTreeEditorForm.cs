/*
 * Lets the user reorganize an estimate's hierarchy by dragging tree nodes, holding all edits in
 * memory until Save. _pool is read once and changed in place, and _original keeps each row's
 * placement at load time. The tree shows only the rows in _hierarchy. DragOver uses DropAt to
 * preview the move. DragDrop calls MoveNode, which checks the move and then rewrites ParentId,
 * SortOrder and Level in the pool, and Fill rebuilds the tree. Save writes only rows whose
 * placement differs from the snapshot, in a single UpdatePlacements call.
 */
using EstimationHelper.Data;
using EstimationHelper.Models;
using EstimationHelper.Reports;

namespace EstimationHelper;

/// <summary>
/// 見積の階層をツリーで並べ替える。階層をドラッグして、別の階層の中（真ん中へ）・前（上の 1/4 へ）・
/// 後（下の 1/4 へ）に置く。配下の明細行も一緒に動き、レベルは深さに合わせて振り直す（L5 まで）。
/// 変更は「保存」でまとめて書き込む。
/// </summary>
public sealed class HierarchyTreeEditorForm : Form
{
    private readonly NodeRepository _repo;
    /// <summary>見積の全行（明細行を含む）。置き場所は編集中の状態を持つ。</summary>
    private readonly List<EstimateNode> _pool;
    /// <summary>
    /// Each row's parent, level and sort order at load time. Save compares the current values
    /// against this snapshot.
    /// </summary>
    private readonly Dictionary<long, (long? ParentId, int Level, int SortOrder)> _original;
    /// <summary>ツリーに出す階層行。</summary>
    private readonly HashSet<long> _hierarchy;
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, AllowDrop = true, HideSelection = false };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(6, 6, 6, 0) };

    /// <summary>保存したとき true。</summary>
    public bool Saved { get; private set; }

    public HierarchyTreeEditorForm(NodeRepository repo, long estimateId, long? selectedId)
    {
        _repo = repo;
        Text = "階層のツリー編集";
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(560, 600);

        _pool = repo.GetSubtreeOf(estimateId);
        _original = _pool.ToDictionary(n => n.Id, n => (n.ParentId, n.Level, n.SortOrder));
        // Rows that are not leaves. Leaf rows stay in _pool and move with their parent, but they
        // are not shown in the tree.
        _hierarchy = new HashSet<long>(_pool.Where(n => !n.IsLeaf).Select(n => n.Id));

        _tree.ItemDrag += (_, e) =>
        {
            // Only nodes that have a parent can be dragged, so the top node never moves.
            if (e.Item is TreeNode { Parent: not null } t) _tree.DoDragDrop(t, DragDropEffects.Move);
        };
        _tree.DragOver += (_, e) =>
        {
            var drop = DropAt(e);
            e.Effect = drop is null ? DragDropEffects.None : DragDropEffects.Move;
            if (drop is not { } d) return;
            // Selecting the node under the cursor highlights the current drop target.
            _tree.SelectedNode = d.Target;
            _status.Text = $"「{Label(d.Moved)}」を「{Label((EstimateNode)d.Target.Tag)}」の{(d.Mode switch { TreeDropMode.Into => "中", TreeDropMode.Before => "前", _ => "後" })}へ";
        };
        _tree.DragDrop += (_, e) =>
        {
            if (DropAt(e) is not { } d) return;
            var error = MoveNode(_pool, d.Moved, (EstimateNode)d.Target.Tag, d.Mode);
            // A refused move leaves the pool and the tree unchanged and shows the reason.
            if (error != null) { _status.Text = error; return; }
            // Rebuilds the tree from the changed pool and keeps the moved node selected.
            Fill(d.Moved.Id);
            _status.Text = $"「{Label(d.Moved)}」を移動しました。保存で書き込みます。";
        };

        var save = new Button { Text = "保存" };
        var close = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel };
        save.Click += (_, _) => Save();
        CancelButton = close;
        Controls.Add(_tree);
        Controls.Add(new Label { Text = "階層をドラッグして、別の階層の中・前・後ろへ移動します（L5 まで）。", Dock = DockStyle.Top, Height = 30, Padding = new Padding(6, 8, 6, 0) });
        Controls.Add(_status);
        Controls.Add(PaneLayout.BottomButtons(save, close));
        Fill(selectedId);
    }

    private static string Label(EstimateNode n)
        => $"[{NodePathFormatter.LevelNames[Math.Min(n.Level, EstimateIntegrity.MaxLevel)]}] {PdfBookmarkWriter.Flatten(n.Name)}";

    private void Fill(long? selectId)
    {
        // Rebuilt on every Fill from the current pool, so the tree reflects moves made so far.
        var byParent = _pool.Where(n => _hierarchy.Contains(n.Id)).ToLookup(n => n.ParentId);
        TreeNode Make(EstimateNode n)
        {
            var t = new TreeNode(Label(n)) { Tag = n };
            foreach (var c in byParent[n.Id].OrderBy(c => c.SortOrder).ThenBy(c => c.Id)) t.Nodes.Add(Make(c));
            return t;
        }
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        // Hierarchy rows with no parent become the tree roots.
        foreach (var root in byParent[null]) _tree.Nodes.Add(Make(root));
        _tree.ExpandAll();
        _tree.EndUpdate();
        // Finds the node for selectId in a pre-order walk. If none matches, the first root is
        // selected.
        var selected = _tree.Nodes.Cast<TreeNode>().SelectMany(Flatten).FirstOrDefault(t => ((EstimateNode)t.Tag).Id == selectId);
        _tree.SelectedNode = selected ?? (_tree.Nodes.Count > 0 ? _tree.Nodes[0] : null);
        _tree.SelectedNode?.EnsureVisible();
    }

    /// <summary>
    /// Pre-order: each node comes before its descendants.
    /// </summary>
    private static IEnumerable<TreeNode> Flatten(TreeNode t) => t.Nodes.Cast<TreeNode>().SelectMany(Flatten).Prepend(t);

    /// <summary>ドラッグ中の階層・落とす先・置き方。落とせない所なら null。</summary>
    private (EstimateNode Moved, TreeNode Target, TreeDropMode Mode)? DropAt(DragEventArgs e)
    {
        if (e.Data?.GetData(typeof(TreeNode)) is not TreeNode dragged) return null;
        var pt = _tree.PointToClient(new Point(e.X, e.Y));
        // Dropping a node on itself is rejected here. Dropping onto one of its descendants is
        // refused later, in MoveNode.
        if (_tree.GetNodeAt(pt) is not { } target || target == dragged) return null;
        var b = target.Bounds;
        // The top and bottom quarters of the row mean Before and After. For a row of height 20, Y
        // below Top+5 is Before, Y at or below Bottom-5 is After, and anything between is Into.
        var mode = pt.Y < b.Top + b.Height / 4 ? TreeDropMode.Before
            : pt.Y >= b.Bottom - b.Height / 4 ? TreeDropMode.After
            : TreeDropMode.Into;
        return ((EstimateNode)dragged.Tag, target, mode);
    }

    /// <summary>
    /// <paramref name="moved"/> を <paramref name="target"/> の中（末尾）・前・後へ移し、
    /// 新旧の親の子の並び順と、移した行と配下（明細行も）のレベルを振り直す。
    /// 移せないときは理由を返し、<paramref name="pool"/> は変えない。移せたら null。
    /// </summary>
    public static string? MoveNode(List<EstimateNode> pool, EstimateNode moved, EstimateNode target, TreeDropMode mode)
    {
        // The checks run before any change, so a refused move never touches the pool.
        if (moved.ParentId is not { } oldParentId) return "見積（いちばん上）は移動できません。";
        var byParent = pool.ToLookup(n => n.ParentId);
        // Built from the whole pool, so the subtree includes leaf rows as well as moved itself.
        IEnumerable<EstimateNode> Subtree(EstimateNode n) => byParent[n.Id].SelectMany(Subtree).Prepend(n);
        if (Subtree(moved).Contains(target)) return "自分の配下へは移動できません。";
        // Before and After place the row under the target's parent. A target without a parent
        // gives null.
        var newParent = mode == TreeDropMode.Into ? target : pool.FirstOrDefault(n => n.Id == target.ParentId);
        if (newParent is null) return "見積（いちばん上）の前後へは移動できません。";

        // Depth counts every level below moved, leaves included. A level whose children are all
        // leaves has depth 2, so under a parent at Level 3 the result 5 is compared with MaxLevel.
        int Depth(EstimateNode n) => 1 + byParent[n.Id].Select(Depth).DefaultIfEmpty(0).Max();
        if (newParent.Level + Depth(moved) > EstimateIntegrity.MaxLevel)
            return "L5 より深くなるため、そこへは移動できません。";

        // Excludes moved so its old position does not affect the insertion index.
        List<EstimateNode> Children(long parentId) => byParent[parentId].Where(n => n != moved).OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToList();
        var siblings = Children(newParent.Id);
        // For example, siblings [A,B,C] with a drop After B gives index 2 and the order
        // [A,B,moved,C].
        var at = mode == TreeDropMode.Into ? siblings.Count : siblings.IndexOf(target) + (mode == TreeDropMode.After ? 1 : 0);
        siblings.Insert(at, moved);
        moved.ParentId = newParent.Id;
        // The old parent only needs renumbering when the row actually left it. Moves within one
        // parent are fully covered by renumbering siblings.
        if (oldParentId != newParent.Id)
            Renumber(Children(oldParentId));
        // Sort orders become 0 to n-1 with no gaps.
        Renumber(siblings);

        void SetLevel(EstimateNode n, int level)
        {
            n.Level = level;
            foreach (var c in byParent[n.Id]) SetLevel(c, level + 1);
        }
        // byParent was built before ParentId changed, but it is only walked downward from moved,
        // and moved's children are the same as before.
        SetLevel(moved, newParent.Level + 1);
        return null;
    }

    private static void Renumber(List<EstimateNode> siblings)
    {
        for (int i = 0; i < siblings.Count; i++) siblings[i].SortOrder = i;
    }

    private void Save()
    {
        // Tuple equality picks out only the rows whose placement changed.
        var changed = _pool.Where(n => _original[n.Id] != (n.ParentId, n.Level, n.SortOrder))
            .Select(n => (n.Id, n.ParentId, n.Level, n.SortOrder)).ToList();
        try
        {
            // On an exception the form stays open with the edits kept, so the user can retry or
            // cancel.
            if (changed.Count > 0) _repo.UpdatePlacements(changed);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("保存できませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Saved is set only after the write succeeds.
        Saved = true;
        DialogResult = DialogResult.OK;
    }
}
