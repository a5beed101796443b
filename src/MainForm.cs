/*
 * Adds rows under the node that the child grid is currently showing, in four ways: rows checked in
 * a paste dialog, cells pasted straight over the grid, copies of nodes from a reference estimate
 * view, and an item picked from a master view. Most paths stop when the grid parent is at
 * EstimateIntegrity.MaxLevel, because its children would be deeper than allowed. They then write
 * through _repo and renumber the siblings' SortOrder so the new rows sit in place. After that they
 * reload the tree and use BeginInvoke to highlight or refocus the row once the reload's pending UI
 * work has run. Shared state is _repo, _grid, _childBinding, _statusLabel and _selectedNodeId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Krypton.Docking;
using Krypton.Navigator;
using Krypton.Ribbon;
using Krypton.Toolkit;
using Krypton.Workspace;
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper
{
    public partial class MainForm : KryptonForm
    {
        /// <summary>
        /// Renumbers the children of parentId so the rows in newIds form one block in newIds order,
        /// placed just before selected or at the end. Example: siblings A(0), B(1), C(2) and new X,
        /// Y (both int.MaxValue) with B selected give others [A,B,C] and insertAt 1. That yields
        /// [A,X,Y,B,C] with orders 0 to 4.
        /// </summary>
        private void ArrangeInsertedRows(
            long parentId, List<long> newIds, EstimateNode? selected)
        {
            // Ordering ties by Id keeps the order stable when SortOrder values are equal, as
            // happens with several freshly inserted rows that share int.MaxValue.
            var siblings = _repo.GetAll()
                .Where(n => n.ParentId == parentId)
                .OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToList();
            var newSet = new HashSet<long>(newIds);
            var byId = siblings.ToDictionary(n => n.Id);
            // Keeps the caller's newIds order rather than the stored order, and drops any id not
            // found among the parent's current children.
            var rows = newIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            var others = siblings.Where(s => !newSet.Contains(s.Id)).ToList();

            // With no usable selection the new block is appended after every existing sibling.
            int insertAt = others.Count;
            // A placeholder row has no stored position among the siblings, so selecting it means
            // append.
            if (selected != null && !IsPlaceholder(selected))
            {
                int i = others.FindIndex(n => n.Id == selected.Id);
                if (i >= 0) insertAt = i;
            }
            others.InsertRange(insertAt, rows);

            // Only rows whose position actually changed are written back, so an unchanged sibling
            // costs no update.
            for (int i = 0; i < others.Count; i++)
                if (others[i].SortOrder != i) { others[i].SortOrder = i; _repo.Update(others[i]); }
        }

        /// <summary>
        /// Reports true for any non-blank clipboard text, without checking that it parses as a
        /// table; any exception from clipboard access is treated as nothing to paste.
        /// </summary>
        private static bool HasPastableClipboardTable()
        {
            try
            {
                return Clipboard.ContainsText() && !string.IsNullOrWhiteSpace(Clipboard.GetText());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads clipboard text and hands the parsed table to InsertPastedRows. It stops with a
        /// message when there is no target parent, the parent is at the deepest level, the
        /// clipboard can't be read or the clipboard is blank.
        /// </summary>
        private void PasteFromExcelClipboard()
        {
            var parent = CurrentGridParent();
            if (parent == null)
            {
                CenteredMessage.Show("貼り付け先の階層が特定できません。ツリーからノードを選択してください。", "選択なし",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (parent.Level >= EstimateIntegrity.MaxLevel)
            {
                CenteredMessage.Show("L5配下には貼り付けできません。", "貼り付け不可",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string raw;
            try { raw = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty; }
            catch (Exception ex)
            {
                CenteredMessage.Show($"クリップボードを読めませんでした。\n{ex.Message}", "貼り付け不可",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(raw))
            {
                CenteredMessage.Show(
                    "クリップボードに表が入っていません。\n\nExcel で貼り付けたい範囲を選んでコピーしてから、もう一度実行してください。",
                    "貼り付け不可", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // CsvReader.ReadClipboardTable turns the raw text into rows of cell strings; an empty
            // result is handled by InsertPastedRows.
            InsertPastedRows(parent, CsvReader.ReadClipboardTable(raw), "Excel から貼り付け");
        }

        /// <summary>表の行を貼り付けフォームで確かめ、parent の子として追加する(クリップボード・CSV・Excel 取込で共用)</summary>
        private void InsertPastedRows(EstimateNode parent, List<List<string>> rows, string source)
        {
            if (rows.Count == 0)
            {
                CenteredMessage.Show("貼り付けられる行がありませんでした。", "貼り付け不可",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<string> unitNames;
            // The unit names only feed the dialog, so a failure to load them falls back to an
            // empty list instead of aborting the paste.
            try { unitNames = new UnitRepository().GetAll().Select(u => u.Name).ToList(); }
            catch { unitNames = new List<string>(); }

            using var dlg = new ExcelPasteForm(rows, unitNames);
            // Cancel or an empty result returns before anything is written to the repository.
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result.Count == 0) return;

            // Captured before inserting so the new rows are arranged relative to the row the user
            // had selected.
            var selected = CurrentGridNode();
            try
            {
                var newIds = new List<long>();
                foreach (var r in dlg.Result)
                {
                    // SortOrder int.MaxValue keeps each new row after the existing siblings until
                    // ArrangeInsertedRows gives it its real position.
                    var node = new EstimateNode
                    {
                        ParentId = parent.Id,
                        Level = parent.Level + 1,
                        SortOrder = int.MaxValue,
                        Name = r.Name,
                        Specification = r.Specification,
                        Quantity = r.Quantity,
                        Unit = r.Unit,
                        EstimateUnitPrice = r.UnitPrice,
                        Remarks = r.Remarks,
                        ActualQuantity = r.ActualQuantity,
                        ActualUnit = r.ActualUnit,
                        ActualUnitPrice = r.ActualUnitPrice,
                        ExecutionRemarks = r.ExecutionRemarks,
                    };
                    // If an insert throws partway, the rows already inserted stay in the
                    // repository but are not rearranged; the catch below only reports the error.
                    newIds.Add(_repo.Insert(node));
                }

                ArrangeInsertedRows(parent.Id, newIds, selected);

                _statusLabel.Text = $"{source}: {newIds.Count} 行";
                // Reload first so the grid holds the new rows; the highlight of the first inserted
                // row is queued to run afterwards.
                ReloadTree(_selectedNodeId);
                if (newIds.Count > 0)
                {
                    var first = newIds[0];
                    BeginInvoke(new Action(() => HighlightRowById(first)));
                }
            }
            catch (Exception ex)
            {
                CenteredMessage.Show($"貼り付けに失敗しました。\n{ex.Message}", "エラー",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _statusLabel.Text = "貼り付け失敗: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes clipboard cells over the grid starting at the current cell. Clipboard row i goes
        /// to grid row CurrentRow+i, and cell k goes to the k-th visible, editable column at or
        /// right of the current column in display order. Grid rows past the end or on the
        /// placeholder become new rows. Example: starting at a column with display index 2, and
        /// editable columns at 2, 3 and 5, cells 0, 1 and 2 land in those columns.
        /// </summary>
        private void PasteTableIntoCells()
        {
            var parent = CurrentGridParent();
            if (parent == null)
            {
                _statusLabel.Text = "貼り付け先の階層が特定できません。";
                return;
            }

            var cur = _grid.CurrentCell;
            if (cur == null)
            {
                _statusLabel.Text = "貼り付け先のセルを選んでください。";
                return;
            }

            string raw;
            try { raw = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty; }
            catch (Exception ex) { _statusLabel.Text = "クリップボードを読めません: " + ex.Message; return; }
            if (string.IsNullOrWhiteSpace(raw)) { _statusLabel.Text = "クリップボードが空です。"; return; }

            var rows = CsvReader.ReadClipboardTable(raw);
            if (rows.Count == 0) { _statusLabel.Text = "貼り付けるものがありません。"; return; }

            var startCol = _grid.Columns[cur.ColumnIndex];
            // Cells beyond the last eligible column are dropped silently and are not counted as
            // skipped.
            var colOrder = _grid.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible && !c.ReadOnly && c.DisplayIndex >= startCol.DisplayIndex)
                .OrderBy(c => c.DisplayIndex)
                .Select(c => c.Name)
                .ToList();
            if (colOrder.Count == 0)
            {
                _statusLabel.Text = "この列には貼り付けられません。";
                return;
            }

            int cellsOk = 0, cellsSkipped = 0, placeholdersInserted = 0;
            var touched = new List<EstimateNode>();
            long firstChanged = 0;

            try
            {
                // The next free SortOrder is one past the largest real sibling, with -1 as the
                // default so an empty list starts at 0. Example: orders 0, 1 and 4 give 5.
                int nextSort = _childBinding.Where(x => !IsPlaceholder(x))
                    .Select(x => x.SortOrder).DefaultIfEmpty(-1).Max() + 1;

                for (int i = 0; i < rows.Count; i++)
                {
                    var cells = rows[i];
                    int target = cur.RowIndex + i;
                    // A target index past _childBinding or on the placeholder means the clipboard
                    // row must create a new node instead of editing one.
                    bool fromPlaceholder = target >= _childBinding.Count || IsPlaceholder(_childBinding[target]);
                    // New rows can't be added under a parent at the deepest level, so every cell
                    // of such a clipboard row counts as skipped.
                    if (fromPlaceholder && parent.Level >= EstimateIntegrity.MaxLevel)
                    {
                        cellsSkipped += cells.Count;
                        continue;
                    }

                    var node = fromPlaceholder ? MakePlaceholder(parent) : _childBinding[target];
                    // nextSort advances for every new-row candidate, including ones later
                    // discarded for having no accepted value.
                    if (fromPlaceholder) node.SortOrder = nextSort++;

                    bool rowChanged = false;
                    for (int k = 0; k < cells.Count && k < colOrder.Count; k++)
                    {
                        if (ApplyPastedCell(node, colOrder[k], cells[k]))
                        {
                            cellsOk++;
                            rowChanged = true;
                        }
                        else
                        {
                            cellsSkipped++;
                        }
                    }

                    if (fromPlaceholder)
                    {
                        // A would-be new row that took no value is discarded rather than inserted
                        // empty.
                        if (!rowChanged) continue;
                        InsertPlaceholderAsNewRow(node);
                        placeholdersInserted++;
                    }
                    else if (rowChanged)
                    {
                        _repo.Update(node);
                    }

                    if (rowChanged)
                    {
                        touched.Add(node);
                        // firstChanged = 0 serves as "none recorded yet", so only the first
                        // changed row's id is kept for refocusing.
                        if (firstChanged == 0) firstChanged = node.Id;
                    }
                }
            }
            catch (Exception ex)
            {
                CenteredMessage.Show($"貼り付けに失敗しました。\n{ex.Message}", "エラー",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _statusLabel.Text = "貼り付け失敗: " + ex.Message;
                return;
            }

            // Nothing is reloaded when no cell was accepted.
            if (touched.Count == 0)
            {
                _statusLabel.Text = "貼り付けられる値がありませんでした。";
                return;
            }

            var msg = $"貼り付け: {cellsOk} セル / {touched.Count} 行";
            if (placeholdersInserted > 0) msg += $" (新しい行 {placeholdersInserted})";
            if (cellsSkipped > 0) msg += $"、飛ばした {cellsSkipped} セル";
            _statusLabel.Text = msg;

            ReloadTree(_selectedNodeId);
            long backTo = firstChanged;
            string backCol = startCol.Name;
            // Focus returns to the first changed row in the column where the paste began, after
            // the reload has rebuilt the grid.
            BeginInvoke(new Action(() => RestoreCellFocus(backTo, backCol)));
        }

        /// <summary>
        /// Returns true only when the value was stored. Blank text, a column barred for this node,
        /// an unknown column name or an unparsable number all return false and leave the node
        /// unchanged.
        /// </summary>
        private static bool ApplyPastedCell(EstimateNode node, string colName, string raw)
        {
            string v = (raw ?? string.Empty).Trim();
            if (v.Length == 0) return false;

            // Permission is checked against the node's kind before any field is touched.
            if (!CanPasteIntoCell(node, colName)) return false;

            switch (colName)
            {
                case "colName":
                    node.Name = v;
                    return true;
                case "colSpec":
                    node.Specification = v;
                    return true;
                case "colUnit":
                    node.Unit = v;
                    return true;
                case "colActUnit":
                    node.ActualUnit = v;
                    return true;
                case "colRemarks":
                    node.Remarks = v;
                    return true;
                case "colExecRemarks":
                    node.ExecutionRemarks = v;
                    return true;

                case "colEstU":
                case "colActU":
                case "colQty":
                case "colActQty":
                    // The four numeric columns share one parse through ExcelPasteForm.TryParseDec;
                    // a failed parse returns before any assignment.
                    if (!ExcelPasteForm.TryParseDec(v, out var d)) return false;
                    switch (colName)
                    {
                        case "colQty": node.Quantity = d; break;
                        case "colEstU": node.EstimateUnitPrice = d; break;
                        case "colActQty": node.ActualQuantity = d; break;
                        default: node.ActualUnitPrice = d; break;   // 実行単価
                    }
                    return true;

                // Any column not listed, for example one whose value the grid derives, rejects
                // pasted text.
                default:
                    return false;
            }
        }

        /// <summary>
        /// The checks run in order. A linked column is refused for every kind of node, expense rows
        /// allow only ExpenseEditableColumns, subtotals allow only the name, and leaves allow
        /// everything. Other hierarchy rows defer to IsHierarchyEditable.
        /// </summary>
        private static bool CanPasteIntoCell(EstimateNode node, string colName)
        {
            if (Models.LinkFieldCatalog.IsLinkedColumn(node, colName)) return false;

            if (node.IsExpenseRow) return ExpenseEditableColumns.Contains(colName);
            if (node.IsSubtotal) return colName == "colName";
            if (node.IsLeaf) return true;

            return IsHierarchyEditable(node, colName);
        }

        /// <summary>
        /// Copies the nodes selected in the reference estimate view, with their descendants, under
        /// the grid parent, then places them before the selected grid row or at the end.
        /// </summary>
        private void PasteFromEstimateReference()
        {
            var view = _viewEstimateRef;
            if (view == null || view.SelectedNodes.Count == 0) return;

            var gridParent = CurrentGridParent();
            if (gridParent == null)
            {
                CenteredMessage.Show("貼り付け先の階層が特定できません。ツリーからノードを選択してください。", "選択なし",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (gridParent.Level >= EstimateIntegrity.MaxLevel)
            {
                CenteredMessage.Show("L5配下には貼り付けできません。", "貼り付け不可",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Confirmation is asked only when a subtree is copied or when copying under this
            // parent would cut levels deeper than the limit.
            bool hasSubtree = view.SelectedNodes.Any(n => n.HasChildren || n.IsHierarchy);
            bool wouldTrim = view.SelectedNodes.Any(src =>
                EstimateService.WouldTrimDescendants(view.SourcePool, src, gridParent));
            if (hasSubtree || wouldTrim)
            {
                var msg = new System.Text.StringBuilder();
                if (hasSubtree)
                    msg.AppendLine($"階層を含む {view.SelectedNodes.Count} 件を、配下ごと「{gridParent.Name}」に貼り付けます。");
                else
                    msg.AppendLine($"{view.SelectedNodes.Count} 件を「{gridParent.Name}」に貼り付けます。");
                if (wouldTrim)
                    msg.AppendLine("※ 貼り付け先が深いため、L5 を超える下位の階層はコピーされません。");
                msg.Append("よろしいですか？");
                // Button2 makes Cancel the default, so pressing Enter does not start the copy.
                if (CenteredMessage.Show(msg.ToString(), "貼り付けの確認",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                    return;
            }

            var selected = CurrentGridNode();
            try
            {
                var newIds = new List<long>();
                foreach (var root in view.SelectedNodes)
                {
                    // DuplicateNodeUnderTrimmed returns the new root's id, and only those root ids
                    // take part in the reordering below.
                    newIds.Add(EstimateService.DuplicateNodeUnderTrimmed(
                        _repo, view.SourcePool, root, gridParent));
                }

                // Same block placement as ArrangeInsertedRows: new roots in selection order,
                // before the selected real row, or appended.
                var siblings = _repo.GetAll()
                    .Where(n => n.ParentId == gridParent.Id)
                    .OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToList();
                var newSet = new HashSet<long>(newIds);
                var byId = siblings.ToDictionary(n => n.Id);
                var rows = newIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
                var others = siblings.Where(s => !newSet.Contains(s.Id)).ToList();

                int insertAt = others.Count;
                if (selected != null && !IsPlaceholder(selected))
                {
                    int i = others.FindIndex(n => n.Id == selected.Id);
                    if (i >= 0) insertAt = i;
                }
                others.InsertRange(insertAt, rows);

                for (int i = 0; i < others.Count; i++)
                    if (others[i].SortOrder != i) { others[i].SortOrder = i; _repo.Update(others[i]); }

                _statusLabel.Text = $"見積から貼り付け: {newIds.Count} 行";
                ReloadTree(_selectedNodeId);
                if (newIds.Count > 0)
                {
                    var first = newIds[0];
                    BeginInvoke(new Action(() => HighlightRowById(first)));
                }
            }
            catch (Exception ex)
            {
                // On this path a failure is reported only in the status bar; copies made before
                // the exception are kept.
                _statusLabel.Text = "貼り付け失敗: " + ex.Message;
            }
        }

        /// <summary>
        /// Inserts nothing itself: it checks that there is a valid target parent, refreshes the
        /// master view and brings its dock page forward. Rows are added later through
        /// InsertPickedFromMaster.
        /// </summary>
        private void InsertFromMaster()
        {
            var parent = CurrentGridParent();
            if (parent == null)
            {
                MessageBox.Show("追加先の階層が特定できません。ツリーからノードを選択してください。",
                    "選択なし", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (parent.Level >= EstimateIntegrity.MaxLevel)
            {
                MessageBox.Show("L5配下には追加できません。", "追加不可",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var view = _viewMaster;
            // Reload runs only once the view's handle exists; otherwise the view is shown without
            // it.
            if (view != null && view.IsHandleCreated) view.Reload();
            ShowDockPage(_pageMaster);
        }

        /// <summary>
        /// Adds one node built from the item currently picked in the master view, either at the
        /// placeholder's position or, when insertBeforeSelected is set, directly before the
        /// selected real row.
        /// </summary>
        private void InsertPickedFromMaster(bool insertBeforeSelected)
        {
            var view = _viewMaster;
            if (view == null) return;
            var picked = view.Picked;
            if (picked == null) return;

            var parent = CurrentGridParent();
            if (parent == null)
            {
                CenteredMessage.Show("追加先の階層が特定できません。ツリーからノードを選択してください。",
                    "選択なし", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (parent.Level >= EstimateIntegrity.MaxLevel)
            {
                CenteredMessage.Show("L5配下には追加できません。", "追加不可",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var selected = CurrentGridNode();
            // Starts from the SortOrder a placeholder under this parent would get, so the new node
            // lands where an appended row would.
            var newNode = new EstimateNode
            {
                ParentId = parent.Id,
                Level = parent.Level + 1,
                Quantity = 1,
                ActualUnitPrice = 0,
                SortOrder = MakePlaceholder(parent).SortOrder,
            };
            // The view's options decide which of the picked item's fields are copied onto the new
            // node.
            view.Options.ApplyTo(newNode, picked.Name, picked.Category, picked.Spec, picked.Unit, picked.UnitPrice, picked.Remarks);
            try
            {
                _repo.Insert(newNode);

                if (insertBeforeSelected && selected != null && !IsPlaceholder(selected))
                {
                    var siblings = _repo.GetAll()
                        .Where(n => n.ParentId == parent.Id)
                        .OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToList();
                    int idxSelected = siblings.FindIndex(n => n.Id == selected.Id);
                    int idxNew = siblings.FindIndex(n => n.Id == newNode.Id);
                    // Nothing moves if the new row already sits directly above the selection.
                    // Example: [A,B,C,N] with B selected gives idxNew 3 and idxSelected 1, so
                    // removing N and inserting at 1 gives [A,N,B,C]. When the new row comes first,
                    // its removal shifts the selection down by one, which is why idxSelected - 1
                    // is used then.
                    if (idxSelected >= 0 && idxNew >= 0 && idxNew != idxSelected - 1)
                    {
                        var moved = siblings[idxNew];
                        siblings.RemoveAt(idxNew);
                        int insertAt = (idxNew < idxSelected) ? idxSelected - 1 : idxSelected;
                        siblings.Insert(insertAt, moved);
                    }
                    // Renumbering runs even when no move was needed, but writes only the rows
                    // whose order changed.
                    for (int i = 0; i < siblings.Count; i++)
                    {
                        if (siblings[i].SortOrder != i)
                        {
                            siblings[i].SortOrder = i;
                            _repo.Update(siblings[i]);
                        }
                    }
                }

                // The master view stays open, so the user can keep picking items into the same
                // parent.
                _statusLabel.Text = $"マスタから挿入: {newNode.Name} — 続けて選べます";
                ReloadTree(_selectedNodeId);
                BeginInvoke(new Action(() => HighlightRowById(newNode.Id)));
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "挿入失敗: " + ex.Message;
            }
        }
    }
}
