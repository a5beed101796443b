/*
 * Lets the user pick an estimate and browse its levels in a tree, then select rows that sit
 * directly under the chosen level. SetCurrentEstimate binds the estimate roots to the combo box,
 * and LoadEstimate then reads the chosen root's subtree into _pool and builds the tree from it.
 * Selecting the first tree node raises AfterSelect, which fills the grid from _pool. Pasting and
 * closing are only raised as events, and the host reads SelectedNodes and SourcePool afterwards.
 */
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>「見積から追加」パネル。見積を選び、階層をツリーでたどって、その下の行を (複数) 選ぶ。</summary>
public sealed class EstimateReferenceView : UserControl
{
    private readonly NodeRepository _repo;
    private readonly ComboBox _estimates = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false };
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = true,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
    };
    /// <summary>
    /// Every row of the chosen estimate, as returned by GetSubtreeOf. It is replaced as a whole on
    /// each load and is empty when no estimate is chosen. Both the tree and the grid are built from
    /// it.
    /// </summary>
    private List<EstimateNode> _pool = new();
    /// <summary>
    /// The id last passed to SetCurrentEstimate. The next call compares against it to decide
    /// whether to keep the estimate the user picked in the combo box.
    /// </summary>
    private long? _current;
    /// <summary>
    /// True while SetCurrentEstimate rebinds the combo box, so the SelectedIndexChanged handler
    /// skips its load and the load runs once at the end.
    /// </summary>
    private bool _filling;

    public event Action? PasteRequested;
    public event Action? CloseRequested;

    /// <summary>選んだ行 (表の並び順)。</summary>
    public IReadOnlyList<EstimateNode> SelectedNodes => _grid.SelectedRows.Cast<DataGridViewRow>()
        .OrderBy(r => r.Index).Select(r => (EstimateNode)r.DataBoundItem).ToList();

    /// <summary>選んでいる見積の全行 (HasChildren 付き)。</summary>
    public IReadOnlyList<EstimateNode> SourcePool => _pool;

    public EstimateReferenceView(NodeRepository repo)
    {
        _repo = repo;
        Dock = DockStyle.Fill;
        MasterPickerView.AddColumns(_grid, ("名称", "Name", 160), ("摘要", "Specification", 100), ("数量", "Quantity", 60),
            ("単位", "Unit", 45), ("単価", "EstimateUnitPrice", 70));

        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 32, ColumnCount = 2, Padding = new Padding(2, 4, 2, 0) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.Controls.Add(new Label { Text = "見積", AutoSize = true, Anchor = AnchorStyles.Left });
        top.Controls.Add(_estimates);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(_tree);
        split.Panel2.Controls.Add(_grid);

        var paste = new Button { Text = "貼り付け" };
        var close = new Button { Text = "閉じる" };
        paste.Click += (_, _) => PasteRequested?.Invoke();
        close.Click += (_, _) => CloseRequested?.Invoke();
        // RowIndex is -1 for the header row, so double-clicking the header does not paste.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) PasteRequested?.Invoke(); };
        _estimates.SelectedIndexChanged += (_, _) => { if (!_filling) LoadEstimate(); };
        // The grid lists only the direct children of the selected level, ordered by SortOrder and
        // then Id. Leaf and subtotal rows are included here because _pool itself is not filtered.
        // A node without an EstimateNode tag clears the grid.
        _tree.AfterSelect += (_, e) => _grid.DataSource = e.Node?.Tag is EstimateNode level
            ? _pool.Where(n => n.ParentId == level.Id).OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToList()
            : null;

        // The Fill-docked split is added first, so the Top and Bottom controls added after it
        // claim their edges and the split takes the remaining space.
        Controls.Add(split);
        Controls.Add(top);
        Controls.Add(PaneLayout.BottomButtons(paste, close));
    }

    /// <summary>いま開いている見積を渡す。渡された見積が前回と同じなら、選び直した見積はそのままにして読み直す。</summary>
    public void SetCurrentEstimate(long? id)
    {
        // If the same estimate comes in again, the combo box's current choice is kept. For
        // example, _current 5 with id 5 and combo on 9 keeps 9. A new id such as 7 selects 7. With
        // no combo selection it falls back to id.
        var select = id == _current ? (_estimates.SelectedItem as EstimateNode)?.Id ?? id : id;
        _current = id;
        var roots = _repo.GetRoots();
        _filling = true;
        _estimates.DataSource = roots;
        // If select is not among the roots, for example null or an estimate that is gone, the
        // first root is chosen. With no roots the selection is null.
        _estimates.SelectedItem = roots.FirstOrDefault(r => r.Id == select) ?? roots.FirstOrDefault();
        _filling = false;
        // Called directly because the change handler was muted while _filling was true.
        LoadEstimate();
    }

    private void LoadEstimate()
    {
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        _pool = _estimates.SelectedItem is EstimateNode root ? _repo.GetSubtreeOf(root.Id) : new List<EstimateNode>();
        // Only rows that are neither leaves nor subtotals go into the tree, grouped by parent and
        // ordered by SortOrder and then Id.
        var byParent = _pool.Where(n => !n.IsLeaf && !n.IsSubtotal).OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToLookup(n => n.ParentId);
        void Add(TreeNodeCollection into, EstimateNode level)
        {
            // Line breaks in names become spaces so each tree node shows on one line.
            var node = into.Add(level.Name.Replace("\n", " "));
            node.Tag = level;
            foreach (var child in byParent[level.Id]) Add(node.Nodes, child);
        }
        foreach (var top in _pool.Where(n => n.ParentId is null)) Add(_tree.Nodes, top);
        _tree.EndUpdate();
        if (_tree.Nodes.Count > 0)
        {
            _tree.Nodes[0].Expand();
            // Setting SelectedNode raises AfterSelect, which fills the grid. When the tree is
            // empty, the grid is cleared explicitly instead.
            _tree.SelectedNode = _tree.Nodes[0];
        }
        else _grid.DataSource = null;
    }
}
