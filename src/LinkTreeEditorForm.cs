/*
 * Edits all links of one estimate by drag and drop, keeping every change in memory until Save. The
 * constructor loads the estimate's rows into _pool, records each row's link in _original, and
 * keeps the non-subtotal leaf rows in tree order as _leaves. StartDrag sets _drag only while
 * DoDragDrop runs, so each pane's DragOver can tell which side the drag came from. Drops call
 * DropOnTree or Unlink, which change link fields on the pooled nodes and then call Fill to rebuild
 * both panes. Save writes only the rows whose link differs from _original.
 */
using EstimationHelper.Data;
using EstimationHelper.Forms;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>
/// リンクをドラッグ＆ドロップで編集する。左はリンク元とその下のリンク先のツリー、右は見積の明細行。
/// 右の行を左のリンク元へドロップするとリンク (全項目)、左の空いた所へドロップするとリンク元として置き、
/// 左のリンク先を右へドラッグするとリンク解除。変更は「保存」でまとめて書き込む。
/// </summary>
public sealed class LinkTreeEditorForm : Form
{
    private readonly NodeRepository _repo;
    /// <summary>見積の全行。リンクは編集中の状態を持つ。</summary>
    private readonly List<EstimateNode> _pool;
    private readonly List<EstimateNode> _leaves;
    /// <summary>
    /// Each row's (source, fields) as loaded, keyed by id. Save compares against this to find the
    /// rows that changed.
    /// </summary>
    private readonly Dictionary<long, (long? Source, LinkFields Fields)> _original;
    /// <summary>リンク先をまだ持たないが、左に出しておくリンク元。</summary>
    private readonly HashSet<long> _emptySources = new();
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, AllowDrop = true, HideSelection = false };
    private readonly ListView _rows = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, AllowDrop = true,
    };
    /// <summary>
    /// Set only while a drag is in progress. FromTree is true for a target dragged out of the tree
    /// and false for a row dragged from the list.
    /// </summary>
    private (EstimateNode Node, bool FromTree)? _drag;

    /// <summary>保存したとき true。</summary>
    public bool Saved { get; private set; }

    public LinkTreeEditorForm(NodeRepository repo, long estimateId, long? selectId)
    {
        _repo = repo;
        Text = "リンクのツリー編集";
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(1000, 600);

        _pool = repo.GetSubtreeOf(estimateId);
        _original = _pool.ToDictionary(n => n.Id, n => (n.LinkSourceId, n.LinkFields));
        var byParent = _pool.ToLookup(n => n.ParentId);
        // Walk yields a node's children depth-first, each child before its own descendants,
        // ordered by SortOrder then Id. For example, children A (sort 0) with child A1 and B (sort
        // 1) come out as A, A1, B.
        IEnumerable<EstimateNode> Walk(long id) => byParent[id].OrderBy(n => n.SortOrder).ThenBy(n => n.Id)
            .SelectMany(n => Walk(n.Id).Prepend(n));
        _leaves = Walk(estimateId).Where(n => n.IsLeaf && !n.IsSubtotal).ToList();

        _rows.Columns.Add("明細行", 360);
        _rows.Columns.Add("リンク", 70);
        _rows.ItemDrag += (_, e) => StartDrag(_rows, ((ListViewItem)e.Item).Tag, false);
        // Only nodes that have a parent, which are the targets, can be dragged from the tree.
        // Top-level source nodes are ignored.
        _tree.ItemDrag += (_, e) => { if (e.Item is TreeNode { Parent: not null } t) StartDrag(_tree, t.Tag, true); };
        _tree.DragOver += (_, e) =>
        {
            // The tree accepts only drags that come from the list, shown as Link, and it selects
            // the node under the cursor as feedback.
            e.Effect = _drag is { FromTree: false } ? DragDropEffects.Link : DragDropEffects.None;
            if (e.Effect != DragDropEffects.None) _tree.SelectedNode = TreeNodeAt(e);
        };
        _tree.DragDrop += (_, e) => { if (_drag is ({ } node, false)) DropOnTree(node, TreeNodeAt(e)); };
        // The list accepts only drags that come from the tree, shown as Move, and a drop there
        // removes that link.
        _rows.DragOver += (_, e) => e.Effect = _drag is { FromTree: true } ? DragDropEffects.Move : DragDropEffects.None;
        _rows.DragDrop += (_, e) => { if (_drag is ({ } node, true)) Unlink(node); };

        var split = new SplitContainer { Dock = DockStyle.Fill };
        // The splitter is set on Load because the container's width is not known until then.
        Load += (_, _) => split.SplitterDistance = split.Width / 2;
        split.Panel1.Controls.Add(_tree);
        split.Panel1.Controls.Add(Caption("リンク元とリンク先 — 右の行をリンク元へドロップしてリンク、空いた所へドロップしてリンク元に"));
        split.Panel2.Controls.Add(_rows);
        split.Panel2.Controls.Add(Caption("見積の明細行 — 左のリンク先をここへドラッグしてリンク解除"));

        var save = new Button { Text = "保存" };
        var close = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel };
        save.Click += (_, _) => Save();
        CancelButton = close;
        Controls.Add(split);
        Controls.Add(PaneLayout.BottomButtons(save, close));
        Fill(selectId);
    }

    private static Label Caption(string text) => new() { Text = text, Dock = DockStyle.Top, Height = 36, Padding = new Padding(4, 4, 4, 0) };

    private void StartDrag(Control from, object? tag, bool fromTree)
    {
        if (tag is not EstimateNode node) return;
        _drag = (node, fromTree);
        // DoDragDrop blocks until the drag ends, so the drop handlers still see _drag. The finally
        // clears it after a drop and after a cancelled drag alike.
        try { from.DoDragDrop(node, DragDropEffects.Link | DragDropEffects.Move); }
        finally { _drag = null; }
    }

    /// <summary>
    /// Drag events give screen coordinates, which are converted to tree client coordinates before
    /// the hit test.
    /// </summary>
    private TreeNode? TreeNodeAt(DragEventArgs e) => _tree.GetNodeAt(_tree.PointToClient(new Point(e.X, e.Y)));

    private string PathOf(EstimateNode n) => NodePathFormatter.PathOf(n, _pool);

    private void DropOnTree(EstimateNode row, TreeNode? at)
    {
        string reason;
        // A drop on a target node resolves to that node's parent source. A drop on blank space
        // finds no source, and the row is added as an empty source if CanBeSource allows it. A
        // drop on the source the row already links to changes nothing.
        if ((at?.Parent ?? at)?.Tag is not EstimateNode source)
        {
            if (LinkService.CanBeSource(row, out reason)) _emptySources.Add(row.Id);
            else CenteredMessage.Show(reason, "リンク元にできません", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else if (row.LinkSourceId == source.Id) { }
        else if (!LinkService.CanLink(row, source, _pool, out reason))
            CenteredMessage.Show(reason, "リンクできません", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
        {
            // A link made by dropping always takes all fields. The row stops being an empty source
            // because it is now a target.
            row.LinkSourceId = source.Id;
            row.LinkFields = LinkFields.All;
            _emptySources.Remove(row.Id);
        }
        // Both panes are rebuilt with the dropped row selected. Fill also runs after a refused
        // drop.
        Fill(row.Id);
    }

    private void Unlink(EstimateNode target)
    {
        // The former source goes into _emptySources, so it stays on the left even if this was its
        // last target.
        if (target.LinkSourceId is { } sourceId) _emptySources.Add(sourceId);
        target.LinkSourceId = null;
        target.LinkFields = LinkFields.None;
        Fill(target.Id);
    }

    private void Fill(long? selectId)
    {
        // The left pane lists sources that have targets in _pool plus the empty sources. Only rows
        // in _leaves appear, in tree order.
        var sourceIds = LinkService.CollectSourceIds(_pool);
        sourceIds.UnionWith(_emptySources);
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        foreach (var source in _leaves.Where(n => sourceIds.Contains(n.Id)))
        {
            var node = _tree.Nodes.Add(PathOf(source));
            node.Tag = source;
            foreach (var target in LinkService.TargetsOf(source.Id, _pool))
                node.Nodes.Add(new TreeNode($"{PathOf(target)}  [{LinkFieldCatalog.Describe(target.LinkFields)}]") { Tag = target });
        }
        _tree.ExpandAll();
        // Searches every source and its targets for the node whose id matches selectId. When none
        // matches, nothing is selected.
        _tree.SelectedNode = _tree.Nodes.Cast<TreeNode>().SelectMany(s => s.Nodes.Cast<TreeNode>().Prepend(s))
            .FirstOrDefault(t => ((EstimateNode)t.Tag).Id == selectId);
        _tree.EndUpdate();

        _rows.BeginUpdate();
        _rows.Items.Clear();
        foreach (var row in _leaves)
        {
            var item = new ListViewItem(PathOf(row)) { Tag = row, Selected = row.Id == selectId };
            // The link column shows 「リンク先」 before 「リンク元」, so a row that is both is labelled as a
            // target.
            item.SubItems.Add(row.IsLinkTarget ? "リンク先" : sourceIds.Contains(row.Id) ? "リンク元" : "");
            _rows.Items.Add(item);
        }
        _rows.EndUpdate();
        if (_rows.SelectedItems.Count > 0) _rows.SelectedItems[0].EnsureVisible();
    }

    private void Save()
    {
        // OrderBy on a bool puts false first, so rows whose new source is null are written before
        // rows that get a source. If the repository throws, the message is shown, Saved stays
        // false and the form stays open.
        try
        {
            // 解除を先に書き、付け替えの途中で連鎖とみなされないようにする。
            foreach (var n in _pool.Where(n => _original[n.Id] != (n.LinkSourceId, n.LinkFields)).OrderBy(n => n.LinkSourceId is not null))
                _repo.SetLink(n.Id, n.LinkSourceId, n.LinkFields);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("リンクの保存に失敗しました。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Saved = true;
        // Setting DialogResult closes the modal form.
        DialogResult = DialogResult.OK;
    }
}
