/*
 * Shows the material master and the unit-price master as two read-only grids on tabs, and turns
 * the current row of the selected tab into a MasterPick for the host to paste. Double-clicking a
 * data row or pressing the paste button raises PickRequested, and the host then reads Picked; the
 * view does no pasting itself. Both grids are filled from their repositories on the control's
 * first Load and again whenever Reload is called. The hint line lists which fields the loaded
 * MasterPickOptions will paste, so RefreshOptions must be called after those options change.
 */
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>マスタから選んだ 1 件 (単価マスタの行は Category が空)。</summary>
public sealed record MasterPick(string Name, string Category, string Spec, string Unit, decimal UnitPrice, string Remarks);

/// <summary>「マスタから追加」パネル。材料マスタと単価マスタをタブで並べて選ぶ。</summary>
public sealed class MasterPickerView : UserControl
{
    /// <summary>
    /// Tab 0 is the material grid and tab 1 the price grid; Picked relies on this order.
    /// </summary>
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly DataGridView _materialGrid = NewGrid();
    private readonly DataGridView _priceGrid = NewGrid();
    private readonly Label _hint = new() { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(6, 4, 6, 0) };

    /// <summary>貼り付け (ダブルクリック / 貼り付けボタン) を求めたとき。</summary>
    public event Action? PickRequested;
    /// <summary>
    /// Raised only by the close button; hiding the panel is up to the host.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>貼り付ける項目・名称と分類の結合。</summary>
    public MasterPickOptions Options { get; } = MasterPickOptions.Load();

    /// <summary>いま選んでいるタブで選ばれている行。</summary>
    public MasterPick? Picked => _tabs.SelectedIndex == 0
        ? _materialGrid.CurrentRow?.DataBoundItem is MaterialMaster m ? new MasterPick(m.Name, m.Category, m.Spec, m.Unit, m.UnitPrice, m.Remarks) : null
        : _priceGrid.CurrentRow?.DataBoundItem is UnitPriceMaster p ? new MasterPick(p.Name, string.Empty, string.Empty, p.Unit, p.UnitPrice, p.Remarks) : null;

    public MasterPickerView()
    {
        Dock = DockStyle.Fill;
        // AutoGenerateColumns is off, so the Property names bind each column to the MaterialMaster
        // or UnitPriceMaster member with that name through DataPropertyName.
        AddColumns(_materialGrid, ("工種", "Trade", 80), ("区分", "Category", 80), ("名称", "Name", 160), ("規格", "Spec", 100),
            ("単位", "Unit", 45), ("単価", "UnitPrice", 70), ("備考", "Remarks", 90));
        AddColumns(_priceGrid, ("名称", "Name", 160), ("単位", "Unit", 45), ("単価", "UnitPrice", 70), ("備考", "Remarks", 100));

        var materialPage = new TabPage("材料");
        materialPage.Controls.Add(_materialGrid);
        var pricePage = new TabPage("単価");
        pricePage.Controls.Add(_priceGrid);
        _tabs.TabPages.AddRange(new[] { materialPage, pricePage });
        PaneLayout.StyleTabs(_tabs);

        var paste = new Button { Text = "貼り付け" };
        var close = new Button { Text = "閉じる" };
        paste.Click += (_, _) => PickRequested?.Invoke();
        close.Click += (_, _) => CloseRequested?.Invoke();
        // A double-click on the header row has RowIndex -1, so only data rows trigger a paste.
        foreach (var grid in new[] { _materialGrid, _priceGrid })
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) PickRequested?.Invoke(); };

        Controls.Add(_tabs);
        Controls.Add(_hint);
        Controls.Add(PaneLayout.BottomButtons(paste, close));
        // Sets the hint from the options loaded at construction, before the panel is first shown.
        RefreshOptions();
        // Load fires once, on first display, so later master edits need an explicit Reload.
        Load += (_, _) => Reload();
    }

    /// <summary>
    /// Single, whole-row selection means CurrentRow is the one row that Picked turns into a
    /// MasterPick.
    /// </summary>
    private static DataGridView NewGrid() => new()
    {
        Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
    };

    /// <summary>パネルの表に列を足す。幅は列の比率 (狭いときの最小幅にもなる)。数量・単価は右寄せ。</summary>
    internal static void AddColumns(DataGridView grid, params (string Header, string Property, int Width)[] columns)
    {
        foreach (var (header, property, width) in columns)
        {
            // With Fill mode and FillWeight equal to the width, columns split the grid's width in
            // these proportions, e.g. a 160 column gets twice the share of an 80 column.
            var column = new DataGridViewTextBoxColumn
            {
                HeaderText = header, DataPropertyName = property, ReadOnly = true, Width = width, FillWeight = width,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            };
            // Matched by header text, so any grid built here, including the import grid, formats
            // its 数量 and 単価 columns this way: 12345.5 shows as 12,345.5 and 3.00 as 3.
            if (header is "数量" or "単価")
            {
                column.DefaultCellStyle.Format = "#,##0.##";
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            grid.Columns.Add(column);
        }
        PaneGrid.KeepColumnsReadable(grid);
    }

    /// <summary>マスタを読み直す (マスタ管理で変えたあと・パネルを開くとき)。</summary>
    public void Reload()
    {
        // Binds a fresh list from a new repository each time, so the current row is reset.
        _materialGrid.DataSource = new MaterialRepository().GetAll();
        _priceGrid.DataSource = new UnitPriceRepository().GetAll();
    }

    /// <summary>設定 (貼り付ける項目・結合) の変更を表示へ反映する。</summary>
    public void RefreshOptions()
    {
        // Each flag is paired with its label; only flags that are set are kept, always in this
        // order. PasteSpec is labelled 摘要.
        var items = new[] { (Options.PasteName, "名称"), (Options.PasteSpec, "摘要"), (Options.PasteUnit, "単位"), (Options.PastePrice, "単価"), (Options.PasteMemo, "備考") }
            .Where(x => x.Item1).Select(x => x.Item2).ToList();
        // With no flags set, the hint shows (なし) rather than an empty list.
        _hint.Text = "貼り付ける項目: " + (items.Count == 0 ? "(なし)" : string.Join("・", items));
    }
}
