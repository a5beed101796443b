/*
 * Builds and runs the detail grid and the summary grid. The detail grid is bound to _childBinding,
 * but every column has a string value type. CellFormatting computes each shown value from the
 * row's EstimateNode, and CellValueChanged parses typed text back through ApplyCellText before
 * SaveEditedRow stores the row. SaveEditedRow queues ReloadTree with BeginInvoke, so the grid is
 * not rebuilt inside its own event. ShowChildren fills the binding with the selected node's
 * children and a placeholder row. UpdateSummary then adds one summary row per hierarchy child and
 * a bold total. HandleGridKey sends movement keys through MoveCell, which commits the edit and any
 * queued reload before moving.
 */
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>
/// 明細の表（列・色・入力・セル移動）と集計表。
/// </summary>
public partial class MainForm
{
    /// <summary>
    /// Right-aligned status bar text showing the displayed total and the whole estimate's total
    /// with tax.
    /// </summary>
    private readonly ToolStripStatusLabel _totalsLabel = new() { TextAlign = ContentAlignment.MiddleRight };
    /// <summary>
    /// SaveEditedRow sets this and FlushRefresh clears it. Several saves before the posted call
    /// runs therefore cause a single reload, and MoveCell can run that reload early.
    /// </summary>
    private bool _refreshPending;

    /// <summary>
    /// Columns that can be typed into on non-subtotal hierarchy rows as well as on leaf rows.
    /// </summary>
    private static readonly HashSet<string> HierarchyEditableColumns = new(StringComparer.Ordinal)
        { "colName", "colSpec", "colRemarks", "colExecRemarks", "colQty", "colUnit", "colActQty", "colActUnit" };

    // ---------------------------------------------------------------------
    // 表の組み立て

    private void BuildGrid()
    {
        var g = _grid;
        g.AutoGenerateColumns = false;
        g.AllowUserToAddRows = false;
        g.AllowUserToDeleteRows = false;
        g.AllowUserToResizeRows = false;
        g.RowHeadersVisible = false;
        // Multi-cell selection feeds SelectedGridNodes and table paste. Editing starts on a
        // keystroke or F2.
        g.SelectionMode = DataGridViewSelectionMode.CellSelect;
        g.MultiSelect = true;
        g.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        g.EnableHeadersVisualStyles = false;
        g.BackgroundColor = SystemColors.Window;
        g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersHeight = 28;

        g.Columns.AddRange(
            Column("rowNo", "番号", 52, readOnly: true, align: DataGridViewContentAlignment.MiddleCenter),
            Column("colName", "名称", 220),
            Column("colSpec", "摘要", 160),
            Column("colQty", "数量", 70, numeric: true),
            Column("colUnit", "単位", 50, align: DataGridViewContentAlignment.MiddleCenter),
            Column("colEstU", "単価", 90, numeric: true),
            Column("colEstA", "金額", 100, readOnly: true, numeric: true),
            Column("colActQty", "実行数量", 70, numeric: true),
            Column("colActUnit", "実行単位", 60, align: DataGridViewContentAlignment.MiddleCenter),
            Column("colActU", "実行単価", 90, numeric: true),
            Column("colActA", "実行金額", 100, readOnly: true, numeric: true),
            Column("colGP", "粗利", 90, readOnly: true, numeric: true),
            Column("colGPR", "粗利率", 60, readOnly: true, numeric: true),
            Column("colRemarks", "備考", 140),
            Column("colExecRemarks", "実行備考", 140));
        // Sorting is turned off so the grid keeps the SortOrder in which ShowChildren adds the
        // rows.
        foreach (DataGridViewColumn c in g.Columns)
        {
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            c.HeaderCell.Style.BackColor = NormalHeaderBack(c.Name);
            c.HeaderCell.Style.ForeColor = NormalHeaderFore(c.Name);
            c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            if (MultilineColumns.Contains(c.Name)) c.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        }
        g.DataSource = _childBinding;

        g.CellFormatting += Grid_CellFormatting;
        g.CellBeginEdit += Grid_CellBeginEdit;
        g.CellValueChanged += (_, e) =>
        {
            // Ignores events fired while the binding is rebuilt and events on header cells.
            if (_suppressGridEvents || e.RowIndex < 0 || e.RowIndex >= _childBinding.Count || e.ColumnIndex < 0) return;
            var node = _childBinding[e.RowIndex];
            // A cleared cell arrives as null and is treated as empty text, which ApplyCellText
            // turns into clearing the field. The row is saved only when the text was accepted.
            if (ApplyCellText(node, g.Columns[e.ColumnIndex].Name, g[e.ColumnIndex, e.RowIndex].Value as string ?? string.Empty))
                SaveEditedRow(node);
        };
        g.DataError += (_, e) =>
        {
            // A value the grid rejects is reported in the status bar instead of an exception
            // dialog.
            e.ThrowException = false;
            _statusLabel.Text = "入力できない値です: " + e.Exception?.Message;
        };
        g.EditingControlShowing += Grid_EditingControlShowing;
        g.CurrentCellChanged += (_, _) =>
        {
            RefreshSubtotalRangeFrame();
            HighlightCurrentHeader();
        };
        g.CellMouseDown += (_, e) =>
        {
            // A right click moves the current cell only when the clicked cell is not already
            // selected, so a multi-cell selection survives for the context menu.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!g[e.ColumnIndex, e.RowIndex].Selected) g.CurrentCell = g[e.ColumnIndex, e.RowIndex];
        };
        g.CellDoubleClick += (_, e) =>
        {
            // 番号を押したら、階層行の中へ入る
            if (e.RowIndex < 0 || e.RowIndex >= _childBinding.Count || g.Columns[e.ColumnIndex].Name != "rowNo") return;
            // Double-clicking the number of a hierarchy row selects its tree node, and AfterSelect
            // then shows that row's children.
            if (!_childBinding[e.RowIndex].IsLeaf && FindTreeNodeById(_tree.Nodes, _childBinding[e.RowIndex].Id) is { } tn)
                _tree.SelectedNode = tn;
        };
        g.RowPostPaint += Grid_RowPostPaint_PageBreakLine;
        g.RowPostPaint += Grid_RowPostPaint_SubtotalRange;
        g.CellPainting += Grid_CellPainting_CurrentCellBorder;
        g.ContextMenuStrip = BuildRowMenu();
    }

    /// <summary>
    /// 表の列。値は行（EstimateNode）から CellFormatting で出し、入力した文字は CellValueChanged で行へ書く
    /// （Mono でも同じ動きになるよう、列を行のプロパティに直接つながない）。
    /// </summary>
    private static DataGridViewTextBoxColumn Column(string name, string header, int width,
        bool readOnly = false, bool numeric = false, DataGridViewContentAlignment? align = null)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            Width = width,
            ReadOnly = readOnly,
            ValueType = typeof(string),
        };
        c.DefaultCellStyle.Alignment = align ?? (numeric ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft);
        return c;
    }

    private void BuildSummaryGrid()
    {
        var s = _summaryGrid;
        s.AutoGenerateColumns = false;
        s.AllowUserToAddRows = false;
        s.AllowUserToDeleteRows = false;
        s.AllowUserToResizeRows = false;
        // Selection colours match the normal colours, so the read-only summary never shows a
        // highlighted row.
        s.ReadOnly = true;
        s.RowHeadersVisible = false;
        s.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        s.EnableHeadersVisualStyles = false;
        s.BackgroundColor = SystemColors.Window;
        s.ColumnHeadersDefaultCellStyle.BackColor = HeaderNormalBack;
        s.DefaultCellStyle.SelectionBackColor = SystemColors.Window;
        s.DefaultCellStyle.SelectionForeColor = SystemColors.ControlText;
        s.Columns.AddRange(
            SummaryColumn("sColScope", "区分", nameof(SummaryRow.Scope), null),
            SummaryColumn("sColEst", "見積金額", nameof(SummaryRow.EstimateAmount), "#,##0"),
            SummaryColumn("sColAct", "実行金額", nameof(SummaryRow.ActualAmount), "#,##0"),
            SummaryColumn("sColGP", "粗利", nameof(SummaryRow.GrossProfit), "#,##0"),
            SummaryColumn("sColGPR", "粗利率(%)", nameof(SummaryRow.GrossProfitRate), "0.0"),
            SummaryColumn("sColTax", "税込金額", nameof(SummaryRow.WithTax), "#,##0"));
        s.Columns["sColScope"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        s.DataSource = _summaryRows;
        Font? bold = null;
        s.CellFormatting += (_, e) =>
        {
            // The last row is the total and is drawn bold. The bold font is created the first time
            // it is needed and then reused. Negative values are drawn in red.
            if (e.RowIndex == _summaryRows.Count - 1) e.CellStyle.Font = bold ??= new Font(s.Font, FontStyle.Bold);
            if (e.Value is decimal d && d < 0) e.CellStyle.ForeColor = Color.Red;
        };
    }

    private static DataGridViewTextBoxColumn SummaryColumn(string name, string header, string property, string? format)
    {
        // Unlike the detail grid, summary columns bind straight to SummaryRow properties through
        // DataPropertyName.
        var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, DataPropertyName = property, Width = 110 };
        c.SortMode = DataGridViewColumnSortMode.NotSortable;
        if (format != null)
        {
            c.DefaultCellStyle.Format = format;
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        return c;
    }

    /// <summary>オプションに合わせて実行側の列を出し入れする。</summary>
    private void ApplyExecutionColumnVisibility()
    {
        // Runs on every ShowChildren and on close, so a change to the option takes effect the next
        // time rows are shown.
        bool show = !OptionsSettings.GetHideExecutionColumns();
        foreach (var name in ExecutionColumns) _grid.Columns[name].Visible = show;
        foreach (var name in ExecutionSummaryColumns) _summaryGrid.Columns[name].Visible = show;
    }

    // ---------------------------------------------------------------------
    // 行の表示

    /// <summary>階層の子行と新規入力の行を表に並べる（フォーカスは動かさない）。</summary>
    private void ShowChildren(EstimateNode node)
    {
        _selectedNodeId = node.Id;
        ApplyExecutionColumnVisibility();
        _suppressGridEvents = true;
        // List-change events are off while the rows are refilled, and ResetBindings follows once,
        // so the grid rebuilds once instead of once per row.
        _childBinding.RaiseListChangedEvents = false;
        _childBinding.Clear();
        foreach (var c in _allNodes.Where(x => x.ParentId == node.Id).OrderBy(x => x.SortOrder).ThenBy(x => x.Id))
            _childBinding.Add(c);
        // The placeholder's SortOrder is one more than the largest among the parent's children, or
        // 0 when there are none. For example, children at 0, 1 and 4 give 5.
        if (node.Level < EstimateIntegrity.MaxLevel)
            _childBinding.Add(MakePlaceholder(node));
        _childBinding.RaiseListChangedEvents = true;
        _childBinding.ResetBindings();
        // Mono は行の高さを文字に合わせないので、改行のある名称・摘要・備考が全部見える高さにする
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var n = _childBinding[row.Index];
            // A multi-line row gets height = the largest line count among name, specification and
            // remarks × (font height + 4) + 4. For example, a three-line name with a 12-pixel font
            // gives 3 × 16 + 4 = 52.
            int lines = new[] { n.Name, n.Specification, n.Remarks }.Max(t => (t ?? "").Split('\n').Length);
            if (lines > 1) row.Height = lines * (_grid.Font.Height + 4) + 4;
        }
        _suppressGridEvents = false;
        _subtotalRange = null;
        // Moves the cursor to the first row's name without giving the grid focus.
        if (_childBinding.Count > 0) SetCurrentCell(0, "colName");
        UpdateSummary(node);
    }

    /// <summary>新規入力用の空行（まだ保存していない）。</summary>
    private EstimateNode MakePlaceholder(EstimateNode parent) => new()
    {
        ParentId = parent.Id,
        Level = parent.Level + 1,
        SortOrder = _allNodes.Where(n => n.ParentId == parent.Id).Select(n => n.SortOrder).DefaultIfEmpty(-1).Max() + 1,
        TaxRate = parent.TaxRate,
    };

    /// <summary>
    /// A row that has not been stored yet has a non-positive Id. This is also why id 0 refers to
    /// the placeholder in RestoreCellFocus.
    /// </summary>
    private static bool IsPlaceholder(EstimateNode node) => node.Id <= 0;

    private EstimateNode? CurrentGridParent() =>
        _selectedNodeId is { } id ? _allNodes.FirstOrDefault(n => n.Id == id) : null;

    private EstimateNode? CurrentGridNode() => _grid.CurrentRow?.DataBoundItem as EstimateNode;

    /// <summary>選んでいるセルの行（新規入力の行を除く、上から順）。</summary>
    private List<EstimateNode> SelectedGridNodes()
    {
        // Row indexes come from selected cells and selected whole rows, or from the current cell
        // when nothing is selected. Duplicates are removed, the indexes are sorted, and
        // out-of-range and placeholder rows are dropped.
        var rows = _grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.RowIndex)
            .Concat(_grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index)).ToList();
        if (rows.Count == 0 && _grid.CurrentCell != null) rows.Add(_grid.CurrentCell.RowIndex);
        return rows.Distinct().OrderBy(i => i)
            .Where(i => i >= 0 && i < _childBinding.Count)
            .Select(i => _childBinding[i])
            .Where(n => !IsPlaceholder(n))
            .ToList();
    }

    private int RowIndexOf(long id)
    {
        for (int i = 0; i < _childBinding.Count; i++)
            if (_childBinding[i].Id == id) return i;
        return -1;
    }

    private void HighlightRowById(long id) => RestoreCellFocus(id, "colName");

    /// <summary>行（id、0 は新規入力の行）の指定列へセルを戻す。</summary>
    private void RestoreCellFocus(long id, string colName) => RestoreCellFocus(id, colName, true);

    private void RestoreCellFocus(long id, string colName, bool focus)
    {
        // An id of 0 or less selects the last row, which is the placeholder. An id not shown in
        // the grid leaves the cursor where it is.
        int row = id <= 0 ? _childBinding.Count - 1 : RowIndexOf(id);
        if (row < 0) return;
        SetCurrentCell(row, colName);
        if (focus) _grid.Focus();
    }

    private void FocusPlaceholderNameCell()
    {
        if (_childBinding.Count == 0) return;
        SetCurrentCell(_childBinding.Count - 1, "colName");
        _grid.Focus();
    }

    private void SetCurrentCell(int row, string colName)
    {
        if (row < 0 || row >= _grid.Rows.Count) return;
        var column = _grid.Columns[colName];
        // If the column is missing or hidden, for example a hidden execution column, the first
        // input column is used instead.
        if (column is null || !column.Visible) column = EdgeInputColumn(false);
        if (column is null) return;
        // Clears the rest of the selection, so only the new current cell is selected.
        _grid.ClearSelection();
        _grid.CurrentCell = _grid[column.Index, row];
        _grid.CurrentCell.Selected = true;
    }

    /// <summary>階層行で入力できる列。</summary>
    private static bool IsHierarchyEditable(EstimateNode node, string colName) =>
        !node.IsSubtotal && HierarchyEditableColumns.Contains(colName);

    private bool IsCellEditable(EstimateNode node, DataGridViewColumn column) =>
        !column.ReadOnly && CanPasteIntoCell(node, column.Name);

    // ---------------------------------------------------------------------
    // 表示の値と色

    private static decimal Est(EstimateNode n) => n.IsLeaf || n.Aggregate != null ? n.DisplayEstimateAmount : 0m;
    /// <summary>
    /// Est and Act give 0 for a hierarchy row that has no computed Aggregate, and the node's
    /// display amounts otherwise.
    /// </summary>
    private static decimal Act(EstimateNode n) => n.IsLeaf || n.Aggregate != null ? n.DisplayActualAmount : 0m;

    private static decimal? DisplayNumber(EstimateNode n, string col)
    {
        if (IsPlaceholder(n)) return null;
        if (n.IsSubtotal)
        {
            // Subtotal rows fill only the aggregate columns. All other columns stay blank.
            if (!AggregateColumns.Contains(col)) return null;
            // 小計行の集計値は、直前の小計行の次からこの行の手前までの合計
            decimal e = n.Aggregate?.EstimateAmount ?? 0, a = n.Aggregate?.ActualAmount ?? 0;
            // The rate is (estimate − actual) / estimate × 100, rounded half away from zero to two
            // places. For example, 1,000 and 850 give 15.00. An estimate of 0 gives null, which
            // shows a blank cell.
            return col switch
            {
                "colEstA" => e,
                "colActA" => a,
                "colGP" => e - a,
                _ => e == 0 ? null : decimal.Round((e - a) / e * 100m, 2, MidpointRounding.AwayFromZero),
            };
        }
        // Leaf-only columns stay blank on hierarchy rows unless the column is one of the
        // hierarchy-editable ones.
        if (LeafOnlyColumns.Contains(col) && !n.IsLeaf && !IsHierarchyEditable(n, col)) return null;
        decimal est = Est(n), act = Act(n);
        return col switch
        {
            "colQty" => n.Quantity,
            "colEstU" => n.DisplayEstimateUnitPrice,
            "colActQty" => n.ActualQuantity,
            "colActU" => n.DisplayActualUnitPrice,
            "colEstA" => est,
            "colActA" => act,
            "colGP" => est - act,
            "colGPR" => est == 0 ? null : decimal.Round((est - act) / est * 100m, 2, MidpointRounding.AwayFromZero),
            _ => null,
        };
    }

    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _childBinding.Count || e.CellStyle is null) return;
        var n = _childBinding[e.RowIndex];
        var col = _grid.Columns[e.ColumnIndex].Name;
        var style = e.CellStyle;

        if (col == "rowNo")
        {
            bool source = _linkSourceIds.Contains(n.Id);
            // Shows the 1-based row number followed by 元 for a source or 先 for a target, with the
            // source mark taking precedence. The placeholder shows *.
            e.Value = IsPlaceholder(n) ? "*" : $"{e.RowIndex + 1}{(source ? " 元" : n.IsLinkTarget ? " 先" : "")}";
            e.FormattingApplied = true;
            // Colours are chosen in order: subtotal, hierarchy, link source, link target. Plain
            // leaf rows keep the default style.
            var (back, selected, fore) =
                n.IsSubtotal ? (SubtotalRowNoBack, SubtotalRowNoSelectedBack, SubtotalRowNoFore)
                : !n.IsLeaf ? (HierarchyRowNoBack, HierarchyRowNoSelectedBack, HierarchyRowNoFore)
                : source ? (LinkSourceMarkBack, LinkSourceMarkSelectedBack, LinkSourceMarkFore)
                : n.IsLinkTarget ? (LinkTargetMarkBack, LinkTargetMarkSelectedBack, LinkTargetMarkFore)
                : (Color.Empty, Color.Empty, Color.Empty);
            if (back != Color.Empty)
            {
                style.BackColor = back;
                style.SelectionBackColor = selected;
                style.ForeColor = style.SelectionForeColor = fore;
            }
            // The number column skips the value and colour rules below.
            return;
        }

        if (n.IsExpenseRow) style.BackColor = ExpenseRowBack;
        // Linked-cell colours are applied after the expense background, so they override it.
        if (LinkFieldCatalog.IsLinkedColumn(n, col))
        {
            style.BackColor = LinkedCellBack;
            style.SelectionBackColor = LinkedCellSelectedBack;
            style.ForeColor = style.SelectionForeColor = LinkColumnFore;
        }

        bool numeric = NumericInputColumns.Contains(col) || AggregateColumns.Contains(col);
        if (numeric)
        {
            var v = DisplayNumber(n, col);
            // Zero is shown as blank in every numeric column except the rate. The rate shows one
            // decimal and %, quantities show up to three decimals, and amounts show whole numbers
            // with separators. For example, 15.00 gives "15.0%", a quantity of 2.5 gives "2.5",
            // and 12345.6 gives "12,346".
            e.Value = v is not { } d || (d == 0 && col != "colGPR") ? string.Empty
                : col == "colGPR" ? d.ToString("0.0") + "%"
                : QtyColumns.Contains(col) ? d.ToString("#,##0.###")
                : d.ToString("#,##0");
            e.FormattingApplied = true;
            // Red is used for a negative value, or when IsNegativeValue reports one on a stored
            // row that has computed amounts.
            bool negative = v < 0 || (!IsPlaceholder(n) && !n.IsSubtotal && (n.IsLeaf || n.Aggregate != null) && IsNegativeValue(n, col));
            if (negative) style.ForeColor = style.SelectionForeColor = Color.Red;
        }
        else
        {
            // Subtotal rows show only their name among the text columns.
            e.Value = n.IsSubtotal && col != "colName" ? string.Empty : col switch
            {
                "colName" => n.Name,
                "colSpec" => n.Specification,
                "colUnit" => n.Unit,
                "colActUnit" => n.ActualUnit,
                "colRemarks" => n.Remarks,
                "colExecRemarks" => n.ExecutionRemarks,
                _ => string.Empty,
            };
            e.FormattingApplied = true;
        }
    }

    private void HighlightCurrentHeader()
    {
        var current = _grid.CurrentCell?.OwningColumn;
        foreach (DataGridViewColumn c in _grid.Columns)
        {
            bool on = ReferenceEquals(c, current);
            c.HeaderCell.Style.BackColor = on ? HeaderHighlightBack : NormalHeaderBack(c.Name);
            c.HeaderCell.Style.ForeColor = on ? Color.White : NormalHeaderFore(c.Name);
        }
    }

    // ---------------------------------------------------------------------
    // 入力

    private void Grid_CellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _childBinding.Count) return;
        var n = _childBinding[e.RowIndex];
        var column = _grid.Columns[e.ColumnIndex];
        // An editable cell opens normally. Otherwise the edit is cancelled, and the status bar
        // says whether the cell is locked by a link or simply not editable.
        if (IsCellEditable(n, column)) return;
        e.Cancel = true;
        _statusLabel.Text = LinkFieldCatalog.IsLinkedColumn(n, column.Name)
            ? "リンク元と連動している項目です。リンク元の行で変更してください。"
            : "この行のこの列には入力できません。";
    }

    /// <summary>
    /// 入力した文字を行へ書く。数量は丸め、文字はオプションの自動変換を掛ける。空なら項目を消す。
    /// 数値として読めなければ書かずに false。
    /// </summary>
    private bool ApplyCellText(EstimateNode node, string col, string text)
    {
        // Only columns that map to a LinkFieldCatalog field can be written. Any other column
        // returns false without a message.
        var field = LinkFieldCatalog.All.FirstOrDefault(f => f.GridColumn == col);
        if (field is null) return false;
        // Blank text copies the field from a new EstimateNode, so the field is reset instead of
        // parsed.
        if (text.Trim().Length == 0)
            field.Copy(new EstimateNode(), node);
        else if (!ApplyPastedCell(node, col, AutoConvert(col, text)))
        {
            _statusLabel.Text = NumericInputColumns.Contains(col) ? $"数値として読めません: {text}" : "この列には入力できません。";
            // Repaints the cell so it shows the stored value again rather than the rejected text.
            _grid.InvalidateCell(_grid.Columns[col].Index, _childBinding.IndexOf(node));
            return false;
        }
        // Quantities are rounded after they are written, so both pasted and typed values are
        // rounded.
        if (col == "colQty") node.Quantity = Rounding.RoundQuantity(node.Quantity);
        if (col == "colActQty") node.ActualQuantity = Rounding.RoundQuantity(node.ActualQuantity);
        return true;
    }

    /// <summary>オプションの自動変換を入力した文字に掛ける。</summary>
    private static string AutoConvert(string col, string text)
    {
        var ac = OptionsSettings.GetSnapshot().AutoConvert;
        // With no auto-convert settings, or none enabled, the text is returned unchanged.
        if (ac is null || !ac.AnyEnabled) return text;
        TextConvertRule? rule = col switch
        {
            "colSpec" => ac.Specification,
            "colUnit" or "colActUnit" => ac.Unit,
            "colRemarks" or "colExecRemarks" => ac.Remarks,
            _ => null,
        };
        // The name is split on line breaks, and its later lines use the separate NameTail
        // settings.
        if (col == "colName")
            return TextConvert.ApplySplitByNewline(text, ac.Name.Mode, ac.Name.SkipSpace, ac.NameTail.Mode, ac.NameTail.SkipSpace);
        return rule is null ? text : TextConvert.Apply(text, rule.Mode, rule.SkipSpace);
    }

    private void Grid_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        if (e.Control is not TextBox tb || _grid.CurrentCell is null) return;
        var col = _grid.CurrentCell.OwningColumn.Name;
        // Word wrap follows Multiline, so only multi-line columns wrap while editing.
        tb.Multiline = MultilineColumns.Contains(col);
        tb.WordWrap = tb.Multiline;
        if (UnitPickerColumns.Contains(col))
        {
            var names = new AutoCompleteStringCollection();
            // The unit master is read each time an edit starts. If reading fails, the suggestion
            // list is empty and the status bar shows the error.
            try { names.AddRange(new UnitRepository().GetAll().Select(u => u.Name).ToArray()); }
            catch (Exception ex) { _statusLabel.Text = "単位マスタを読めません: " + ex.Message; }
            tb.AutoCompleteCustomSource = names;
            tb.AutoCompleteSource = AutoCompleteSource.CustomSource;
            tb.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        }
        else
        {
            tb.AutoCompleteMode = AutoCompleteMode.None;
        }
    }

    /// <summary>入力が確定した行を保存し、集計を後で読み直す。</summary>
    private void SaveEditedRow(EstimateNode node)
    {
        try
        {
            if (IsPlaceholder(node))
            {
                // A placeholder is inserted only when it has some text or a non-zero number.
                // Otherwise the method returns before a reload is queued, and the row stays a
                // placeholder.
                bool hasValue = node.Name.Length + node.Specification.Length + node.Unit.Length + node.Remarks.Length +
                    node.ActualUnit.Length + node.ExecutionRemarks.Length > 0 ||
                    node.Quantity != 0 || node.EstimateUnitPrice != 0 || node.ActualQuantity != 0 || node.ActualUnitPrice != 0;
                if (!hasValue) return;
                InsertPlaceholderAsNewRow(node);
            }
            else
            {
                _repo.Update(node);
            }
        }
        catch (Exception ex)
        {
            // The reload below still runs after an error, so the grid shows the stored values
            // again.
            CenteredMessage.Show("保存できませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        _refreshPending = true;
        // The reload is posted rather than run here because ReloadTree rebuilds the binding the
        // grid is raising its event from.
        BeginInvoke(new Action(FlushRefresh));
    }

    /// <summary>新規入力の行を保存する。</summary>
    private void InsertPlaceholderAsNewRow(EstimateNode node)
    {
        // The Id is reset to 0 before Insert.
        node.Id = 0;
        _repo.Insert(node);
    }

    /// <summary>入力のあとの読み直しがたまっていれば、いま行う。</summary>
    private void FlushRefresh()
    {
        // Returns when the reload has already run, for example through MoveCell, or when the form
        // has been disposed.
        if (!_refreshPending || IsDisposed) return;
        _refreshPending = false;
        // Commits any edit still open before the binding is replaced.
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
        ReloadTree(_selectedNodeId);
    }

    // ---------------------------------------------------------------------
    // キー操作

    private DataGridViewColumn? AdjacentInputColumn(DataGridViewColumn col, bool forward)
    {
        // Steps past read-only columns. Returns null when there is no input column left in that
        // direction.
        var next = GetAdjacentVisibleColumn(col, forward);
        while (next != null && next.ReadOnly) next = GetAdjacentVisibleColumn(next, forward);
        return next;
    }

    private DataGridViewColumn? EdgeInputColumn(bool fromEnd)
    {
        var edge = GetEdgeVisibleColumn(fromEnd);
        // If the first or last visible column is read-only, the search steps inward from it to the
        // nearest input column.
        return edge is { ReadOnly: true } ? AdjacentInputColumn(edge, !fromEnd) : edge;
    }

    /// <summary>表の中のキー（Tab/Enter/矢印/Home/End/改行/貼り付け）。</summary>
    private bool HandleGridKey(Keys keyData)
    {
        // Returns false when the grid does not have focus, so ProcessCmdKey goes on to its other
        // handling.
        if (!_grid.ContainsFocus || _grid.CurrentCell is null) return false;
        bool editing = _grid.IsCurrentCellInEditMode;
        var colName = _grid.CurrentCell.OwningColumn.Name;

        // Shift+Enter or Alt+Enter adds a line break while a multi-line cell is being edited. In
        // other cells Shift+Enter moves back one cell.
        if ((keyData == (Keys.Shift | Keys.Enter) || keyData == (Keys.Alt | Keys.Enter))
            && editing && MultilineColumns.Contains(colName) && _grid.EditingControl is TextBox tb)
        {
            tb.SelectedText = Environment.NewLine;
            return true;
        }
        switch (keyData)
        {
            case Keys.Tab:
            case Keys.Enter:
                return MoveCell(NextTabCell);
            case Keys.Shift | Keys.Tab:
            case Keys.Shift | Keys.Enter:
                return MoveCell(PreviousTabCell);
            case Keys.Up:
                return MoveCell((r, c) => VerticalCell(r, -1, c));
            case Keys.Down:
                return MoveCell((r, c) => VerticalCell(r, 1, c));
            // Left, Right, Home and End move between cells only when no cell is being edited.
            // During an edit they move the caret in the text box.
            case Keys.Left when !editing:
                return MoveCell((r, c) => SideCell(r, c, false));
            case Keys.Right when !editing:
                return MoveCell((r, c) => SideCell(r, c, true));
            case Keys.Home when !editing:
                return MoveCell((r, _) => RowEdgeCell(r, false));
            case Keys.End when !editing:
                return MoveCell((r, _) => RowEdgeCell(r, true));
            case Keys.Control | Keys.V when !editing:
                PasteTableIntoCells();
                return true;
        }
        // Any other key is left to the form's default handling.
        return false;
    }

    private bool MoveCell(Func<int, DataGridViewColumn, (int, string)?> pick)
    {
        // If the edit cannot be committed, the key is consumed and the cursor stays put. A queued
        // reload runs before the current cell is read because the reload rebuilds the rows.
        if (_grid.IsCurrentCellInEditMode && !_grid.EndEdit()) return true;
        FlushRefresh();
        var cell = _grid.CurrentCell;
        if (cell is null) return true;
        // When pick returns null, the cursor does not move.
        if (pick(cell.RowIndex, cell.OwningColumn) is { } target)
            SetCurrentCell(target.Item1, target.Item2);
        return true;
    }

    // ---------------------------------------------------------------------
    // 右クリックのメニュー

    private ContextMenuStrip BuildRowMenu()
    {
        var menu = new ContextMenuStrip();
        ToolStripMenuItem Item(string text, Action action) => new(text, null, (_, _) => action());
        var excel = Item("Excel から貼り付け...", PasteFromExcelClipboard);
        var undo = Item("元に戻す", UndoLastDelete);
        var toHierarchy = Item("階層に変更", () => ConvertLeafToHierarchy());
        menu.Items.AddRange(new ToolStripItem[]
        {
            Item("行挿入", InsertRowAbove),
            Item("行削除", DeleteSelectedGridRowGuarded),
            Item("行複製", DuplicateSelectedRow),
            Item("小計行挿入", InsertSubtotalAbove),
            Item("経費行挿入", InsertExpenseAbove),
            new ToolStripSeparator(),
            Item("上へ", () => MoveSelectedRow(-1)),
            Item("下へ", () => MoveSelectedRow(1)),
            new ToolStripSeparator(),
            Item("下階層追加", AddChildNode),
            Item("階層追加", AddSiblingNode),
            toHierarchy,
            new ToolStripSeparator(),
            excel,
            undo,
            new ToolStripSeparator(),
            BuildLinkMenu(),
        });
        // Menu items are enabled or disabled each time the menu opens, based on the clipboard, the
        // undo stack and the current row.
        menu.Opening += (_, _) =>
        {
            excel.Enabled = HasPastableClipboardTable();
            undo.Enabled = _undoEntries.Count > 0;
            // Converting to a hierarchy is offered only for a stored leaf row that is not a
            // subtotal.
            toHierarchy.Enabled = CurrentGridNode() is { IsLeaf: true, IsSubtotal: false } n && !IsPlaceholder(n);
        };
        return menu;
    }

    // ---------------------------------------------------------------------
    // 集計

    /// <summary>集計表（表に出ている階層行ごと・合計）とステータスの合計を更新する。</summary>
    private void UpdateSummary(EstimateNode node)
    {
        // The tax rate comes from the estimate's root row, or from the default in the options when
        // no root is loaded.
        var taxRate = _allNodes.FirstOrDefault(n => n.Id == _currentEstimateId)?.TaxRate ?? OptionsSettings.GetDefaultTaxRate();
        // Here the rate has one decimal and is 0, not blank, when the estimate is 0. The
        // tax-included amount is the estimate plus the rounded tax. For example, 100,000 at 10%
        // gives 110,000.
        SummaryRow Row(string scope, EstimateNode n)
        {
            decimal est = Est(n), act = Act(n);
            return new SummaryRow
            {
                Scope = scope,
                EstimateAmount = est,
                ActualAmount = act,
                GrossProfit = est - act,
                GrossProfitRate = est == 0 ? 0 : decimal.Round((est - act) / est * 100m, 1, MidpointRounding.AwayFromZero),
                WithTax = est + Rounding.RoundAmount(est * taxRate / 100m),
            };
        }

        _summaryRows.RaiseListChangedEvents = false;
        _summaryRows.Clear();
        // One row per hierarchy child shown in the grid, then the selected node as the total. Leaf
        // rows get no summary row of their own.
        foreach (var child in _childBinding.Where(c => !IsPlaceholder(c) && !c.IsLeaf))
            _summaryRows.Add(Row(LabelWithLevel(child), child));
        var total = Row("合計  " + LabelWithLevel(node), node);
        _summaryRows.Add(total);
        _summaryRows.RaiseListChangedEvents = true;
        _summaryRows.ResetBindings();

        var root = _allNodes.FirstOrDefault(n => n.Id == _currentEstimateId);
        // The status bar total always uses the whole estimate's root, whichever node is selected.
        var rootTotal = root is null ? 0 : Est(root);
        _totalsLabel.Text = $"表示中 {total.EstimateAmount:#,0} 円 / 見積合計 {rootTotal:#,0} 円 " +
            $"(税込 {rootTotal + Rounding.RoundAmount(rootTotal * taxRate / 100m):#,0} 円・税率 {taxRate:0.#}%)";
    }
}
