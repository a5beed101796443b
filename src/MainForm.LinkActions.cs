/*
 * Implements the main form's link commands, hierarchy navigation and custom grid painting. Pasting
 * a link reads the row id saved by the copy command, checks each selected row with
 * LinkService.CanLink, asks which fields to link, writes each link through _repo.SetLink and then
 * calls ReloadTree. Unlinking clears a selected target row's own link, or every link from a
 * selected source row, after snapshotting the affected rows for undo. The menu bar and the context
 * menu each build their own items from BuildLinkCommands and refresh the enabled states when they
 * open. Paint handlers draw page-break lines every _currentRowsPerPage rows, a frame around the
 * detail group above a selected subtotal row, and an orange border on the current cell.
 */
using System.Drawing;
using System.Windows.Forms;
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

public partial class MainForm
{
    // ===== リンク =====

    /// <summary>リンク先にする明細行へ、選択中のリンク元からリンクを設定する。
    /// 貼り付け先は 1 行でも複数行でもよく、選択した行すべてに同じリンク元・リンク項目を設定する。</summary>
    private void PasteRowsAsLinkTarget()
    {
        // The id is set by the "copy this row as link source" command; without it there is no
        // source, so the method stops before looking at the selection.
        if (_linkSourceClipboardId is null)
        {
            CenteredMessage.Show("先に「この行をリンク元としてコピー」でリンク元を指定してください。", "リンク元が未指定",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var source = _allNodes.FirstOrDefault(n => n.Id == _linkSourceClipboardId.Value);
        // A missing source is reported as deleted or from another estimate, and the remembered id
        // is cleared so the paste menu item stays disabled until a new source is copied.
        if (source is null)
        {
            CenteredMessage.Show("リンク元の行が見つかりません。\n削除されたか、別の見積の行です (リンクは同じ見積の中でのみ作成できます)。",
                "リンク元が見つかりません", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _linkSourceClipboardId = null;
            return;
        }

        var selection = SelectedGridNodes();
        if (selection.Count == 0)
        {
            _statusLabel.Text = "リンク先にする明細行を選択してください。";
            return;
        }

        // Each selected row is checked on its own, so one row that cannot link does not block the
        // others; failing rows keep their reason, and an empty name is shown as "(未入力)".
        var targets = new List<EstimateNode>();
        var skipped = new List<string>();
        foreach (var t in selection)
        {
            if (LinkService.CanLink(t, source, _allNodes, out var reason))
                targets.Add(t);
            else
                skipped.Add("・" + FlattenLine(string.IsNullOrEmpty(t.Name) ? "(未入力)" : t.Name) + " … " + reason);
        }
        // The dialog is skipped only when every selected row failed the check; the full list of
        // reasons is shown instead.
        if (targets.Count == 0)
        {
            CenteredMessage.Show("リンク先にできる行がありませんでした。\n\n" + string.Join("\n", skipped), "リンクできません",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The field dialog opens with LinkFields.All preselected, and its single Result is applied
        // to every target row.
        using var dialog = new LinkFieldsDialog("リンク先として貼り付け",
            $"リンク元: {FlattenLine(source.Name)} / リンク先 {targets.Count} 件がリンクする項目を選択します。", LinkFields.All);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // The status text and the skipped-rows message come only after every SetLink call and
            // the reload succeed; on an exception only the error message is shown.
            foreach (var t in targets)
                _repo.SetLink(t.Id, source.Id, dialog.Result);

            var msg = $"{targets.Count} 行をリンク先に設定 (リンク項目: {LinkFieldCatalog.Describe(dialog.Result)})";
            if (skipped.Count > 0) msg += $" / {skipped.Count} 行はスキップ";
            _statusLabel.Text = msg;
            ReloadTree(_selectedNodeId);

            if (skipped.Count > 0)
            {
                CenteredMessage.Show("次の行はリンクできなかったためスキップしました。\n\n" + string.Join("\n", skipped),
                    "スキップした行", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("リンクの設定に失敗しました。\n" + ex.Message, "エラー",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenLinkSettings()
    {
        var current = CurrentGridNode();
        // Only plain detail rows (leaf, not subtotal, not the placeholder new row) can have link
        // settings.
        if (current is null || IsPlaceholder(current) || !current.IsLeaf || current.IsSubtotal)
        {
            _statusLabel.Text = "リンクを設定する明細行を選択してください。(階層行/小計行/新規行は対象外)";
            return;
        }
        using var dialog = new LinkManagerForm(_repo, current, _allNodes);
        dialog.ShowDialog(this);
        // JumpToId is read after the dialog closes, and the jump runs after ReloadTree because
        // JumpToRow searches the reloaded _tree.Nodes; reloading afterwards would replace the
        // jump's selection.
        var jump = dialog.JumpToId;
        if (dialog.Changed)
        {
            _statusLabel.Text = "リンク設定を更新しました。";
            ReloadTree(_selectedNodeId);
        }
        if (jump.HasValue) JumpToRow(jump.Value);
    }

    private void OpenHierarchyTreeEditor()
    {
        // The pattern binds estimateId only when an estimate is open; with none, the command
        // reports this and returns.
        if (_currentEstimateId is not { } estimateId)
        {
            _statusLabel.Text = "見積を開いてから階層のツリー編集を実行してください。";
            return;
        }

        using var dialog = new HierarchyTreeEditorForm(_repo, estimateId, _selectedNodeId);
        dialog.ShowDialog(this);
        // The grid is reloaded only when the editor reports Saved; closing without saving leaves
        // the view as it was.
        if (!dialog.Saved) return;

        _statusLabel.Text = "階層を更新しました。";
        ReloadTree(_selectedNodeId);
    }

    private void OpenLinkTreeEditor(long? selectId = null)
    {
        if (_currentEstimateId is not { } estimateId)
        {
            _statusLabel.Text = "見積を開いてからリンクのツリー編集を実行してください。";
            return;
        }

        // The editor's initial selection is a detail-row id or null, as resolved by
        // InitialLinkSelectId.
        using var dialog = new LinkTreeEditorForm(_repo, estimateId, InitialLinkSelectId(selectId));
        dialog.ShowDialog(this);
        if (!dialog.Saved) return;

        _statusLabel.Text = "リンク設定を更新しました。";
        ReloadTree(_selectedNodeId);
    }

    private long? InitialLinkSelectId(long? requested)
    {
        EstimateNode? current;
        // With no requested id, the grid's current row is preferred unless it is the placeholder
        // new row; otherwise the Tag of the tree's selected node is used.
        if (requested is null)
        {
            var grid = CurrentGridNode();
            current = grid is not null && !IsPlaceholder(grid) ? grid : _tree.SelectedNode?.Tag as EstimateNode;
        }
        else
        {
            current = _allNodes.FirstOrDefault(n => n.Id == requested.Value);
        }
        // The property pattern also fails on null, so a missing node or a selected hierarchy or
        // subtotal row gives null and the editor opens with nothing preselected.
        return current is { IsLeaf: true, IsSubtotal: false } ? current.Id : null;
    }

    /// <summary>指定した明細行を、ツリー上で選択表示 (見えていなければ親の階層を開く) して明細も選択する。</summary>
    private void JumpToRow(long id)
    {
        // 指定行がツリー上に出ていて選択できれば、リンクと同じ経路 (SelectedNodeChanged→明細→強調) で合わせる。
        var direct = FindTreeNodeById(_tree.Nodes, id);
        // A row found in the tree is selected there, and the tree's selection change refreshes the
        // grid before the highlight runs.
        if (direct is not null)
        {
            _tree.SelectedNode = direct;
            // 明細の再描画 (強調は描画イベント内で染まる) を済ませてから強調する。直後だと、一覧が
            // 別の行を選び直して色を消してしまう。BeginInvoke はフォームの UI スレッドで実行される。
            BeginInvoke(new Action(() => HighlightRowById(id)));
            return;
        }
        // ツリーに出ない行は、親の階層をツリーで選択してから行を強調する。
        if (_allNodes.FirstOrDefault(n => n.Id == id)?.ParentId is not { } parentId) return;
        var parentTree = FindTreeNodeById(_tree.Nodes, parentId);
        if (parentTree is null) return;
        _tree.SelectedNode = parentTree;
        BeginInvoke(new Action(() => HighlightRowById(id)));
    }

    private void UnlinkSelectedRows()
    {
        var selection = SelectedGridNodes();
        if (selection.Count == 0)
        {
            _statusLabel.Text = "リンクを解除する行を選択してください。";
            return;
        }
        // 選んだ各行について、リンク先なら自身を、そうでなく他の行にリンク元として参照されていれば参照側を
        // 解除する。
        var targetRows = selection.Where(n => n.IsLinkTarget).ToList();
        // A row that is itself a link target is handled only as a target, so unlinking it does not
        // also clear links from other rows that point at it.
        var sourceRows = selection.Where(n => !n.IsLinkTarget && _linkSourceIds.Contains(n.Id)).ToList();
        if (targetRows.Count == 0 && sourceRows.Count == 0)
        {
            _statusLabel.Text = "選択した行にリンクはありません。";
            return;
        }

        // Counted before confirmation so the message can state the total; each row has a single
        // LinkSourceId, so no target is counted under two sources.
        var linkedTargets = sourceRows.Sum(s => LinkService.TargetsOf(s.Id, _allNodes).Count);
        var parts = new List<string>();
        if (targetRows.Count > 0) parts.Add($"リンク先 {targetRows.Count} 行のリンクを解除");
        if (sourceRows.Count > 0) parts.Add($"リンク元 {sourceRows.Count} 行に紐づくリンク先 {linkedTargets} 件を解除");
        if (CenteredMessage.Show(string.Join("\n", parts) + "\n\n現在の値はそのまま残ります。よろしいですか？",
                "リンクの解除", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;

        // 元に戻す用の控えは、リンクを消す前のうちに取る。
        var undoNodes = targetRows.Concat(sourceRows.SelectMany(s => LinkService.TargetsOf(s.Id, _allNodes)))
                             .GroupBy(n => n.Id)
                             .Select(g => DeleteUndoService.Copy(g.First()))
                             .ToList();

        // The snapshot above is de-duplicated by id because a selected target row can also be a
        // target of a selected source row, and it must be restored only once.
        try
        {
            foreach (var target in targetRows)
                _repo.SetLink(target.Id, null, LinkFields.None);
            foreach (var s in sourceRows)
                _repo.ClearLinksFrom(s.Id);
            // The undo entry is recorded only after both loops succeed, so a failed repository
            // call leaves no undo entry; selection[0] supplies the row id given to the entry.
            RecordDeleteUndo(new DeleteUndoEntry("リンクの解除", Array.Empty<EstimateNode>(), undoNodes, selection[0].Id));
            _statusLabel.Text = "リンクを解除しました。(Ctrl+Z で元に戻せます)";
            ReloadTree(_selectedNodeId);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("リンクの解除に失敗しました。\n" + ex.Message, "エラー",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>削除した行を参照している行の数を数える (自身の子孫は別途消えるので除く)。</summary>
    private int CountLinkTargetsAffectedByDelete(IEnumerable<EstimateNode> toDelete)
    {
        // Collect gathers the deleted rows and all their descendants; HashSet.Add returning false
        // stops repeated ids and duplicate input rows from being walked twice.
        var removed = new HashSet<long>();
        void Collect(long id)
        {
            if (!removed.Add(id)) return;
            foreach (var child in _allNodes.Where(c => c.ParentId == id).ToList())
                Collect(child.Id);
        }
        foreach (var n in toDelete) Collect(n.Id);
        // Example: deleting A, whose child is B, when C links to B and B links to A, gives 1,
        // because B is removed itself and only C is left pointing at a removed row.
        return _allNodes.Count(n => n.LinkSourceId != null && removed.Contains(n.LinkSourceId.Value) && !removed.Contains(n.Id));
    }

    /// <summary>リンク操作 (リンク元としてコピー / リンク先として貼り付け / リンクの設定 / 解除 / ツリー編集 / 一覧)。<br/>
    /// メニューバーの「リンク」メニューとコンテキストメニューで同一の項目セットを使う (1 つのコマンドセットを
    /// 各 UI に貼り付ける形で、動作が食い違わないようにする)。</summary>
    private ToolStripMenuItem BuildLinkMenu()
    {
        // Every call creates new item instances because a ToolStripItem can belong to only one
        // strip; the menu bar and the context menu each need their own set.
        var (items, refresh) = BuildLinkCommands();
        var menu = new ToolStripMenuItem("リンク");
        menu.DropDownItems.AddRange(items);
        // Enabled states are recalculated each time the menu drops down, so they match the
        // selection at that moment.
        menu.DropDownOpening += (_, _) => refresh();
        return menu;
    }

    private ContextMenuStrip BuildLinkContextMenu()
    {
        var (items, refresh) = BuildLinkCommands();
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(items);
        // The context menu uses the same refresh, run on Opening, so both menus enable the same
        // commands for the same selection.
        menu.Opening += (_, _) => refresh();
        return menu;
    }

    /// <returns>リンク操作の各 ToolStripItem と、選択状態に応じて有効/無効を更新するアクション。</returns>
    private (ToolStripItem[] Items, Action Refresh) BuildLinkCommands()
    {
        var miCopy = new ToolStripMenuItem("この行をリンク元としてコピー", null, (_, _) => CopyRowAsLinkSource());
        var miPaste = new ToolStripMenuItem("リンク先として貼り付け...", null, (_, _) => PasteRowsAsLinkTarget());
        var miSettings = new ToolStripMenuItem("リンクの設定...", null, (_, _) => OpenLinkSettings());
        var miUnlink = new ToolStripMenuItem("リンクを解除", null, (_, _) => UnlinkSelectedRows());
        var miTreeEdit = new ToolStripMenuItem("ツリーで編集 (ドラッグ＆ドロップ)...", null,
            (_, _) => OpenLinkTreeEditor());
        var miList = new ToolStripMenuItem("リンク一覧...", null, (_, _) => OpenLinkList());

        var items = new ToolStripItem[]
        {
            miCopy, miPaste, new ToolStripSeparator(), miSettings, miUnlink, new ToolStripSeparator(), miTreeEdit, miList,
        };
        void Refresh()
        {
            var cur = CurrentGridNode();
            // The null-forgiving operator on the next line is only reached when editable is true,
            // and editable requires a non-null cur.
            var editable = cur is not null && !IsPlaceholder(cur) && cur.IsLeaf && !cur.IsSubtotal;
            // Copying is disabled for a row that is already a link target, so it cannot be used as
            // a link source.
            miCopy.Enabled = editable && !cur!.IsLinkTarget;
            miPaste.Enabled = editable && _linkSourceClipboardId is not null;
            miSettings.Enabled = editable;
            // 解除対象 (リンク先自身 / リンク元) の行が選択に 1 つでもあれば有効
            miUnlink.Enabled = SelectedGridNodes().Any(n => n.IsLinkTarget || _linkSourceIds.Contains(n.Id));
            miTreeEdit.Enabled = _currentEstimateId is not null;
            miList.Enabled = _currentEstimateId is not null;
        }
        return (items, Refresh);
    }

    // ===== 階層 =====

    /// <summary>表示を 1 つ上の階層へ移す (右クリック「上の階層へ移動」)。</summary>
    private void PromoteSelectedHierarchy()
    {
        var current = CurrentGridNode();
        if (current is null) return;
        if (current.Level < 3)
        {
            _statusLabel.Text = "これ以上上の階層はありません。";
            return;
        }

        // 表示中の親階層行の、その親 (= 祖父) をツリーで選択する
        var target = CurrentGridParent();
        // The method returns without a message when the grid has no parent row or that parent is
        // at the top of the tree.
        if (target is null || target.ParentId is not { } gpId) return;

        var tree = FindTreeNodeById(_tree.Nodes, gpId);
        if (tree is not null)
        {
            _tree.SelectedNode = tree;
            _statusLabel.Text = "上階層のビューに移動しました。";
        }
    }

    /// <summary>明細行を階層行に変更する (右クリック「階層に変更」)。</summary>
    /// <param name="target">対象行 (null なら現在選択中の行)。</param>
    private void ConvertLeafToHierarchy(EstimateNode? target = null)
    {
        var current = target ?? CurrentGridNode();
        if (current is null) return;
        if (IsPlaceholder(current) || !current.IsLeaf || current.IsSubtotal)
        {
            _statusLabel.Text = "階層に変更できるのは明細行のみです。";
            return;
        }

        // Confirmation is asked only when a quantity, price or unit on the estimate or actual side
        // is set; a blank detail row converts without asking.
        var hasValue = current.Quantity != 0 || current.EstimateUnitPrice != 0 || !string.IsNullOrEmpty(current.Unit) ||
                       current.ActualQuantity != 0 || current.ActualUnitPrice != 0 || !string.IsNullOrEmpty(current.ActualUnit);
        if (hasValue &&
            CenteredMessage.Show("この行を階層行に変更すると、数量/単位/単価などの数値情報はクリアされます。\nよろしいですか？",
                "階層に変更の確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;

        try
        {
            // Both estimate and actual values are cleared before the row is marked as a hierarchy
            // and saved with a single Update; ReloadTree is then given this row's id.
            current.Quantity = 0;
            current.Unit = string.Empty;
            current.EstimateUnitPrice = 0;
            current.ActualQuantity = 0;
            current.ActualUnit = string.Empty;
            current.ActualUnitPrice = 0;
            current.IsHierarchy = true;
            _repo.Update(current);
            _statusLabel.Text = "階層に変更: " + current.Name;
            ReloadTree(current.Id);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("階層への変更に失敗しました。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>選択行を 1 つ下の階層へ潜る (右クリック「下の階層へ移動」)。</summary>
    private void DemoteSelectedHierarchy()
    {
        var current = CurrentGridNode();
        if (current is null) return;
        // A plain detail row has nothing inside it, so "move down" converts it to a hierarchy row
        // instead; the call passes no target, so it uses the current grid row again.
        if (!IsPlaceholder(current) && current.IsLeaf && !current.IsSubtotal)
        {
            ConvertLeafToHierarchy();
            return;
        }
        // After the branch above, this rejects the placeholder and subtotal rows, which can still
        // reach here.
        if (IsPlaceholder(current) || current.IsLeaf || current.IsSubtotal)
        {
            _statusLabel.Text = "この行の中には入れません (階層行を選択してください)。";
            return;
        }
        var tree = FindTreeNodeById(_tree.Nodes, current.Id);
        if (tree is not null)
        {
            _tree.SelectedNode = tree;
            _statusLabel.Text = "下階層に移動: " + current.Name + " の中を表示";
        }
    }

    // ===== ユーティリティ =====

    /// <summary>情報列のセルが負の値かどうか (赤字判定)。</summary>
    private static bool IsNegativeValue(EstimateNode n, string colName) => colName switch
    {
        "colQty" => n.Quantity < 0,
        "colEstU" => n.EstimateUnitPrice < 0,
        "colEstA" => n.DisplayEstimateAmount < 0,
        "colActQty" => n.ActualQuantity < 0,
        "colActU" => n.ActualUnitPrice < 0,
        "colActA" => n.DisplayActualAmount < 0,
        "colGP" => n.DisplayGrossProfit < 0,
        "colGPR" => n.DisplayGrossProfitRate < 0,
        _ => false,
    };

    // ===== 印刷ページ区切り描画 =====

    /// <summary>現在の見積のページ設定から、1 ページあたりの行数を読み直す。</summary>
    private void RefreshCurrentRowsPerPage()
    {
        // 15 rows per page is used when no estimate is open or reading the page settings throws.
        if (_currentEstimateId is null)
        {
            _currentRowsPerPage = 15;
            return;
        }
        try
        {
            var settings = new PageSettingsRepository().GetOrDefault(_currentEstimateId.Value);
            // Math.Max keeps the divisor at 1 or more, so the modulus in the paint handler cannot
            // divide by zero.
            _currentRowsPerPage = Math.Max(1, settings.RowsPerPage);
        }
        catch
        {
            _currentRowsPerPage = 15;
        }
    }

    private void Grid_RowPostPaint_PageBreakLine(object? sender, DataGridViewRowPostPaintEventArgs e)
    {
        if (_currentRowsPerPage <= 0) return;
        // (RowIndex+1) が RowsPerPage の倍数 ... 行末に区切り線を入れる。
        if ((e.RowIndex + 1) % _currentRowsPerPage != 0) return;

        var bounds = e.RowBounds;
        // The dashed 2.5px line sits 2px above the row's bottom edge, so it is drawn inside the
        // row being painted.
        var y = bounds.Bottom - 2;
        using var pen = new Pen(Color.FromArgb(30, 60, 140), 2.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        e.Graphics.DrawLine(pen, bounds.Left, y, bounds.Right, y);
    }

    // ===== 小計枠線 =====

    private void RefreshSubtotalRangeFrame()
    {
        var newRange = ComputeSelectedSubtotalRange();
        // The grid is invalidated only when the range changes; nullable tuple equality makes null
        // to null count as no change.
        if (newRange == _subtotalRange) return;
        _subtotalRange = newRange;
        _grid.Invalidate();
    }

    /// <summary>現在選択中の行が小計行なら、その直前の明細グループ範囲を返す。</summary>
    private (int Start, int End)? ComputeSelectedSubtotalRange()
    {
        var row = _grid.CurrentRow;
        if (row is null || row.Index < 0) return null;
        if (row.DataBoundItem is not EstimateNode node || !node.IsSubtotal) return null;

        var subtotalIndex = row.Index;
        // A subtotal in the first row has no rows above it, so no frame is drawn.
        var end = subtotalIndex - 1;
        if (end < 0) return null;

        // 直前の小計行の次行 (= 明細グループの先頭) を探す
        var start = 0;
        // The scan goes upward to the previous subtotal; with none, the group starts at row 0.
        // Example: subtotals at 3 and 6, row 6 selected, gives (4, 5).
        for (var i = end; i >= 0; i--)
        {
            // Grid row indexes are used directly as positions in _childBinding, and the Count
            // check stops an index beyond the list.
            if (i < _childBinding.Count && _childBinding[i].IsSubtotal)
            {
                start = i + 1;
                break;
            }
        }
        // When the row just above the selected subtotal is also a subtotal, start is end + 1 and
        // no range is returned.
        if (start > end) return null;
        return (start, end);
    }

    private void Grid_RowPostPaint_SubtotalRange(object? sender, DataGridViewRowPostPaintEventArgs e)
    {
        // Each row in the range draws its own left and right edges, the Start row adds the top
        // edge and the End row the bottom edge, so together they make one rectangle.
        if (_subtotalRange is not { } range) return;
        if (e.RowIndex < range.Start || e.RowIndex > range.End) return;

        var bounds = e.RowBounds;
        var left = bounds.Left + 1;
        // 見えている領域で右端を止める。
        var right = Math.Min(bounds.Right, _grid.ClientSize.Width) - 2;
        if (right <= left) return;
        using var pen = new Pen(SubtotalRangeBorder, 2f);
        var g = e.Graphics;
        g.DrawLine(pen, left, bounds.Top, left, bounds.Bottom - 1);
        g.DrawLine(pen, right, bounds.Top, right, bounds.Bottom - 1);
        if (e.RowIndex == range.Start) g.DrawLine(pen, left, bounds.Top + 1, right, bounds.Top + 1);
        if (e.RowIndex == range.End) g.DrawLine(pen, left, bounds.Bottom - 2, right, bounds.Bottom - 2);
    }

    /// <summary>カレントセルを 2px オレンジ実線で描画する。</summary>
    private void Grid_CellPainting_CurrentCellBorder(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells have a negative row or column index and are left to the default painting.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var current = _grid.CurrentCell;
        if (current is null || current.RowIndex != e.RowIndex || current.ColumnIndex != e.ColumnIndex) return;

        // Everything except the focus rectangle is painted first, the border is drawn over it, and
        // Handled stops the default painting from running again over the border.
        e.Paint(e.ClipBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.Focus);
        var r = e.CellBounds;
        // Shrinking by 1px keeps the rectangle's right and bottom edges inside the cell bounds.
        r.Width -= 1;
        r.Height -= 1;
        using var pen = new Pen(Color.FromArgb(255, 130, 0), 2f);
        e.Graphics.DrawRectangle(pen, r);
        e.Handled = true;
    }

    // ===== ヘッダー色 =====

    private static Color NormalHeaderBack(string columnName) =>
        Array.Exists(ExecutionHeaderColumns, c => c == columnName) ? HeaderExecBack : HeaderNormalBack;

    /// <summary>
    /// Columns listed in ExecutionHeaderColumns get the execution header color; every other column
    /// uses the system control text color.
    /// </summary>
    private static Color NormalHeaderFore(string columnName) =>
        Array.Exists(ExecutionHeaderColumns, c => c == columnName) ? HeaderExecFore : SystemColors.ControlText;
}
