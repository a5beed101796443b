/*
 * Master data editor: the window holds one MasterPage tab per MasterTable, and each page binds a
 * DataGridView to the list returned by _table.Load(). Cell edits, adds, deletes and moves are
 * written through the table at once, and the page then reloads and reselects the affected row.
 * MasterRowDialog enters field values through the table's TrySet, both for a new row and for
 * changing the Trade and Category of several materials at once. CSV files and clipboard tables are
 * parsed into cells and classified by MasterCsvImporter.Preview. MasterImportPreview shows that
 * classification, and only after OK there does Apply write the rows.
 */
using System.Collections;
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>
/// マスタ管理: 材料・単価・単位・顧客のマスタを 1 タブずつ編集する。
/// 追加・表の上での編集・削除・並べ替えと、CSV / Excel の表からの取込。
/// </summary>
public sealed class MasterForm : Form
{
    public MasterForm()
    {
        Text = "マスタ管理";
        ClientSize = new Size(1100, 560);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        AppIcon.Apply(this);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        PaneLayout.StyleTabs(tabs);
        // Four tables in this fixed order give four tabs.
        foreach (var table in new[] { MasterTable.Materials(), MasterTable.UnitPrices(), MasterTable.Units(), MasterTable.Customers() })
            tabs.TabPages.Add(new MasterPage(table));

        var close = new Button { Text = "閉じる", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 46, Padding = new Padding(8) };
        bottom.Controls.Add(close);
        // The fill control is added before the bottom bar, so the bar keeps its height and the
        // tabs take the rest; the grid and toolbar below follow the same rule.
        Controls.Add(tabs);
        Controls.Add(bottom);
        // With CancelButton set, Esc also closes the window.
        CancelButton = close;
    }

    /// <summary>マスタ 1 種類のタブ。</summary>
    private sealed class MasterPage : TabPage
    {
        private readonly MasterTable _table;
        /// <summary>
        /// Rows cannot be added or deleted in the grid itself; that goes through the toolbar
        /// buttons only.
        /// </summary>
        private readonly DataGridView _grid = new()
        {
            Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true,
        };
        /// <summary>
        /// The list from the last Load is bound as DataSource; grid row index i is used directly as
        /// an index into it.
        /// </summary>
        private IList _items = new List<object>();

        public MasterPage(MasterTable table) : base(table.Title)
        {
            _table = table;
            foreach (var f in table.Fields)
            {
                // Name and DataPropertyName both come from table.Properties, and the name column
                // fills the spare width. UnitPrice uses "#,##0.##", so 1200.5 shows as "1,200.5"
                // and 1200 as "1,200".
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = table.Properties[f.Index], HeaderText = f.Title, DataPropertyName = table.Properties[f.Index],
                    AutoSizeMode = f.Index == table.NameIndex ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
                    Width = 110, MinimumWidth = 60,
                    DefaultCellStyle = table.Properties[f.Index] == "UnitPrice" ? new DataGridViewCellStyle { Format = "#,##0.##", Alignment = DataGridViewContentAlignment.MiddleRight } : null,
                });
            }
            _grid.CellValidating += ValidateCell;
            // Each committed cell change is saved at once through _table.Update; events for the
            // header row (RowIndex -1) are ignored.
            _grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) _table.Update((IMasterSortable)_items[e.RowIndex]!); };
            _grid.DataError += (_, e) =>
            {
                // 表に出ている「1,200」や ¥ 付きの数値は表が読めないので、取込と同じ読み方で直して確定し直す
                var probe = _table.Create();
                // When the table's parser accepts the text and renders it differently, the box
                // gets that rendering and EndEdit is queued with BeginInvoke, so the commit is
                // retried after this handler returns. The inequality check keeps an unchanged
                // rendering from looping.
                if (_grid.EditingControl is { } box && _table.TrySet(probe, e.ColumnIndex, box.Text, out var _)
                    && _table.Get(probe, e.ColumnIndex) is var plain && plain != box.Text)
                {
                    box.Text = plain;
                    BeginInvoke(new Action(() => _grid.EndEdit()));
                    return;
                }
                CenteredMessage.Show("入力した値を読めません。数値を入れてください。", "入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Otherwise the edit is cancelled and the cell stays in edit mode.
                e.Cancel = true;
            };

            var strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            strip.Items.Add(ToolbarIcons.MakeButton("追加", "insert_row.png", AddRow));
            strip.Items.Add(ToolbarIcons.MakeButton("削除", "delete_row.png", DeleteRows));
            strip.Items.Add(ToolbarIcons.MakeButton("上へ", "move_up.png", () => MoveRow(-1)));
            strip.Items.Add(ToolbarIcons.MakeButton("下へ", "move_down.png", () => MoveRow(1)));
            // Only tables with a Trade property get this button; ChangeGrouping casts the selected
            // items to MaterialMaster.
            if (table.Properties.Contains("Trade"))
                strip.Items.Add(ToolbarIcons.MakeButton("工種/区分の変更", "edit_level_drag_drop.png", ChangeGrouping));
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(ToolbarIcons.MakeButton("CSV取込", "file_import.png", ImportCsvFile));
            strip.Items.Add(ToolbarIcons.MakeButton("Excelから貼り付け", "file_excel.png", ImportClipboard));
            ToolbarIcons.EqualizeButtonWidths(strip);

            Controls.Add(_grid);
            Controls.Add(strip);
            Reload(null);
        }

        private void Reload(long? selectId)
        {
            // Every reload re-reads the whole table and rebinds it; the selection is restored only
            // when selectId is given.
            _items = _table.Load();
            _grid.DataSource = _items;
            PaneGrid.KeepColumnsReadable(_grid);
            if (selectId is null) return;
            for (var i = 0; i < _items.Count; i++)
            {
                if (((IMasterSortable)_items[i]!).Id != selectId) continue;
                _grid.ClearSelection();
                // The matching row gets the current cell in the name column and is selected.
                _grid.CurrentCell = _grid.Rows[i].Cells[_table.NameIndex];
                _grid.Rows[i].Selected = true;
            }
        }

        /// <summary>
        /// The selection is ordered by grid index, so the order in which rows were clicked does not
        /// matter.
        /// </summary>
        private List<IMasterSortable> SelectedItems() =>
            _grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => (IMasterSortable)_items[r.Index]!).ToList();

        private void ValidateCell(object? sender, DataGridViewCellValidatingEventArgs e)
        {
            // Only the name column is checked, and only while it is being edited; blank or
            // whitespace-only text is rejected.
            if (e.ColumnIndex != _table.NameIndex || !_grid.IsCurrentCellInEditMode) return;
            if (!string.IsNullOrWhiteSpace(Convert.ToString(e.FormattedValue))) return;
            CenteredMessage.Show("名称は空にできません。", "入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            e.Cancel = true;
        }

        private void AddRow()
        {
            var item = _table.Create();
            using var dlg = new MasterRowDialog(_table, item);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // SortOrder is set after the dialog, so a cancelled add writes nothing. The value is
            // the maximum plus one, so orders 1, 2, 5 give 6, and an empty list gives 1.
            item.SortOrder = _items.Count == 0 ? 1 : _items.Cast<IMasterSortable>().Max(i => i.SortOrder) + 1;
            _table.Insert(item);
            Reload(item.Id);
        }

        private void DeleteRows()
        {
            var selected = SelectedItems();
            if (selected.Count == 0) return;
            if (CenteredMessage.Show($"選択した {selected.Count} 件を削除します。よろしいですか？", "削除確認",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            // All selected ids go to DeleteMany in one call.
            _table.DeleteMany(selected.Select(i => i.Id));
            Reload(null);
        }

        private void MoveRow(int delta)
        {
            var selected = SelectedItems();
            // Moving works on exactly one selected row.
            if (selected.Count != 1) return;
            var list = _items.Cast<IMasterSortable>().ToList();
            var from = list.IndexOf(selected[0]);
            var to = from + delta;
            if (to < 0 || to >= list.Count) return;
            (list[from], list[to]) = (list[to], list[from]);
            // The whole list is renumbered from 1 to n in its new order, which also closes any
            // gaps in the old SortOrder values.
            _table.SaveOrder(list.Select((item, i) => (item.Id, i + 1)));
            Reload(selected[0].Id);
        }

        private void ChangeGrouping()
        {
            var selected = SelectedItems().Cast<MaterialMaster>().ToList();
            if (selected.Count == 0) return;
            // Only the Trade and Category fields are shown, filled from the first selected row.
            // Name is set to "-" so that Accept's non-empty name check passes even though the name
            // field is hidden.
            using var dlg = new MasterRowDialog(_table, new MaterialMaster { Trade = selected[0].Trade, Category = selected[0].Category, Name = "-" }, "Trade", "Category");
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var edited = (MaterialMaster)dlg.Item;
            // Each selected material keeps its own Id and SortOrder and takes the edited Trade and
            // Category; this goes through a new MaterialRepository rather than through _table.
            new MaterialRepository().UpdateGrouping(selected.Select(m => (m.Id, edited.Trade, edited.Category, m.SortOrder)));
            Reload(selected[0].Id);
        }

        private void ImportCsvFile()
        {
            using var dlg = new OpenFileDialog { Filter = "CSV ファイル (*.csv)|*.csv|すべてのファイル (*.*)|*.*" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Exceptions from reading, parsing and applying the import are all shown as one
            // warning.
            try { ImportTable(CsvReader.ReadCsv(CsvReader.ReadFileText(dlg.FileName))); }
            catch (Exception ex) { CenteredMessage.Show("読み込めませんでした。\n\n" + ex.Message, "CSV取込", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void ImportClipboard()
        {
            // A clipboard without text is treated like empty text and gets the message below.
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                CenteredMessage.Show("クリップボードに表が入っていません。\n\nExcel で見出し行を含めてコピーしてから、もう一度実行してください。",
                    "Excelから貼り付け", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try { ImportTable(CsvReader.ReadClipboardTable(text)); }
            catch (Exception ex) { CenteredMessage.Show(ex.Message, "Excelから貼り付け", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>プレビューを見せてから反映する。</summary>
        private void ImportTable(List<List<string>> cells)
        {
            var rows = MasterCsvImporter.Preview(_table, cells);
            // When Preview yields no rows at all, the preview dialog is skipped.
            if (rows.Count == 0)
            {
                CenteredMessage.Show("取り込める行がありませんでした。", "取込", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var preview = new MasterImportPreview(_table, rows);
            if (preview.ShowDialog(this) != DialogResult.OK) return;
            // Apply runs only after OK in the preview; it is given the first row, cells[0],
            // together with the previewed rows.
            var result = MasterCsvImporter.Apply(_table, cells[0], rows);
            var msg = $"追加 {result.Added} 件 / 上書き {result.Updated} 件 / 取り込まなかった行 {result.Skipped} 件";
            // At most the first 10 error messages are listed.
            if (result.Errors.Count > 0) msg += "\n\n" + string.Join("\n", result.Errors.Take(10));
            CenteredMessage.Show(msg, "取込完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Reload(null);
        }
    }

    /// <summary>1 行の入力欄 (追加・工種/区分の変更)。</summary>
    private sealed class MasterRowDialog : Form
    {
        private readonly MasterTable _table;
        /// <summary>
        /// Holds a box only for each field shown, keyed by field index.
        /// </summary>
        private readonly Dictionary<int, TextBox> _boxes = new();
        public IMasterSortable Item { get; }

        public MasterRowDialog(MasterTable table, IMasterSortable item, params string[] only)
        {
            _table = table;
            Item = item;
            Text = $"{table.Title}の入力";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AppIcon.Apply(this);

            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12) };
            // An empty `only` shows every field; otherwise only the fields whose property names
            // are listed.
            foreach (var f in table.Fields.Where(f => only.Length == 0 || only.Contains(table.Properties[f.Index])))
            {
                var box = new TextBox { Width = 320, Text = table.Get(item, f.Index) };
                _boxes[f.Index] = box;
                layout.Controls.Add(new Label { Text = f.Title + ":", AutoSize = true, Anchor = AnchorStyles.Right });
                layout.Controls.Add(box);
            }
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) => Accept();
            Controls.Add(layout);
            Controls.Add(PaneLayout.BottomButtons(ok, cancel));
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Accept()
        {
            // Boxes are applied to Item one by one, and the first failure shows its error and
            // keeps the dialog open; fields set before it stay set on Item.
            foreach (var (field, box) in _boxes)
            {
                if (!_table.TrySet(Item, field, box.Text, out var error))
                {
                    CenteredMessage.Show(error, "入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // The name is checked through Get after all fields are set, so a blank name entered in
            // its box is caught here.
            if (_table.Get(Item, _table.NameIndex).Length == 0)
            {
                CenteredMessage.Show("名称を入力してください。", "入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // On OK, Item holds the entered values for the caller to save.
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>取込のプレビュー。処理 (追加/上書き/エラー) と値を並べる。</summary>
    private sealed class MasterImportPreview : Form
    {
        public MasterImportPreview(MasterTable table, List<MasterCsvRow> rows)
        {
            Text = $"{table.Title}マスタの取込 (プレビュー)";
            ClientSize = new Size(900, 480);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            AppIcon.Apply(this);

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
            };
            grid.Columns.Add("line", "行");
            grid.Columns.Add("action", "処理");
            foreach (var f in table.Fields) grid.Columns.Add("f" + f.Index, f.Title);
            grid.Columns.Add("msg", "メッセージ");
            foreach (var r in rows)
            {
                var action = r.Action switch { MasterCsvAction.Add => "追加", MasterCsvAction.Update => "上書き", _ => "エラー" };
                // Each row shows the line number, the action label, the row's values and its
                // message.
                var i = grid.Rows.Add(new object[] { r.LineNumber, action }.Concat(r.Values).Append(r.Message).ToArray());
                // Error rows are drawn in red to match the summary, which says they will not be
                // imported.
                if (r.Action == MasterCsvAction.Error) grid.Rows[i].DefaultCellStyle.ForeColor = Color.Firebrick;
            }

            var summary = new Label
            {
                Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0),
                Text = $"追加 {rows.Count(r => r.Action == MasterCsvAction.Add)} 件 / 上書き {rows.Count(r => r.Action == MasterCsvAction.Update)} 件 / エラー {rows.Count(r => r.Action == MasterCsvAction.Error)} 件 (エラーの行は取り込みません)",
            };
            Controls.Add(grid);
            Controls.Add(summary);
            // The button returned by AddButtons is relabelled "取り込む".
            DialogKit.AddButtons(this).Text = "取り込む";
        }
    }
}
