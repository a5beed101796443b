using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>マスタから選んだ 1 件 (単価マスタの行は Category が空)。</summary>
public sealed record MasterPick(string Name, string Category, string Spec, string Unit, decimal UnitPrice, string Remarks);

/// <summary>「マスタから追加」パネル。材料マスタ (工種/区分で絞り込み) と単価マスタをタブで並べ、検索して選ぶ。</summary>
public sealed class MasterPickerView : UserControl
{
    private const string AllItems = "(すべて)";
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TextBox _search = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _trade = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly DataGridView _materialGrid = NewGrid();
    private readonly DataGridView _priceGrid = NewGrid();
    private readonly Label _hint = new() { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(6, 4, 6, 0) };
    private List<MaterialMaster> _materials = new();
    private List<UnitPriceMaster> _prices = new();

    /// <summary>貼り付け (ダブルクリック / 貼り付けボタン) を求めたとき。</summary>
    public event Action? PickRequested;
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
        AddColumns(_materialGrid, ("工種", "Trade", 80), ("区分", "Category", 80), ("名称", "Name", 160), ("規格", "Spec", 100),
            ("単位", "Unit", 45), ("単価", "UnitPrice", 70), ("備考", "Remarks", 90));
        AddColumns(_priceGrid, ("名称", "Name", 160), ("単位", "Unit", 45), ("単価", "UnitPrice", 70), ("備考", "Remarks", 100));

        var filters = new TableLayoutPanel { Dock = DockStyle.Top, Height = 30, ColumnCount = 4 };
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        filters.Controls.AddRange(new Control[] { FieldLabel("工種"), _trade, FieldLabel("区分"), _category });
        var materialPage = new TabPage("材料");
        materialPage.Controls.Add(_materialGrid);
        materialPage.Controls.Add(filters);
        var pricePage = new TabPage("単価");
        pricePage.Controls.Add(_priceGrid);
        _tabs.TabPages.AddRange(new[] { materialPage, pricePage });
        PaneLayout.StyleTabs(_tabs);

        var searchRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 32, ColumnCount = 2, Padding = new Padding(2, 4, 2, 0) };
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        searchRow.Controls.AddRange(new Control[] { FieldLabel("検索"), _search });

        var paste = new Button { Text = "貼り付け" };
        var close = new Button { Text = "閉じる" };
        paste.Click += (_, _) => PickRequested?.Invoke();
        close.Click += (_, _) => CloseRequested?.Invoke();
        foreach (var grid in new[] { _materialGrid, _priceGrid })
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) PickRequested?.Invoke(); };

        _search.TextChanged += (_, _) => ApplyFilter();
        _trade.SelectedIndexChanged += (_, _) => { FillCategories(); ApplyFilter(); };
        _category.SelectedIndexChanged += (_, _) => ApplyFilter();

        Controls.Add(_tabs);
        Controls.Add(searchRow);
        Controls.Add(_hint);
        Controls.Add(PaneLayout.BottomButtons(paste, close));
        RefreshOptions();
        Load += (_, _) => Reload();
    }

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
            var column = new DataGridViewTextBoxColumn
            {
                HeaderText = header, DataPropertyName = property, ReadOnly = true, Width = width, FillWeight = width,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            };
            if (header is "数量" or "単価")
            {
                column.DefaultCellStyle.Format = "#,##0.##";
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            grid.Columns.Add(column);
        }
        PaneGrid.KeepColumnsReadable(grid);
    }

    private static Label FieldLabel(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(4, 6, 2, 0) };

    /// <summary>マスタを読み直す (マスタ管理で変えたあと・パネルを開くとき)。</summary>
    public void Reload()
    {
        _materials = new MaterialRepository().GetAll();
        _prices = new UnitPriceRepository().GetAll();
        var trade = _trade.SelectedItem as string;
        _trade.Items.Clear();
        _trade.Items.Add(AllItems);
        _trade.Items.AddRange(_materials.Select(m => m.Trade).Where(t => t.Length > 0).Distinct().ToArray<object>());
        _trade.SelectedItem = trade != null && _trade.Items.Contains(trade) ? trade : AllItems;
        FillCategories();
        ApplyFilter();
    }

    /// <summary>設定 (貼り付ける項目・結合) の変更を表示へ反映する。</summary>
    public void RefreshOptions()
    {
        var items = new[] { (Options.PasteName, "名称"), (Options.PasteSpec, "摘要"), (Options.PasteUnit, "単位"), (Options.PastePrice, "単価"), (Options.PasteMemo, "備考") }
            .Where(x => x.Item1).Select(x => x.Item2).ToList();
        _hint.Text = "貼り付ける項目: " + (items.Count == 0 ? "(なし)" : string.Join("・", items));
    }

    private void FillCategories()
    {
        var category = _category.SelectedItem as string;
        var trade = _trade.SelectedItem as string ?? AllItems;
        _category.Items.Clear();
        _category.Items.Add(AllItems);
        _category.Items.AddRange(_materials.Where(m => trade == AllItems || m.Trade == trade)
            .Select(m => m.Category).Where(c => c.Length > 0).Distinct().ToArray<object>());
        _category.SelectedItem = category != null && _category.Items.Contains(category) ? category : AllItems;
    }

    private void ApplyFilter()
    {
        var words = _search.Text.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries);
        bool Hit(params string[] fields) => words.All(w => fields.Any(f => f.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
        var trade = _trade.SelectedItem as string ?? AllItems;
        var category = _category.SelectedItem as string ?? AllItems;
        _materialGrid.DataSource = _materials.Where(m => (trade == AllItems || m.Trade == trade) && (category == AllItems || m.Category == category)
            && Hit(m.Code, m.Name, m.Spec, m.Remarks)).ToList();
        _priceGrid.DataSource = _prices.Where(p => Hit(p.Code, p.Name, p.Remarks)).ToList();
    }
}
