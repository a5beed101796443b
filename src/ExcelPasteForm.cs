/*
 * Shows rows pasted from Excel in a read-only grid, with one field combo box above each column,
 * and turns the rows into PasteRow values when OK is pressed. The constructor looks at the first
 * row as a possible header. If some cell maps to a field and no cell parses as a number, the
 * header box is checked and the guessed fields are used. Otherwise the columns are mapped in
 * order. FormatCell repaints the cells to reflect the header and the mappings. BuildResult skips
 * the header and empty rows, fills Result and closes with OK. TryParseDec is public and also
 * normalizes Excel-style numbers.
 */
using System.Globalization;

namespace EstimationHelper;

/// <summary>
/// Excel からコピーした表を見せ、列ごとに何の項目か（名称・数量など）を選んで、追加する行を作る。
/// 先頭行が見出しらしいときは、見出しの文字から項目を推し量る。
/// </summary>
public sealed class ExcelPasteForm : Form
{
    /// <summary>追加する 1 行分の値。</summary>
    public sealed class PasteRow
    {
        public string Name { get; set; } = string.Empty;
        public string Specification { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public string Unit { get; set; } = string.Empty;
        public decimal UnitPrice { get; set; }
        public string Remarks { get; set; } = string.Empty;
        public decimal ActualQuantity { get; set; }
        public string ActualUnit { get; set; } = string.Empty;
        public decimal ActualUnitPrice { get; set; }
        public string ExecutionRemarks { get; set; } = string.Empty;
    }

    /// <summary>
    /// Index 0 means the column is ignored. The code relies on this position through Skip(1) and
    /// Fields[i + 1].
    /// </summary>
    private static readonly string[] Fields = ["なし", "名称", "摘要", "数量", "単位", "単価", "備考", "実行数量", "実行単位", "実行単価", "実行備考"];
    /// <summary>見出しの言い換え（見出しの文字 → 項目）。</summary>
    private static readonly (string Word, string Field)[] Aliases = [("品名", "名称"), ("項目", "名称"), ("規格", "摘要"), ("仕様", "摘要")];
    /// <summary>
    /// Shared by the grid columns and the combo boxes so each combo box lines up over its column.
    /// </summary>
    private const int ColumnWidth = 120;

    private readonly List<List<string>> _rows;
    /// <summary>
    /// Unit names from the master. FormatCell looks up trimmed cell text here.
    /// </summary>
    private readonly HashSet<string> _unitNames;
    private readonly List<ComboBox> _combos = new();
    /// <summary>
    /// Created lazily on the first header cell that is formatted, then reused.
    /// </summary>
    private Font? _boldFont;
    private readonly CheckBox _chkHeader = new() { Text = "先頭行は見出し", AutoSize = true, Margin = new Padding(3, 6, 20, 0) };
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeColumns = false,
        RowHeadersVisible = false, ColumnHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
    };

    /// <summary>追加する行（空の行は除く）。</summary>
    public List<PasteRow> Result { get; } = new();

    public ExcelPasteForm(List<List<string>> rows, List<string> unitNames)
    {
        _rows = rows;
        _unitNames = new HashSet<string>(unitNames);
        Text = "Excel から貼り付け";
        ClientSize = new Size(900, 480);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        AppIcon.Apply(this);

        // The rows list needs at least one row, because both Max and rows[0] require it. The
        // column count follows the longest row.
        var columns = rows.Max(r => r.Count);
        var header = rows[0];
        var guessed = header.Select(Guess).ToList();
        // For example, the header "品名","数量","単価" guesses 名称, 数量 and 単価 with no numeric cell, so it
        // counts as a header. The row "ボルト","10","1,200" has cells that parse as numbers, so it
        // does not.
        _chkHeader.Checked = guessed.Any(f => f != "なし") && !header.Any(c => TryParseDec(c, out _));
        var comboStrip = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Location = new Point(1, 0) };
        for (int i = 0; i < columns; i++)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = ColumnWidth, Margin = new Padding(0) };
            combo.Items.AddRange(Fields);
            // Without a header, column 0 gets 名称 and column 5 gets 備考 (Fields[6]), while column 6
            // and later get なし. With a header, columns past the end of the header row also get なし.
            combo.SelectedItem = _chkHeader.Checked ? guessed.ElementAtOrDefault(i) ?? "なし" : (i + 1 < 7 ? Fields[i + 1] : "なし");
            // Repaints the grid so highlights follow the new mapping.
            combo.SelectedIndexChanged += (_, _) => _grid.Invalidate();
            _combos.Add(combo);
            comboStrip.Controls.Add(combo);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Width = ColumnWidth, SortMode = DataGridViewColumnSortMode.NotSortable });
        }
        // Short rows are padded with empty strings so every grid row has the full column count.
        foreach (var r in rows) _grid.Rows.Add(Enumerable.Range(0, columns).Select(i => (object)(i < r.Count ? r[i] : "")).ToArray());
        var comboHost = new Panel { Dock = DockStyle.Top, Height = 26 };
        comboHost.Controls.Add(comboStrip);
        // Column headers are hidden, so the combo strip acts as the header. Shifting it by the
        // scroll offset keeps each combo box above its column.
        _grid.Scroll += (_, _) => comboStrip.Left = 1 - _grid.HorizontalScrollingOffset;
        _grid.CellFormatting += FormatCell;
        _chkHeader.CheckedChanged += (_, _) => _grid.Invalidate();

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(6, 4, 6, 0) };
        top.Controls.Add(_chkHeader);
        top.Controls.Add(new Label { Text = "各列の上で項目を選んでください。黄色の単位は単位マスタにありません（そのまま取り込みます）。", AutoSize = true, Margin = new Padding(3, 6, 3, 0) });

        var ok = new Button { Text = "追加" };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => BuildResult();

        Controls.Add(_grid);
        Controls.Add(comboHost);
        Controls.Add(top);
        Controls.Add(PaneLayout.BottomButtons(ok, cancel));
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>見出しの文字から項目を推し量る（長い項目名から先に見る: 「実行単価」を「単価」にしない）。</summary>
    private static string Guess(string text)
    {
        var t = text.Trim();
        // Longer field names are tried first, so "実行単価" matches before "単価". If no field matches,
        // the aliases are tried. The default tuple has a null Field, so the result falls through
        // to なし. For example, "品名・規格" matches no field name, and its first alias gives 名称.
        return Fields.Skip(1).OrderByDescending(f => f.Length).FirstOrDefault(t.Contains)
            ?? Aliases.FirstOrDefault(a => t.Contains(a.Word)).Field
            ?? "なし";
    }

    /// <summary>
    /// Falls back to なし when nothing is selected.
    /// </summary>
    private string FieldOf(int column) => _combos[column].SelectedItem as string ?? "なし";

    private void FormatCell(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Header styling takes precedence, so header cells are never marked as unknown units or
        // greyed out.
        if (e.RowIndex == 0 && _chkHeader.Checked)
        {
            e.CellStyle.BackColor = SystemColors.ControlLight;
            e.CellStyle.Font = _boldFont ??= new Font(_grid.Font, FontStyle.Bold);
        }
        else if (FieldOf(e.ColumnIndex) is "単位" or "実行単位" && e.Value is string s && s.Trim().Length > 0 && !_unitNames.Contains(s.Trim()))
        {
            // Only non-blank unit text whose trimmed value is not in the master set is marked.
            // Such values are still imported as they are.
            e.CellStyle.BackColor = Color.LightYellow;
        }
        else if (FieldOf(e.ColumnIndex) == "なし")
        {
            e.CellStyle.ForeColor = SystemColors.GrayText;
        }
    }

    private void BuildResult()
    {
        // At least one column must be mapped. Otherwise the message is shown and the dialog stays
        // open, because DialogResult is not set.
        if (Enumerable.Range(0, _combos.Count).All(i => FieldOf(i) == "なし"))
        {
            CenteredMessage.Show("取り込む列の項目を選んでください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Result.Clear();
        // The checkbox is read at OK time, so toggling it changes whether the first row is
        // imported.
        foreach (var cells in _rows.Skip(_chkHeader.Checked ? 1 : 0))
        {
            var values = Enumerable.Range(0, _combos.Count)
                .Select(i => (Field: FieldOf(i), Value: i < cells.Count ? cells[i].Trim() : ""))
                .Where(x => x.Field != "なし" && x.Value.Length > 0).ToList();
            // A row whose mapped cells are all blank after trimming produces no PasteRow.
            if (values.Count == 0) continue;
            var r = new PasteRow();
            // Values are applied in column order, so when two columns map to the same field, the
            // later column wins.
            foreach (var (field, v) in values)
            {
                // Text that does not parse in a numeric field becomes 0 rather than rejecting the
                // row.
                decimal Num() => TryParseDec(v, out var d) ? d : 0m;
                switch (field)
                {
                    case "名称": r.Name = v; break;
                    case "摘要": r.Specification = v; break;
                    case "数量": r.Quantity = Num(); break;
                    case "単位": r.Unit = v; break;
                    case "単価": r.UnitPrice = Num(); break;
                    case "備考": r.Remarks = v; break;
                    case "実行数量": r.ActualQuantity = Num(); break;
                    case "実行単位": r.ActualUnit = v; break;
                    case "実行単価": r.ActualUnitPrice = Num(); break;
                    case "実行備考": r.ExecutionRemarks = v; break;
                }
            }
            Result.Add(r);
        }
        // Setting DialogResult closes the modal form with OK.
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Excel からコピーした数の文字を読む。桁区切り（, ，）、全角の数字・符号・小数点、¥ ￥、空白、
    /// 末尾の「円」、負の印（△ ▲）を受け付ける。
    /// </summary>
    public static bool TryParseDec(string s, out decimal d)
    {
        var sb = new StringBuilder();
        // The text is trimmed and then a trailing 円 is removed. For example, "△１，２００円" becomes
        // "△１，２００", and the mapping below turns it into "-1200", which gives -1200.
        foreach (var c in (s ?? string.Empty).Trim().TrimEnd('円'))
        {
            if (c is >= '０' and <= '９') sb.Append((char)('0' + (c - '０')));
            else if (c is '－' or '−' or '△' or '▲') sb.Append('-');
            else if (c == '＋') sb.Append('+');
            else if (c == '．') sb.Append('.');
            else if (c is not (',' or '，' or '¥' or '￥' or ' ' or '　')) sb.Append(c);
        }
        // The invariant culture keeps '.' as the decimal point whatever the system locale is.
        // NumberStyles.Number allows a leading sign, a thousands separator, a decimal point and
        // surrounding spaces. An empty result fails and returns false with d set to 0.
        return decimal.TryParse(sb.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out d);
    }
}
