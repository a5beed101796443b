/*
 * Implements the edit tab's row operations against _repo and the in-memory lists _allNodes and
 * _childBinding. Every insert uses the same sequence: give the new row SortOrder int.MaxValue,
 * insert it, pass ArrangeInsertedRows the row it should precede, reload the tree and focus a cell
 * of the new row. Moving a row swaps it with its neighbour and renumbers the visible siblings.
 * Deleting collects the selected rows with all their descendants for the confirmation text and for
 * a DeleteUndoEntry pushed onto _undoEntries. UndoLastDelete pops that entry and hands it to
 * DeleteUndoService, and UpdateUndoButton keeps the ribbon button in step with the stack.
 */
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>
/// 編集タブの行の操作（階層追加・並べ替え・行挿入/複製/削除・元に戻す）。
/// </summary>
public partial class MainForm
{
    // ---------------------------------------------------------------------
    // 階層の追加

    /// <summary>選んでいる階層の下に、新しい階層行を足す。</summary>
    private void AddChildNode()
    {
        // CurrentGridParent is the level whose child rows the grid shows; the new level goes
        // beneath it.
        if (CurrentGridParent() is not { } parent)
        {
            _statusLabel.Text = "階層を追加する場所をツリーで選択してください。";
            return;
        }
        AddHierarchy(parent, null);
    }

    /// <summary>選んでいる階層のすぐ後ろに、同じ階層の行を足す。</summary>
    private void AddSiblingNode()
    {
        var current = CurrentGridParent();
        // A sibling needs a parent that is loaded in _allNodes, so an estimate root (no ParentId)
        // is rejected here.
        if (current?.ParentId is not { } parentId || _allNodes.FirstOrDefault(n => n.Id == parentId) is not { } parent)
        {
            _statusLabel.Text = "見積そのものと同じ階層は追加できません。工種などの階層をツリーで選択してください。";
            return;
        }
        AddHierarchy(parent, current);
    }

    private void AddHierarchy(EstimateNode parent, EstimateNode? after)
    {
        // 階層行は L4 まで（その下に L5 の明細行が入る）
        if (parent.Level + 1 >= EstimateIntegrity.MaxLevel)
        {
            CenteredMessage.Show("これより下には階層を追加できません (L5 は明細行のみです)。", "追加不可",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        int level = parent.Level + 1;
        var node = new EstimateNode
        {
            ParentId = parent.Id,
            Level = level,
            IsHierarchy = true,
            Name = "新しい" + (level < LevelNames.Length ? LevelNames[level] : "階層"),
            SortOrder = int.MaxValue,
            TaxRate = parent.TaxRate,
        };
        try
        {
            var id = _repo.Insert(node);
            EstimateNode? next = null;
            if (after != null)
            {
                // Siblings are ordered by SortOrder and then Id. next becomes the sibling right
                // after `after`, and stays null when `after` is last or not found.
                var siblings = _allNodes.Where(n => n.ParentId == parent.Id).OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToList();
                int i = siblings.FindIndex(n => n.Id == after.Id);
                if (i >= 0 && i + 1 < siblings.Count) next = siblings[i + 1];
            }
            ArrangeInsertedRows(parent.Id, new List<long> { id }, next);
            ReloadTree(parent.Id);
            RestoreCellFocus(id, "colName");
            // Opens the name cell for typing at once, so the user can replace the default name.
            _grid.BeginEdit(true);
            _statusLabel.Text = $"{LabelWithLevel(node)} を追加しました。名前を入力してください。";
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("階層を追加できませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ---------------------------------------------------------------------
    // 並べ替え・挿入・複製

    /// <summary>選んでいる行を上下の行と入れ替える。</summary>
    private void MoveSelectedRow(int delta)
    {
        var node = CurrentGridNode();
        if (node is null || IsPlaceholder(node)) return;
        // Placeholder rows are left out, so indexes and the SortOrder values written below count
        // real rows only.
        var rows = _childBinding.Where(n => !IsPlaceholder(n)).ToList();
        int from = rows.IndexOf(node), to = from + delta;
        // Moves past either end do nothing; for example, moving the first row up gives to = -1.
        if (from < 0 || to < 0 || to >= rows.Count) return;
        (rows[from], rows[to]) = (rows[to], rows[from]);
        try
        {
            // Each row's SortOrder becomes its position, and only changed rows are written. For
            // example, orders 10, 20, 30 with the first two swapped become 0, 1, 2, and all three
            // rows are updated.
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].SortOrder != i) { rows[i].SortOrder = i; _repo.Update(rows[i]); }
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("並べ替えできませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // The tree is reloaded even after a failure, so the grid shows what the repository now
        // holds.
        ReloadTree(_selectedNodeId);
    }

    private void InsertRowAbove() => InsertAboveCurrent(new EstimateNode(), "行を挿入しました。", "colName");

    private void InsertSubtotalAbove() =>
        InsertAboveCurrent(new EstimateNode { Name = "小計", IsSubtotal = true }, "小計行を挿入しました。", "colName");

    /// <summary>経費行（数量を % として、上の行の金額に掛ける）を挿入する。</summary>
    private void InsertExpenseAbove() =>
        InsertAboveCurrent(new EstimateNode { Name = "諸経費", IsExpense = true, Unit = EstimateNode.PercentUnit, ActualUnit = EstimateNode.PercentUnit },
            "経費行を挿入しました。数量に % を入力してください。", "colQty");

    private void InsertAboveCurrent(EstimateNode node, string message, string focusColumn)
    {
        var parent = CurrentGridParent();
        if (parent is null)
        {
            _statusLabel.Text = "挿入先の階層をツリーで選択してください。";
            return;
        }
        // A parent at MaxLevel cannot hold child rows.
        if (parent.Level >= EstimateIntegrity.MaxLevel)
        {
            CenteredMessage.Show("L5配下には挿入できません。", "挿入不可", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        node.ParentId = parent.Id;
        node.Level = parent.Level + 1;
        node.SortOrder = int.MaxValue;
        node.TaxRate = parent.TaxRate;
        // The selected row is captured before the insert and passed as the row the new one should
        // precede, which puts the new row above it.
        var selected = CurrentGridNode();
        try
        {
            var id = _repo.Insert(node);
            ArrangeInsertedRows(parent.Id, new List<long> { id }, selected);
            ReloadTree(parent.Id);
            RestoreCellFocus(id, focusColumn);
            _statusLabel.Text = message;
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("挿入できませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>選んでいる行を配下ごと複製し、すぐ下に置く。</summary>
    private void DuplicateSelectedRow()
    {
        var node = CurrentGridNode();
        var parent = CurrentGridParent();
        if (node is null || IsPlaceholder(node) || parent is null)
        {
            _statusLabel.Text = "複製する行を選択してください。";
            return;
        }
        // The current column is remembered, so focus lands in the same column on the copy.
        var column = _grid.CurrentCell?.OwningColumn.Name ?? "colName";
        try
        {
            var newId = EstimateService.DuplicateNodeUnderTrimmed(_repo, _allNodes, node, parent);
            int i = _childBinding.IndexOf(node);
            // The copy is placed before the row that followed the original, which is directly
            // below the original; next is null when the original is last.
            var next = i + 1 < _childBinding.Count ? _childBinding[i + 1] : null;
            ArrangeInsertedRows(parent.Id, new List<long> { newId }, next);
            ReloadTree(_selectedNodeId);
            RestoreCellFocus(newId, column);
            _statusLabel.Text = "行を複製しました: " + FlattenLine(node.Name);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("複製できませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ---------------------------------------------------------------------
    // 削除と元に戻す

    /// <summary>選んでいる行を配下ごと削除する（確認のうえ、元に戻せるよう控えを取る）。</summary>
    private void DeleteSelectedGridRowGuarded()
    {
        var rows = SelectedGridNodes();
        if (rows.Count == 0)
        {
            _statusLabel.Text = "削除する行を選択してください。";
            return;
        }
        // The lookup from parent id to children is built once, so Walk does not scan _allNodes for
        // every node.
        var childrenOf = _allNodes.Where(n => n.ParentId != null).ToLookup(n => n.ParentId!.Value);
        var removed = new List<EstimateNode>();
        var removedIds = new HashSet<long>();
        void Walk(EstimateNode n)
        {
            // Add returns false for a node that was already collected, so selecting both a row and
            // its child visits the child only once.
            if (!removedIds.Add(n.Id)) return;
            removed.Add(n);
            foreach (var c in childrenOf[n.Id].OrderBy(c => c.SortOrder).ThenBy(c => c.Id)) Walk(c);
        }
        rows.ForEach(Walk);

        // For example, 2 selected rows with 3 rows beneath them give removed.Count 5, so
        // descendants is 3.
        int descendants = removed.Count - rows.Count;
        int affected = CountLinkTargetsAffectedByDelete(rows);
        var msg = new StringBuilder(rows.Count == 1
            ? $"「{FlattenLine(rows[0].Name)}」を削除します。"
            : $"{rows.Count} 行を削除します。");
        if (descendants > 0) msg.Append($"\n配下の {descendants} 行も削除されます。");
        if (affected > 0) msg.Append($"\nリンク先 {affected} 行がリンク元を失います (値はそのまま残ります)。");
        msg.Append("\n\nよろしいですか？ (「元に戻す」で取り消せます)");
        // Button2 is the default, so pressing Enter cancels the deletion.
        if (CenteredMessage.Show(msg.ToString(), "行削除", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;

        // Rows outside the deleted set whose LinkSourceId points into it are copied now, before
        // deletion, and stored in the entry as its changed rows.
        var changed = _allNodes.Where(n => n.LinkSourceId is { } s && removedIds.Contains(s) && !removedIds.Contains(n.Id))
            .Select(DeleteUndoService.Copy).ToList();
        // The copies are taken before any delete; the first selected row is the one focused after
        // an undo.
        var entry = new DeleteUndoEntry("行削除", removed.Select(DeleteUndoService.Copy).ToList(), changed, rows[0].Id);
        int firstRow = _childBinding.IndexOf(rows[0]);
        var column = _grid.CurrentCell?.OwningColumn.Name ?? "colName";
        try
        {
            // Only the selected ids are passed to Delete; their descendants were collected above
            // for the message and the undo entry.
            foreach (var n in rows) _repo.Delete(n.Id);
            // The undo entry is pushed only after every Delete call has returned; an exception
            // skips it.
            RecordDeleteUndo(entry);
            _statusLabel.Text = $"{rows.Count} 行を削除しました。(Ctrl+Z で元に戻せます)";
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("削除できませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        ReloadTree(_selectedNodeId);
        // The row index is clamped to the shrunken grid; deleting the last of 5 rows moves from
        // index 4 to 3.
        SetCurrentCell(Math.Min(firstRow, _grid.Rows.Count - 1), column);
    }

    private void RecordDeleteUndo(DeleteUndoEntry entry)
    {
        _undoEntries.Push(entry);
        UpdateUndoButton();
    }

    /// <summary>最後の行削除・リンクの解除を元に戻す。</summary>
    private void UndoLastDelete()
    {
        if (_undoEntries.Count == 0)
        {
            _statusLabel.Text = "元に戻す操作はありません。";
            return;
        }
        // The entry is popped and the button updated before the undo runs, so a failed entry is no
        // longer on the stack.
        var entry = _undoEntries.Pop();
        UpdateUndoButton();
        try
        {
            DeleteUndoService.Undo(_repo, entry);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("元に戻せませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // 戻した行は、その行が並ぶ階層を開いて選ぶ（階層行でも中へは入らない）
        var focus = entry.Deleted.Concat(entry.Changed).FirstOrDefault(n => n.Id == entry.FocusId);
        // The focus row is looked up among both the deleted and the changed copies; its ParentId
        // picks the level to show, with the current selection as fallback.
        ReloadTree(focus?.ParentId ?? _selectedNodeId);
        HighlightRowById(entry.FocusId);
        _statusLabel.Text = $"元に戻しました: {entry.Label}";
    }

    private void UpdateUndoButton()
    {
        // The ribbon button may not exist, hence the null check.
        if (_ribbonUndoDelete != null) _ribbonUndoDelete.Enabled = _undoEntries.Count > 0;
    }
}
