/*
 * Reads the summary table of a .mhp file through MeasureImporter into a grid with a leading
 * checkbox column, and exposes the checked, visible rows as MeasureRow objects for the host to
 * paste. Each grid row keeps its source MeasureRow in Tag, which CheckedRows and RefreshOptions
 * read back. The last path that was read successfully is saved in MeasureImportOptions and read
 * again when the control loads. RefreshOptions hides rows whose IsUnassigned is set unless
 * ShowUnassigned is on, then raises OptionsChanged so the host can update its own display.
 */
using EstimationHelper.Data;
using EstimationHelper.Forms;

namespace EstimationHelper;

/// <summary>「積算ヘルパーから追加」パネル。.mhp の集計表を読み、チェックした行を貼り付ける。</summary>
public sealed class MeasureImportView : UserControl
{
    /// <summary>
    /// Shows the project name, or the file name, with the update time once a file is read.
    /// </summary>
    private readonly Label _file = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Text = "ファイルが選ばれていません。" };
    /// <summary>
    /// The grid is left editable so the checkboxes can be toggled; AddColumns makes every text
    /// column read-only.
    /// </summary>
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
    };

    public event Action? PasteRequested;
    public event Action? CloseRequested;
    /// <summary>設定やファイルが変わり、追加タブの表示を合わせてほしいとき。</summary>
    public event Action? OptionsChanged;

    public MeasureImportOptions Options { get; } = MeasureImportOptions.Load();

    /// <summary>チェックが付いた、表示中の行。</summary>
    public IReadOnlyList<MeasureRow> CheckedRows => _grid.Rows.Cast<DataGridViewRow>()
        .Where(r => r.Visible && r.Cells[0].Value is true).Select(r => (MeasureRow)r.Tag).ToList();

    /// <summary>「すべて選択」できる行があるか。</summary>
    public bool CanSelectAll => _grid.Rows.Cast<DataGridViewRow>().Any(r => r.Visible);

    public MeasureImportView()
    {
        Dock = DockStyle.Fill;
        // Column 0 is the checkbox; CheckedRows, SelectAllRows and LoadFile all index it as
        // Cells[0].
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "", Width = 30 });
        // Property names are empty because LoadFile adds rows by value, so the value order there
        // must follow these columns.
        MasterPickerView.AddColumns(_grid, ("工種", "", 80), ("分類", "", 80), ("名称", "", 160), ("規格", "", 90),
            ("単位", "", 45), ("数量", "", 60), ("単価", "", 70), ("備考", "", 90));
        // チェックはすぐ値に反映する
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };

        var browse = new Button { Text = "ファイルを選択...", AutoSize = true, Anchor = AnchorStyles.Left };
        browse.Click += (_, _) => BrowseFile();
        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 36, ColumnCount = 2, Padding = new Padding(2, 2, 2, 0) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.Controls.AddRange(new Control[] { browse, _file });

        var paste = new Button { Text = "貼り付け" };
        var close = new Button { Text = "閉じる" };
        paste.Click += (_, _) => PasteRequested?.Invoke();
        close.Click += (_, _) => CloseRequested?.Invoke();

        // The Fill grid is added before the top bar and the button bar, so those docked controls
        // claim their edges first and the grid takes the remaining space.
        Controls.Add(_grid);
        Controls.Add(top);
        Controls.Add(PaneLayout.BottomButtons(paste, close));
        // 前回のファイルがあれば読み直す
        Load += (_, _) => { if (File.Exists(Options.LastFilePath)) LoadFile(Options.LastFilePath); };
    }

    /// <summary>積算ヘルパーの物件ファイルを選んで読む。</summary>
    public void BrowseFile()
    {
        using var dialog = new OpenFileDialog { Filter = MeasureImporter.FileFilter, Title = "積算ヘルパーの物件ファイルを選択" };
        // Opens in the folder of the last file only while that file still exists.
        if (File.Exists(Options.LastFilePath)) dialog.InitialDirectory = Path.GetDirectoryName(Options.LastFilePath);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The path is saved only after a successful read, so a rejected file is not remembered.
        if (!LoadFile(dialog.FileName)) return;
        Options.LastFilePath = dialog.FileName;
        Options.Save();
    }

    /// <summary>
    /// Returns false after a warning when MeasureImporter throws InvalidDataException; other
    /// exceptions go to the caller.
    /// </summary>
    private bool LoadFile(string path)
    {
        MeasureImportData data;
        try
        {
            data = MeasureImporter.Read(path);
        }
        catch (InvalidDataException ex)
        {
            CenteredMessage.Show(ex.Message, "積算ヘルパーから追加", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Cleared only after a successful read, so a failed file leaves the previous rows in
        // place.
        _grid.Rows.Clear();
        foreach (var r in data.Rows)
        {
            // Each row starts unchecked, and Tag keeps the source row that CheckedRows returns.
            var i = _grid.Rows.Add(false, r.Trade, r.Category, r.Name, r.Spec, r.Unit, r.Quantity, r.Price, r.Memo);
            _grid.Rows[i].Tag = r;
        }
        // Falls back to the file name when ProjectName is empty, e.g. "sample.mhp" followed by two
        // spaces and UpdatedAt.
        _file.Text = $"{(data.ProjectName.Length > 0 ? data.ProjectName : Path.GetFileName(path))}  {data.UpdatedAt}";
        // Applies the hide rule to the new rows and notifies the host.
        RefreshOptions();
        return true;
    }

    /// <summary>表示中の行すべてにチェックを付ける。</summary>
    public void SelectAllRows()
    {
        // Hidden rows keep whatever check value they had.
        foreach (DataGridViewRow r in _grid.Rows)
            if (r.Visible) r.Cells[0].Value = true;
    }

    /// <summary>設定 (材料未設定の行を出すか) を表示へ反映する。</summary>
    public void RefreshOptions()
    {
        // A row holding the current cell cannot be made invisible, so the current cell is cleared
        // before rows are hidden.
        _grid.CurrentCell = null;
        foreach (DataGridViewRow r in _grid.Rows)
            r.Visible = Options.ShowUnassigned || !((MeasureRow)r.Tag).IsUnassigned;
        // Also raised after every file load, since LoadFile calls this method.
        OptionsChanged?.Invoke();
    }
}
