/*
 * Edits the Excel template output settings: the template path, which sheets are written and their
 * names, splitting by section, the detail start row, the conditions cell, and three key-to-cell or
 * key-to-column maps shown as tabs. Rows of controls are stacked into the base dialog's Body
 * through AddRow and SheetRow. The values are written back only when OkButton is clicked, into the
 * same settings object that was passed in, and Save is then called on it.
 */
using EstimationHelper.Reports;

namespace EstimationHelper;

/// <summary>Excel(ひな型)出力の対応づけ。ひな型ファイル、シート名、項目ごとのセル/列を決め、OK で保存する</summary>
public sealed class ExcelTemplateForm : SimpleDialog
{
    public ExcelTemplateSettings Result { get; }

    public ExcelTemplateForm(ExcelTemplateSettings settings) : base("Excel(ひな型) 出力の設定", "出力", new Size(600, 610))
    {
        // Result is the same instance the caller passed in, so OK changes the caller's settings
        // directly. Without OK, the handler below never runs and nothing is written.
        Result = settings;

        var path = new TextBox { Text = settings.TemplatePath, Width = 440 };
        var browse = new Button { Text = "参照...", Width = 80 };
        browse.Click += (_, _) =>
        {
            // The using declaration disposes the file dialog when the click handler returns.
            using var dlg = new OpenFileDialog { Filter = "Excel ブック (*.xlsx)|*.xlsx", Title = "ひな型ファイルを選択" };
            if (dlg.ShowDialog(this) == DialogResult.OK) path.Text = dlg.FileName;
        };
        AddLabel("ひな型ファイル:");
        AddRow(path, browse);

        var cover = SheetRow("表紙シート", settings.CoverEnabled, settings.CoverSheet);
        var section = SheetRow("内訳シート", settings.SectionEnabled, settings.SectionSheet);
        var split = new CheckBox { Text = "セクションごとにシートを分ける", Checked = settings.SplitSheetsBySection, AutoSize = true };
        // The stored row is raised to at least 1, the control's Minimum, before it is assigned as
        // Value.
        var startRow = new NumericUpDown { Minimum = 1, Maximum = 10000, Value = Math.Max(1, settings.DetailStartRow), Width = 70 };
        AddRow(split, new Label { Text = "明細の開始行:", AutoSize = true, Margin = new Padding(16, 6, 0, 0) }, startRow);
        var conditions = SheetRow("条件書シート", settings.ConditionsEnabled, settings.ConditionsSheet);
        var conditionsCell = new TextBox { Text = settings.ConditionsCell, Width = 70 };
        AddRow(new Label { Text = "条件書を書くセル:", AutoSize = true, Margin = new Padding(3, 6, 0, 0) }, conditionsCell);

        var tabs = new TabControl { Width = 550, Height = 300 };
        // Each MappingTab call adds one tab page and returns its grid, which is read back on OK.
        var coverGrid = MappingTab(tabs, "表紙のセル", "セル", ExcelTemplateSettings.CoverItems, settings.CoverCells);
        var sectionGrid = MappingTab(tabs, "内訳のセル", "セル", ExcelTemplateSettings.SectionItems, settings.SectionCells);
        var detailGrid = MappingTab(tabs, "明細の列", "列", ExcelTemplateSettings.DetailItems, settings.DetailColumns);
        Body.Controls.Add(tabs);

        OkButton.Click += (_, _) =>
        {
            // Text values are trimmed before they are stored. Checkbox and text pairs are assigned
            // together from the tuples that SheetRow returned.
            Result.TemplatePath = path.Text.Trim();
            (Result.CoverEnabled, Result.CoverSheet) = (cover.Check.Checked, cover.Name.Text.Trim());
            (Result.SectionEnabled, Result.SectionSheet) = (section.Check.Checked, section.Name.Text.Trim());
            (Result.ConditionsEnabled, Result.ConditionsSheet) = (conditions.Check.Checked, conditions.Name.Text.Trim());
            Result.ConditionsCell = conditionsCell.Text.Trim();
            Result.SplitSheetsBySection = split.Checked;
            // The control has no decimal places, so this cast keeps the whole row number.
            Result.DetailStartRow = (int)startRow.Value;
            Result.CoverCells = ReadGrid(coverGrid);
            Result.SectionCells = ReadGrid(sectionGrid);
            Result.DetailColumns = ReadGrid(detailGrid);
            // Persists the updated settings after every field has been copied.
            Result.Save();
        };
    }

    private void AddRow(params Control[] controls)
    {
        // Wrapping is off so each group of controls stays on one line.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        row.Controls.AddRange(controls);
        Body.Controls.Add(row);
    }

    /// <summary>
    /// Returns the checkbox and text box so the OK handler can read them later.
    /// </summary>
    private (CheckBox Check, TextBox Name) SheetRow(string caption, bool enabled, string sheet)
    {
        var check = new CheckBox { Text = caption + "を出力する", Checked = enabled, AutoSize = true };
        var name = new TextBox { Text = sheet, Width = 160 };
        AddRow(check, new Label { Text = "シート名:", AutoSize = true, Margin = new Padding(16, 6, 0, 0) }, name);
        return (check, name);
    }

    /// <summary>項目(キーを Tag に持つ)とセル番地/列の 2 列の表</summary>
    private static DataGridView MappingTab(TabControl tabs, string title, string valueHeader,
        (string Key, string Label)[] items, Dictionary<string, string> values)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        grid.Columns.Add("item", "項目");
        grid.Columns.Add("cell", valueHeader);
        // Only the cell or column field can be edited. The item names are fixed.
        grid.Columns[0].ReadOnly = true;
        foreach (var (key, label) in items)
        {
            // Keys that are not in the saved dictionary start blank. The row Tag keeps the key,
            // because the visible text is only the label.
            int i = grid.Rows.Add(label, values.TryGetValue(key, out var v) ? v : "");
            grid.Rows[i].Tag = key;
        }
        var page = new TabPage(title);
        page.Controls.Add(grid);
        tabs.TabPages.Add(page);
        return grid;
    }

    /// <summary>空欄の項目は出力しない(辞書に入れない)</summary>
    private static Dictionary<string, string> ReadGrid(DataGridView grid)
    {
        // Commits a cell that is still being edited so its typed text is included.
        grid.EndEdit();
        // Values are trimmed and upper-cased, so " b3 " is stored as "B3". An empty cell becomes
        // "" and is dropped.
        return grid.Rows.Cast<DataGridViewRow>()
            .Select(r => (Key: (string)r.Tag, Value: Convert.ToString(r.Cells[1].Value)?.Trim().ToUpperInvariant() ?? ""))
            .Where(x => x.Value.Length > 0)
            .ToDictionary(x => x.Key, x => x.Value);
    }
}
