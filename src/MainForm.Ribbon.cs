/*
 * Builds the main form's ribbon tabs for output, tools, help and adding rows, and holds the grid's
 * column-name sets, colours and choice tables along with helpers that pick keyboard navigation
 * targets. Each tab method is put together from small factories: Group and PaneGroup stack buttons
 * into triples, Lines stacks small items, and Button, SmallButton and PaidButton wire a click to
 * an Action. LicenseService decides whether paid labels get a suffix and which purchase button
 * appears on the help tab. On the add tab, dropdowns and checkboxes read and write the option
 * objects of the master and measure views, and each change saves those options, refreshes the view
 * and calls SyncAddTab, which copies view state back into the ribbon while a guard flag keeps the
 * checkbox handlers from writing it back again. The navigation helpers return a row and column
 * name, or null when there is no input column.
 */
using System.Drawing;
using EstimationHelper.Data;
using EstimationHelper.Licensing;
using Krypton.Ribbon;
using Krypton.Toolkit;

namespace EstimationHelper;

// リボンのタブ・グループと、表の見た目や移動に使う定数
public partial class MainForm
{
    // ---------------------------------------------------------------------
    // リボンのタブ

    private KryptonRibbonTab OutputTab()
    {
        // The print group takes its two large buttons from Group, and the Lines stack of two small
        // buttons is added after that triple, so it comes after them within the group.
        var tab = new KryptonRibbonTab { Text = "出力" };

        var print = Group("印刷",
            Button("印刷プレビュー", "print_preview", ShowPrintPreview),
            Button("表紙情報", "estimate_cover", OpenCoverEditor));
        print.Items.Add(Lines(
            SmallButton("ページ設定", "page_settings", OpenPageSettings),
            SmallButton("表紙レイアウト", "cover_layout", OpenCoverLayout)));
        tab.Groups.Add(print);

        // Group splits these six buttons into two triples of three. The four PaidButton entries
        // get the paid-edition suffix only while LicenseService.IsTrial is true.
        tab.Groups.Add(Group("ファイル出力",
            Button("Excel出力", "file_excel", ExportExcel),
            Button("PDF出力", "file_pdf", ExportPdf),
            PaidButton("Excel(ひな型)", "file_excel", ExportExcelWithTemplate),
            PaidButton("CSV出力", "file_export", ExportCsv),
            PaidButton("BCS CSV出力", "file_export", ExportBcsCsv),
            PaidButton("見積の書き出し", "file_export", ExportEstimate)));

        // All six import buttons use plain Button, so their labels never change with the licence
        // state. Group lays them out as two triples.
        tab.Groups.Add(Group("取込",
            Button("BCS CSV取込", "file_import", ImportBcsCsv),
            Button("CSV取込", "file_import", ImportGenericCsv),
            Button("Excel取込", "file_excel", ImportExcel),
            Button("見積の取り込み", "file_import", ImportEstimate),
            Button("ファイルと結合", "file_import", MergeFromFile),
            Button("見積と結合", "copy_to_database", MergeFromEstimate)));

        return tab;
    }

    private KryptonRibbonTab ToolTab()
    {
        var tab = new KryptonRibbonTab { Text = "ツール" };

        // This group is built by hand instead of through Group because it holds only a Lines stack
        // of four small items, one of which is the link button, not a large-button triple.
        var bulk = new KryptonRibbonGroup { TextLine1 = "一括・リンク", DialogBoxLauncher = false };
        bulk.Items.Add(Lines(
            LinkButton(),
            SmallButton("単価の一括変更", "bulk_price", OpenBulkPriceMultiplier),
            SmallButton("文字の一括変換", "bulk_text", OpenBulkTextConvert),
            SmallButton("全体をコピー", "copy_all", CopyWholeEstimateToClipboard)));
        tab.Groups.Add(bulk);

        // The settings group has one large-button triple followed by a Lines stack of three small
        // items, one of which is the palette button.
        var settings = Group("設定",
            Button("オプション設定", "options_settings", OpenOptionsForm));
        settings.Items.Add(Lines(
            SmallButton("自社情報", "company_info", OpenCompanyInfoForm),
            PaletteButton(),
            SmallButton("パネルの配置を戻す", "reload", ResetDockingLayout)));
        tab.Groups.Add(settings);

        // These three paid buttons fit into a single triple.
        tab.Groups.Add(Group("データ",
            PaidButton("データベース接続", "db_connect", OpenDatabaseSwitcher),
            PaidButton("バックアップ", "db_duplicate", BackupAllData),
            PaidButton("復元", "db_new", RestoreAllData)));

        return tab;
    }

    private KryptonRibbonTab HelpTab()
    {
        // The manual and about buttons are always present. A third button is added only for a key
        // edition or a trial, and both labels run PurchaseFullEdition. IsKeyEdition is checked
        // first, so if both flags are true the key-entry label is used.
        var buttons = new List<KryptonRibbonGroupButton>
        {
            Button("操作説明書", "manual", OpenUserManual),
            Button("バージョン情報", "about", ShowAbout),
        };
        if (LicenseService.IsKeyEdition)
            buttons.Add(Button("ライセンスキーの入力", "license_key", PurchaseFullEdition));
        else if (LicenseService.IsTrial)
            buttons.Add(Button("製品版を購入", "license_key", PurchaseFullEdition));

        var tab = new KryptonRibbonTab { Text = "ヘルプ" };
        tab.Groups.Add(Group("ヘルプ", buttons.ToArray()));
        return tab;
    }

    // ---------------------------------------------------------------------
    // リボンの部品

    /// <summary>ボタンを 3 つずつ縦に積むグループ</summary>
    private static KryptonRibbonGroup Group(string title, params KryptonRibbonGroupButton[] buttons)
    {
        // Chunk(3) gives arrays of up to three buttons, each placed in its own triple. For
        // example, seven buttons become triples of 3, 3 and 1, and zero buttons leave the group
        // with no items. The triple's size range lets its items go from Large down to Small.
        var group = new KryptonRibbonGroup { TextLine1 = title, DialogBoxLauncher = false };
        foreach (var chunk in buttons.Chunk(3))
        {
            var triple = new KryptonRibbonGroupTriple
            {
                ItemSizeMaximum = GroupItemSize.Large,
                ItemSizeMinimum = GroupItemSize.Small,
            };
            foreach (var button in chunk)
                triple.Items.Add(button);
            group.Items.Add(triple);
        }
        return group;
    }

    private static KryptonRibbonGroupLines Lines(params KryptonRibbonGroupItem[] items)
    {
        // The items are added in argument order, so the first argument is the top line of the
        // stack.
        var lines = new KryptonRibbonGroupLines();
        foreach (var item in items)
            lines.Items.Add(item);
        return lines;
    }

    private static KryptonRibbonGroupButton Button(string text, string icon, Action onClick)
    {
        // A null icon leaves both images unset. Otherwise the same icon name is loaded at 32 for
        // the large image and at 16 for the small one.
        var button = new KryptonRibbonGroupButton { TextLine1 = text };
        button.ImageLarge = icon != null ? ToolbarIcons.LoadRibbon(icon, 32) : null;
        button.ImageSmall = icon != null ? ToolbarIcons.LoadRibbon(icon, 16) : null;
        // The sender and event arguments are discarded, so onClick receives no information about
        // which button was clicked.
        button.Click += (_, _) => onClick();
        return button;
    }

    private static KryptonRibbonGroupButton SmallButton(string text, string icon, Action onClick)
    {
        // Both image sizes are always loaded from icon here, and the button's TextLine1 is set in
        // the same way as in Button.
        var button = new KryptonRibbonGroupButton
        {
            TextLine1 = text,
            ImageSmall = ToolbarIcons.LoadRibbon(icon, 16),
            ImageLarge = ToolbarIcons.LoadRibbon(icon, 32),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    private static KryptonRibbonGroupButton TextButton(string text, Action onClick)
    {
        // Blank ribbon images of both sizes take the place of an icon.
        var button = new KryptonRibbonGroupButton
        {
            TextLine1 = text,
            ImageSmall = ToolbarIcons.BlankRibbon(16),
            ImageLarge = ToolbarIcons.BlankRibbon(32),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>製品版の機能。体験版では名前に印を付ける</summary>
    private static KryptonRibbonGroupButton PaidButton(string text, string icon, Action onClick) =>
        Button(LicenseService.IsTrial ? text + " (製品版)" : text, icon, onClick);

    // ---------------------------------------------------------------------
    // 追加タブ

    private KryptonRibbonTab AddTab()
    {
        // The groups are added in the order master, estimate, measure. Building them also assigns
        // the _rb fields, so SyncAddTab has nothing to sync for a group until that group has been
        // built, and it null-checks those fields for that reason.
        var tab = new KryptonRibbonTab { Text = "追加" };
        tab.Groups.Add(MasterGroup());
        tab.Groups.Add(EstimateGroup());
        tab.Groups.Add(MeasureGroup());
        return tab;
    }

    private KryptonRibbonGroup MasterGroup()
    {
        // The group image comes from the last button, which here is the add-from-master button.
        var group = PaneGroup("マスタ",
            Button("マスタ管理", "master_manage", OpenMasterForm),
            Button("マスタから追加", PageNameMaster, AddChildFromMaster));

        // Each Add call pairs a label with a getter and a setter lambda. The lambdas reach
        // _viewMaster through MasterOptions only when they are invoked, so the view may be created
        // after this group is built but has to exist before the dropdown reads or writes.
        _rbMasterItems = new CheckListDropDown("貼り付ける項目", "paste_items", false);
        _rbMasterItems.Add("名称", () => MasterOptions.PasteName, v => MasterOptions.PasteName = v);
        _rbMasterItems.Add("摘要", () => MasterOptions.PasteSpec, v => MasterOptions.PasteSpec = v);
        _rbMasterItems.Add("単位", () => MasterOptions.PasteUnit, v => MasterOptions.PasteUnit = v);
        _rbMasterItems.Add("単価", () => MasterOptions.PastePrice, v => MasterOptions.PastePrice = v);
        _rbMasterItems.Add("備考", () => MasterOptions.PasteMemo, v => MasterOptions.PasteMemo = v);
        _rbMasterItems.Changed += AfterMasterOptionChanged;

        // Choosing a join first stores it in the options and then goes through the same save,
        // refresh and sync path as the check items.
        _rbMasterJoin = JoinDropDown(
            () => MasterOptions.JoinCategory,
            join =>
            {
                MasterOptions.JoinCategory = join;
                AfterMasterOptionChanged();
            });

        group.Items.Add(Lines(_rbMasterItems.Button, _rbMasterJoin.Button));
        return group;
    }

    /// <summary>
    /// There is no null check here. Callers such as AfterMasterOptionChanged test _viewMaster
    /// before they use this property.
    /// </summary>
    private MasterPickOptions MasterOptions => _viewMaster.Options;

    /// <summary>
    /// Without a master view the method does nothing. Otherwise the order is: save the options,
    /// then let the view re-read them, then bring the ribbon controls up to date.
    /// </summary>
    private void AfterMasterOptionChanged()
    {
        if (_viewMaster == null) return;
        MasterOptions.Save();
        _viewMaster.RefreshOptions();
        SyncAddTab();
    }

    /// <summary>
    /// With a single button, PaneGroup takes the group image from that button.
    /// </summary>
    private KryptonRibbonGroup EstimateGroup() =>
        PaneGroup("見積", Button("見積から追加", "new_estimate", InsertFromEstimateReference));

    private KryptonRibbonGroup MeasureGroup()
    {
        var group = PaneGroup("積算ヘルパー",
            PaidButton("積算から追加", PageNameMaster, InsertFromMeasureHelper));

        // The select-all button is kept in a field so that SyncAddTab can enable it from
        // CanSelectAll. The null-conditional call makes a click do nothing while there is no
        // measure view.
        _rbMeasureSelectAll = SmallButton("すべて選択", "select_estimate", () => _viewMeasure?.SelectAllRows());
        group.Items.Add(Lines(
            SmallButton("ファイルを選択...", "browse_file", () => _viewMeasure?.BrowseFile()),
            _rbMeasureSelectAll));

        // Unlike the master list, the measure list also has a quantity item, giving six entries
        // instead of five.
        _rbMeasureItems = new CheckListDropDown("貼り付ける項目", "paste_items", false);
        _rbMeasureItems.Add("名称", () => MeasureOptions.PasteName, v => MeasureOptions.PasteName = v);
        _rbMeasureItems.Add("摘要", () => MeasureOptions.PasteSpec, v => MeasureOptions.PasteSpec = v);
        _rbMeasureItems.Add("単位", () => MeasureOptions.PasteUnit, v => MeasureOptions.PasteUnit = v);
        _rbMeasureItems.Add("数量", () => MeasureOptions.PasteQuantity, v => MeasureOptions.PasteQuantity = v);
        _rbMeasureItems.Add("単価", () => MeasureOptions.PastePrice, v => MeasureOptions.PastePrice = v);
        _rbMeasureItems.Add("備考", () => MeasureOptions.PasteMemo, v => MeasureOptions.PasteMemo = v);
        _rbMeasureItems.Changed += AfterMeasureOptionChanged;

        _rbMeasureJoin = JoinDropDown(
            () => MeasureOptions.JoinCategory,
            join =>
            {
                MeasureOptions.JoinCategory = join;
                AfterMeasureOptionChanged();
            });

        group.Items.Add(Lines(_rbMeasureItems.Button, _rbMeasureJoin.Button));

        // Both checkbox handlers write one option and then run the shared refresh. RibbonCheck
        // ignores changes made while SyncAddTab is running.
        _rbMeasureShowUnassigned = RibbonCheck("材料未設定の行も表示する", v =>
        {
            MeasureOptions.ShowUnassigned = v;
            AfterMeasureOptionChanged();
        });
        _rbMeasureGroupByTrade = RibbonCheck("工種ごとに階層を作って貼り付ける", v =>
        {
            MeasureOptions.GroupByTrade = v;
            AfterMeasureOptionChanged();
        });

        group.Items.Add(Lines(_rbMeasureShowUnassigned, _rbMeasureGroupByTrade));
        return group;
    }

    /// <summary>
    /// As with MasterOptions, this property dereferences the view without a null check.
    /// </summary>
    private MeasureImportOptions MeasureOptions => _viewMeasure.Options;

    private void AfterMeasureOptionChanged()
    {
        // This is the same save, refresh and sync sequence as the master path, applied to the
        // measure view.
        if (_viewMeasure == null) return;
        MeasureOptions.Save();
        _viewMeasure.RefreshOptions();
        SyncAddTab();
    }

    /// <summary>追加タブの状態をビューの設定に合わせる（再入しない）</summary>
    private void SyncAddTab()
    {
        // Setting Checked below raises CheckedChanged, and the RibbonCheck handlers return while
        // this flag is set, so syncing does not save the options again. Any nested call to
        // SyncAddTab also returns at once.
        if (_syncingAddTab) return;
        _syncingAddTab = true;
        try
        {
            if (_viewMaster != null)
            {
                _rbMasterItems?.Sync();
                _rbMasterJoin?.Sync();
            }

            // The view field is read once into a local, so every control below is synced from the
            // same view and the same options object.
            var measure = _viewMeasure;
            if (measure != null)
            {
                var options = measure.Options;
                _rbMeasureItems?.Sync();
                _rbMeasureJoin?.Sync();
                if (_rbMeasureShowUnassigned != null)
                    _rbMeasureShowUnassigned.Checked = options.ShowUnassigned;
                if (_rbMeasureGroupByTrade != null)
                    _rbMeasureGroupByTrade.Checked = options.GroupByTrade;
                // The select-all button is enabled or disabled to match the view's CanSelectAll.
                if (_rbMeasureSelectAll != null)
                    _rbMeasureSelectAll.Enabled = measure.CanSelectAll;
            }
        }
        finally
        {
            // The flag is cleared in finally, so an exception thrown during a sync does not leave
            // checkbox events suppressed for good.
            _syncingAddTab = false;
        }
    }

    private CheckListDropDown JoinDropDown(Func<CategoryJoin> read, Action<CategoryJoin> write)
    {
        var dropDown = new CheckListDropDown("名称と分類の結合", "join_name", true);
        // Each choice's getter is true only when the stored join equals that choice. Its setter
        // ignores the bool and writes the choice, so the items act like radio options: picking "分類
        // + 改行 + 名称" stores CategoryJoin.NewLine and the other two then read false. The foreach
        // variable is captured per iteration, so each lambda keeps its own join.
        foreach (var (label, join) in JoinChoices)
            dropDown.Add(label, () => read() == join, _ => write(join));
        return dropDown;
    }

    private KryptonRibbonGroupCheckBox RibbonCheck(string text, Action<bool> onChanged)
    {
        var box = new KryptonRibbonGroupCheckBox { TextLine1 = text };
        // The handler reads box.Checked after the change has happened, and it passes nothing on
        // while SyncAddTab is pushing values into the box.
        box.CheckedChanged += (_, _) =>
        {
            if (_syncingAddTab) return;
            onChanged(box.Checked);
        };
        return box;
    }

    private static KryptonRibbonGroupLabel RibbonLabel(string text) => new() { TextLine1 = text };

    /// <summary>大きいボタンだけを並べるグループ。グループの画像は最後のボタンのもの</summary>
    private static KryptonRibbonGroup PaneGroup(string title, params KryptonRibbonGroupButton[] buttons)
    {
        // At least one button is required, because an empty array makes the last-index lookup
        // throw. All the buttons go into one triple whose minimum and maximum size are both Large,
        // so they do not shrink.
        var group = new KryptonRibbonGroup
        {
            TextLine1 = title,
            DialogBoxLauncher = false,
            Image = buttons[buttons.Length - 1].ImageSmall,
        };
        var triple = new KryptonRibbonGroupTriple
        {
            ItemSizeMaximum = GroupItemSize.Large,
            ItemSizeMinimum = GroupItemSize.Large,
        };
        foreach (var button in buttons)
            triple.Items.Add(button);
        group.Items.Add(triple);
        return group;
    }

    // ---------------------------------------------------------------------
    // 表の列と色

    private static readonly string[] LevelNames = NodePathFormatter.LevelNames;

    /// <summary>
    /// These sets are matched against a column's Name using ordinal comparison, so case and exact
    /// spelling matter. A name can appear in several sets; for example, colQty is in the leaf-only,
    /// numeric-input, expense-editable and quantity sets.
    /// </summary>
    private static readonly HashSet<string> LeafOnlyColumns = new(StringComparer.Ordinal)
        { "colQty", "colUnit", "colEstU", "colActQty", "colActUnit", "colActU" };

    private static readonly HashSet<string> AggregateColumns = new(StringComparer.Ordinal)
        { "colEstA", "colActA", "colGP", "colGPR" };

    private static readonly HashSet<string> NumericInputColumns = new(StringComparer.Ordinal)
        { "colQty", "colEstU", "colActQty", "colActU" };

    /// <summary>
    /// ExecutionHeaderColumns further down lists these same six names plus colExecRemarks.
    /// </summary>
    private static readonly string[] ExecutionColumns =
        { "colActQty", "colActUnit", "colActU", "colActA", "colGP", "colGPR" };

    private static readonly string[] ExecutionSummaryColumns = { "sColAct", "sColGP", "sColGPR" };

    private static readonly Color SubtotalRangeBorder = Color.FromArgb(244, 143, 177);
    private static readonly Color ExpenseRowBack = Color.FromArgb(226, 242, 250);
    private static readonly Color HeaderHighlightBack = Color.FromArgb(70, 100, 160);
    /// <summary>
    /// This header colour follows the system ControlLight colour instead of a fixed value, so it
    /// changes with the Windows colour scheme.
    /// </summary>
    private static readonly Color HeaderNormalBack = SystemColors.ControlLight;
    private static readonly Color HeaderExecBack = Color.FromArgb(96, 96, 96);
    private static readonly Color HeaderExecFore = Color.White;

    private static readonly string[] ExecutionHeaderColumns =
        { "colActQty", "colActUnit", "colActU", "colActA", "colGP", "colGPR", "colExecRemarks" };

    private static readonly HashSet<string> UnitPickerColumns = new(StringComparer.Ordinal)
        { "colUnit", "colActUnit" };

    private static readonly HashSet<string> MultilineColumns = new(StringComparer.Ordinal)
        { "colName", "colSpec", "colRemarks" };

    private static readonly HashSet<string> ExpenseEditableColumns = new(StringComparer.Ordinal)
        { "colName", "colSpec", "colQty", "colRemarks", "colActQty", "colExecRemarks" };

    private static readonly HashSet<string> QtyColumns = new(StringComparer.Ordinal)
        { "colQty", "colActQty" };

    /// <summary>
    /// Each marking below comes as a set of three colours: a background, a background for the
    /// selected state and a foreground.
    /// </summary>
    private static readonly Color HierarchyRowNoBack = Color.FromArgb(255, 205, 100);
    private static readonly Color HierarchyRowNoSelectedBack = Color.FromArgb(245, 180, 70);
    private static readonly Color HierarchyRowNoFore = Color.FromArgb(90, 60, 10);
    private static readonly Color LinkColumnBack = Color.FromArgb(246, 246, 246);
    private static readonly Color LinkColumnSelectedBack = Color.FromArgb(230, 230, 230);
    private static readonly Color LinkColumnFore = Color.FromArgb(110, 110, 110);
    private static readonly Color LinkSourceMarkBack = Color.FromArgb(255, 229, 233);
    private static readonly Color LinkSourceMarkSelectedBack = Color.FromArgb(248, 209, 214);
    private static readonly Color LinkSourceMarkFore = Color.FromArgb(210, 20, 20);
    private static readonly Color LinkTargetMarkBack = Color.FromArgb(120, 120, 120);
    private static readonly Color LinkTargetMarkSelectedBack = Color.FromArgb(95, 95, 95);
    private static readonly Color LinkTargetMarkFore = Color.FromArgb(248, 248, 248);
    private static readonly Color LinkedCellBack = Color.FromArgb(240, 247, 253);
    private static readonly Color LinkedCellSelectedBack = Color.FromArgb(214, 231, 247);
    private static readonly Color SubtotalRowNoBack = Color.FromArgb(255, 205, 205);
    private static readonly Color SubtotalRowNoSelectedBack = Color.FromArgb(245, 175, 175);
    private static readonly Color SubtotalRowNoFore = Color.FromArgb(150, 20, 20);

    /// <summary>
    /// Each entry pairs a display label with the Krypton PaletteMode it stands for.
    /// </summary>
    private static readonly (string, PaletteMode)[] RibbonPalettes =
    {
        ("銀 (Microsoft 365 Silver)", PaletteMode.Microsoft365Silver),
        ("青 (Microsoft 365 Blue)", PaletteMode.Microsoft365Blue),
        ("白 (Microsoft 365 White)", PaletteMode.Microsoft365White),
    };

    /// <summary>
    /// The array order sets the order of the items in every dropdown that JoinDropDown builds.
    /// </summary>
    private static readonly (string, CategoryJoin)[] JoinChoices =
    {
        ("結合しない", CategoryJoin.None),
        ("分類 + スペース + 名称", CategoryJoin.Space),
        ("分類 + 改行 + 名称", CategoryJoin.NewLine),
    };

    // ---------------------------------------------------------------------
    // セル間の移動先

    /// <summary>前へ進む移動先。行の終わりなら次の行の最初の列</summary>
    private (int, string)? NextTabCell(int row, DataGridViewColumn col)
    {
        // If there is a later input column, the cell stays in the same row. Otherwise it wraps to
        // the first input column of the next row. Math.Min keeps the last row in place: with 5
        // rows, moving on from row 4 gives Min(5, 4) = 4, so it goes back to the start of that
        // same row.
        var next = AdjacentInputColumn(col, true);
        if (next != null) return (row, next.Name);

        var first = EdgeInputColumn(false);
        if (first == null) return null;
        return (Math.Min(row + 1, _grid.Rows.Count - 1), first.Name);
    }

    /// <summary>後ろへ戻る移動先。行の始めなら前の行の最後の列</summary>
    private (int, string)? PreviousTabCell(int row, DataGridViewColumn col)
    {
        // If there is no earlier input column, the cell wraps to the last input column of the
        // previous row. Math.Max holds row 0 at 0, so moving back from the first cell stays in row
        // 0 and goes to its last column.
        var previous = AdjacentInputColumn(col, false);
        if (previous != null) return (row, previous.Name);

        var last = EdgeInputColumn(true);
        if (last == null) return null;
        return (Math.Max(row - 1, 0), last.Name);
    }

    /// <summary>同じ行の隣の列。端ならその列のまま</summary>
    private (int, string)? SideCell(int row, DataGridViewColumn col, bool forward) =>
        (row, (AdjacentInputColumn(col, forward) ?? col).Name);

    /// <summary>行の最初または最後の列</summary>
    private (int, string)? RowEdgeCell(int row, bool fromEnd)
    {
        // If there is no input column at all, the result is null. The row is clamped into the
        // range 0 to Rows.Count − 1 before it is returned.
        var column = EdgeInputColumn(fromEnd);
        if (column == null) return null;
        return (Math.Clamp(row, 0, _grid.Rows.Count - 1), column.Name);
    }

    /// <summary>同じ列で上下に動いた先</summary>
    private (int, string)? VerticalCell(int row, int delta, DataGridViewColumn col) =>
        (Math.Clamp(row + delta, 0, _grid.Rows.Count - 1), col.Name);
}
