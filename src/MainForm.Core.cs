/*
 * Builds the main window and handles opening, closing and reloading the current estimate. The
 * constructor places the tree, the detail grid and the summary grid in splitters under the ribbon
 * and docking host, restores the saved placement, and waits until Shown to open an estimate.
 * OpenEstimate takes the estimate's lock, releases the previous one, and calls ReloadTree.
 * ReloadTree rereads all rows under the root, recomputes aggregates and link sources, rebuilds the
 * tree while keeping expansion and selection, and shows the selected node's children in the grid.
 * CloseCurrentEstimate clears this shared state whenever no estimate can be shown.
 */
using System.ComponentModel;
using EstimationHelper.Data;
using EstimationHelper.Licensing;
using EstimationHelper.Models;
using EstimationHelper.Reports;
using Krypton.Docking;
using Krypton.Navigator;
using Krypton.Ribbon;
using Krypton.Toolkit;

namespace EstimationHelper;

/// <summary>
/// 画面の土台（フィールド・画面の組み立て・見積を開く/閉じる・ツリーの読み直し）。
/// </summary>
public partial class MainForm : KryptonForm
{
    private const string AppTitle = "建築見積ヘルパー";
    private const string PageNameMaster = "add_from_master";
    private const string PageNameEstimateRef = "add_from_estimate";
    private const string PageNameMeasure = "add_from_measure";
    private const int InitialDockWidth = 420;
    private const int AutoHiddenTabThickness = 28;
    private const string SplitterTree = "main.tree";
    private const string SplitterSummary = "main.summary";

    // データ
    private readonly NodeRepository _repo = new();
    /// <summary>
    /// Every row of the open estimate. ReloadTree replaces the whole list, and tree node tags and
    /// grid rows refer to these same objects.
    /// </summary>
    private List<EstimateNode> _allNodes = new();
    /// <summary>
    /// Rows shown in the grid: the selected node's children plus, below the maximum level, one
    /// unsaved placeholder row at the end.
    /// </summary>
    private readonly BindingList<EstimateNode> _childBinding = new();
    /// <summary>
    /// Id of the tree node whose children are in the grid. ReloadTree falls back to it when no id
    /// is passed.
    /// </summary>
    private long? _selectedNodeId;
    private long? _currentEstimateId;
    /// <summary>
    /// Ids of rows that other rows link to. It is recomputed on every reload and used for the 元
    /// mark in the row number column.
    /// </summary>
    private HashSet<long> _linkSourceIds = new();
    private long? _linkSourceClipboardId;
    /// <summary>
    /// Delete-undo entries, cleared when another estimate is opened or the estimate is closed.
    /// </summary>
    private readonly Stack<DeleteUndoEntry> _undoEntries = new();

    // 画面
    private readonly KryptonManager _krypton = new();
    private readonly KryptonRibbon _ribbon = new();
    private readonly KryptonDockingManager _docking = new();
    private readonly Panel _dockHost = new DoubleBufferedPanel { Dock = DockStyle.Fill };
    private readonly KryptonSplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
    private readonly SplitContainer _rightSplit = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false, FullRowSelect = true };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly DataGridView _summaryGrid = new() { Dock = DockStyle.Fill };
    private readonly BindingList<SummaryRow> _summaryRows = new();
    private readonly StatusStrip _statusStrip = new();
    private readonly ToolStripStatusLabel _statusLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };

    // ドックのパネル
    private KryptonPage _pageMaster = null!;
    private KryptonPage _pageEstimateRef = null!;
    private KryptonPage _pageMeasure = null!;
    private MasterPickerView _viewMaster = null!;
    private EstimateReferenceView _viewEstimateRef = null!;
    private MeasureImportView _viewMeasure = null!;
    private bool _dockSizeDecided;
    private int _dockedWidth = InitialDockWidth;
    private int _dockedHeight = 300;
    private bool _autoHiddenTabLayoutQueued;
    private int _autoHiddenTabLength;

    // リボン
    private ContextMenuStrip? _paletteMenu;
    private KryptonRibbonGroupButton _ribbonUndoDelete = null!;
    private CheckListDropDown? _rbMasterItems;
    private CheckListDropDown? _rbMasterJoin;
    private CheckListDropDown? _rbMeasureItems;
    private CheckListDropDown? _rbMeasureJoin;
    private KryptonRibbonGroupCheckBox? _rbMeasureShowUnassigned;
    private KryptonRibbonGroupCheckBox? _rbMeasureGroupByTrade;
    private KryptonRibbonGroupButton? _rbMeasureSelectAll;

    // 状態
    private bool _syncingAddTab;
    /// <summary>
    /// Set while the grid's binding is rebuilt, so CellValueChanged does not write rows back during
    /// the rebuild.
    /// </summary>
    private bool _suppressGridEvents;
    /// <summary>
    /// Set while the tree is rebuilt, so AfterSelect does not call ShowChildren for each temporary
    /// selection. ReloadTree calls it once when it finishes.
    /// </summary>
    private bool _suppressTreeSelect;
    private int _currentRowsPerPage = 15;
    private (int Start, int End)? _subtotalRange;

    public MainForm()
    {
        Text = AppTitle;
        AppIcon.Apply(this);
        Size = new Size(1280, 820);
        MinimumSize = new Size(800, 500);
        StartPosition = FormStartPosition.CenterScreen;

        BuildGrid();
        BuildSummaryGrid();

        _split.Panel1.Controls.Add(_tree);
        _split.Panel2.Controls.Add(_rightSplit);
        _rightSplit.Panel1.Controls.Add(_grid);
        _rightSplit.Panel2.Controls.Add(_summaryGrid);
        _statusStrip.Items.AddRange(new ToolStripItem[] { _statusLabel, _totalsLabel });

        _tree.AfterSelect += (_, e) =>
        {
            if (_suppressTreeSelect || e.Node?.Tag is not EstimateNode node) return;
            ShowChildren(node);
        };

        Controls.Add(_dockHost);
        Controls.Add(_statusStrip);
        _ribbon.Dock = DockStyle.Top;
        Controls.Add(_ribbon);

        BuildRibbon();
        // The handler is kept in a variable so it can be removed when the form is disposed. The
        // static LicenseService event would otherwise keep calling into a disposed form.
        EventHandler editionChanged = (_, _) => RefreshEdition();
        LicenseService.Changed += editionChanged;
        Disposed += (_, _) => LicenseService.Changed -= editionChanged;
        BuildDocking();
        RestoreDockingLayout();
        FormPlacement.RestoreWindow(this);

        Shown += (_, _) =>
        {
            // 見積を開くとステータス欄の高さが変わるので、仕切りは開いたあとに戻す
            OpenStartupEstimate();
            // Default splitter positions are set first and then overwritten by any saved ones. The
            // lower pane defaults to about 170 pixels, but the grid keeps at least 60.
            _split.SplitterDistance = 260;
            _rightSplit.SplitterDistance = Math.Max(60, _rightSplit.Height - 170);
            FormPlacement.RestoreSplitter(_split, SplitterTree);
            FormPlacement.RestoreSplitter(_rightSplit, SplitterSummary);
        };
        FormClosing += (_, _) =>
        {
            // Committing a cell edit before closing fires CellValueChanged, so the typed value is
            // saved.
            if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
            SaveDockingLayout();
            FormPlacement.SaveWindow(this);
            FormPlacement.SaveSplitter(_split, SplitterTree);
            FormPlacement.SaveSplitter(_rightSplit, SplitterSummary);
        };
    }

    /// <summary>起動時に前回の見積を開く。使用中なら選択画面、見積が無ければ新しく作る。</summary>
    private void OpenStartupEstimate()
    {
        var roots = _repo.GetRoots();
        // When the database has no estimate at all, one is inserted and the roots are read again.
        if (roots.Count == 0)
        {
            InsertRoot();
            roots = _repo.GetRoots();
        }
        var lastId = AppSettings.GetCurrentEstimateId();
        // The remembered estimate opens if it still exists and its lock can be taken. With nothing
        // remembered and exactly one root, that root opens. In every other case, including a lock
        // failure, the selector is shown.
        if (lastId is { } id && roots.Any(r => r.Id == id) && OpenEstimate(id)) return;
        if (lastId is null && roots.Count == 1 && OpenEstimate(roots[0].Id)) return;

        using var selector = new EstimateSelectorForm(lastId);
        if (selector.ShowDialog(this) == DialogResult.OK && selector.SelectedEstimateId is { } chosen)
            OpenEstimate(chosen);
        else
            _statusLabel.Text = "見積が開かれていません。「見積を選択」から開いてください。";
    }

    /// <summary>見積を開く。使用中なら知らせて false。前の見積の使用中の印は外す。</summary>
    private bool OpenEstimate(long rootId)
    {
        // If the lock is held by someone else, nothing about the current estimate changes.
        if (!LockService.TryAcquireEstimate(rootId, out var holder))
        {
            CenteredMessage.Show($"この見積は他の人が使用中のため開けません。\n\n使用者: {holder?.Describe()}\n\n相手が見積を閉じると開けるようになります。",
                "使用中", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // The old lock is released and the undo stack cleared only when a different estimate is
        // opened. Reopening the same estimate keeps both.
        if (_currentEstimateId is { } old && old != rootId)
        {
            LockService.ReleaseEstimate(old);
            _undoEntries.Clear();
        }
        _currentEstimateId = rootId;
        _selectedNodeId = rootId;
        AppSettings.SetCurrentEstimateId(rootId);
        ReloadTree(rootId);
        // ReloadTree closes the estimate when the root has no rows, which leaves
        // _currentEstimateId null.
        if (_currentEstimateId is null) return false;

        var root = _allNodes.First(n => n.Id == rootId);
        _statusLabel.Text = $"「{FlattenLine(root.Name)}」を開きました。";
        UpdateUndoButton();
        if (_viewEstimateRef is { Visible: true }) _viewEstimateRef.SetCurrentEstimate(rootId);
        // The hierarchy is checked on every successful open. The user is asked before anything is
        // repaired.
        OfferIntegrityRepair(rootId);
        return true;
    }

    private void OfferIntegrityRepair(long rootId)
    {
        var issues = EstimateIntegrity.Check(_allNodes, rootId);
        if (issues.Count == 0) return;
        if (CenteredMessage.Show("この見積の階層に不整合が見つかりました。\n\n" + EstimateIntegrity.Describe(issues) +
                "\n修復しますか？", "階層の点検", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // Repair writes through the repository, so the tree is reloaded to show the repaired rows.
        var fixedCount = EstimateIntegrity.Repair(_repo, _allNodes, rootId);
        ReloadTree(rootId);
        _statusLabel.Text = $"階層を修復しました ({fixedCount} 行)。";
    }

    /// <summary>見積を閉じて、何も開いていない画面にする。</summary>
    private void CloseCurrentEstimate()
    {
        // Unlike FormClosing, this discards the value being typed instead of committing it.
        if (_grid.IsCurrentCellInEditMode) _grid.CancelEdit();
        if (_currentEstimateId is { } id) LockService.ReleaseEstimate(id);
        _currentEstimateId = null;
        _selectedNodeId = null;
        _allNodes = new List<EstimateNode>();
        _linkSourceIds = new HashSet<long>();
        _undoEntries.Clear();
        UpdateUndoButton();
        _tree.Nodes.Clear();
        // Clearing the binding fires grid events, so they are suppressed while it happens.
        _suppressGridEvents = true;
        _childBinding.Clear();
        _suppressGridEvents = false;
        _summaryRows.Clear();
        ApplyExecutionColumnVisibility();
        Text = AppTitle;
        _statusLabel.Text = "見積が開かれていません。";
        _totalsLabel.Text = string.Empty;
    }

    /// <summary>見積の行と集計を読み直し、ツリーを作り直して選択を戻す。</summary>
    private void ReloadTree(long? selectId)
    {
        // With no open estimate a reload becomes a close, which resets the screen.
        if (_currentEstimateId is not { } rootId)
        {
            CloseCurrentEstimate();
            return;
        }
        // Records the grid row and column under the cursor before the reload so the cursor can
        // return to the same cell. Both must be known for the cell to be restored.
        var keepCell = (Id: CurrentGridNode()?.Id, Column: _grid.CurrentCell?.OwningColumn.Name);

        _allNodes = _repo.GetSubtreeOf(rootId);
        if (_allNodes.Count == 0)
        {
            CloseCurrentEstimate();
            return;
        }
        NodeAggregator.Compute(_allNodes); // 各行の Aggregate も埋まる
        _linkSourceIds = LinkService.CollectSourceIds(_allNodes);
        RefreshCurrentRowsPerPage();

        var expanded = new HashSet<long>();
        // On the first build only the root is expanded. After that, the nodes expanded before the
        // rebuild are expanded again by id.
        bool firstBuild = _tree.Nodes.Count == 0;
        CollectExpanded(_tree.Nodes, expanded);

        // Only non-leaf rows go into the tree. Leaf rows appear only in the grid.
        var children = _allNodes.Where(n => n.ParentId != null && !n.IsLeaf)
            .OrderBy(n => n.SortOrder).ThenBy(n => n.Id)
            .ToLookup(n => n.ParentId!.Value);
        var root = _allNodes.First(n => n.Id == rootId);
        Text = $"{AppTitle} - {FlattenLine(root.Name)}";
        TreeNode Build(EstimateNode node)
        {
            var tn = new TreeNode(LabelWithLevel(node)) { Tag = node };
            foreach (var child in children[node.Id]) tn.Nodes.Add(Build(child));
            return tn;
        }

        _suppressTreeSelect = true;
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        var rootNode = Build(root);
        _tree.Nodes.Add(rootNode);
        if (firstBuild) rootNode.Expand();
        else RestoreExpanded(_tree.Nodes, expanded);

        // 選ぶ行がツリーに無ければ（明細行など）、ツリーにある親まで上がる
        var byId = _allNodes.ToDictionary(n => n.Id);
        // The row to select is selectId, then the current selection, then the root. When walking
        // up ParentId finds no tree node, the root is used.
        long? target = selectId ?? _selectedNodeId ?? rootId;
        TreeNode? selected = null;
        while (target is { } t && (selected = FindTreeNodeById(_tree.Nodes, t)) is null)
            target = byId.TryGetValue(t, out var n) ? n.ParentId : null;
        selected ??= rootNode;
        _tree.SelectedNode = selected;
        selected.EnsureVisible();
        _tree.EndUpdate();
        _suppressTreeSelect = false;

        // Called directly because AfterSelect was suppressed while the selection was set.
        ShowChildren((EstimateNode)selected.Tag);
        // focus is false, so a reload does not take focus away from other controls.
        if (keepCell.Column is { } column && keepCell.Id is { } keepId)
            RestoreCellFocus(keepId, column, focus: false);
    }

    private static void CollectExpanded(TreeNodeCollection nodes, HashSet<long> ids)
    {
        foreach (TreeNode tn in nodes)
        {
            if (tn.IsExpanded && tn.Tag is EstimateNode n) ids.Add(n.Id);
            CollectExpanded(tn.Nodes, ids);
        }
    }

    private static void RestoreExpanded(TreeNodeCollection nodes, HashSet<long> ids)
    {
        foreach (TreeNode tn in nodes)
        {
            if (tn.Tag is EstimateNode n && ids.Contains(n.Id)) tn.Expand();
            RestoreExpanded(tn.Nodes, ids);
        }
    }

    private static TreeNode? FindTreeNodeById(TreeNodeCollection nodes, long id)
    {
        foreach (TreeNode tn in nodes)
        {
            if (tn.Tag is EstimateNode n && n.Id == id) return tn;
            if (FindTreeNodeById(tn.Nodes, id) is { } found) return found;
        }
        return null;
    }

    /// <summary>階層名つきの表示名（例: "[工種] 仮設工事"）。</summary>
    private static string LabelWithLevel(EstimateNode node)
    {
        // Levels outside LevelNames print as L followed by Level − 1. For example, an out-of-range
        // Level 7 prints [L6].
        var level = node.Level >= 0 && node.Level < LevelNames.Length ? LevelNames[node.Level] : $"L{node.Level - 1}";
        var name = string.IsNullOrWhiteSpace(node.Name) ? "(未入力)" : FlattenLine(node.Name);
        return $"[{level}] {name}";
    }

    /// <summary>改行を空白にして 1 行にする。</summary>
    private static string FlattenLine(string text) => PdfBookmarkWriter.Flatten(text);

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Grid navigation keys are handled first and consume the key when the grid has focus.
        if (HandleGridKey(keyData)) return true;
        // Ctrl+Z undoes a delete only when no cell is being edited and no text box is active, so
        // text boxes keep their own undo.
        if (keyData == (Keys.Control | Keys.Z) && !_grid.IsCurrentCellInEditMode && ActiveControl is not TextBoxBase)
        {
            UndoLastDelete();
            return true;
        }
        // The first shortcut equal to keyData runs its action after any cell edit is committed. If
        // the edit cannot be committed, the key is consumed and nothing runs.
        foreach (var (shortcut, _, action) in MenuShortcuts)
        {
            if (shortcut != keyData) continue;
            if (_grid.IsCurrentCellInEditMode && !_grid.EndEdit()) return true;
            action();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
