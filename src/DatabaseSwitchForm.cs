/*
 * Lists known data files so the user can pick one to switch to, with the open file marked. The
 * open file is always shown, even when the registry does not contain it. Adding or creating a file
 * registers it and reselects it in the list. Removing a file only takes it off the registry list
 * and is refused for the open file. The form reports its choice through SelectedPath and
 * DialogResult.OK, and switching itself is left to the caller.
 */
using EstimationHelper.Data;

namespace EstimationHelper;

/// <summary>
/// データベース接続: 使ったことのあるデータファイルの一覧から切り替え先を選ぶ。
/// いま開いているファイルには印を付ける。
/// </summary>
public sealed class DatabaseSwitchForm : Form
{
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };

    /// <summary>切り替え先のファイル。</summary>
    public string? SelectedPath { get; private set; }

    public DatabaseSwitchForm()
    {
        Text = "データベース接続";
        ClientSize = new Size(640, 320);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        AppIcon.Apply(this);

        var strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        strip.Items.Add(ToolbarIcons.MakeButton("追加...", "db_connect.png", AddExisting));
        strip.Items.Add(ToolbarIcons.MakeButton("新規作成...", "db_new.png", CreateNew));
        strip.Items.Add(ToolbarIcons.MakeButton("一覧から外す", "delete_row.png", RemoveSelected));
        ToolbarIcons.EqualizeButtonWidths(strip);

        var ok = new Button { Text = "切り替え" };
        var cancel = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => SwitchToSelected();
        _list.DoubleClick += (_, _) => SwitchToSelected();

        Controls.Add(_list);
        Controls.Add(strip);
        Controls.Add(PaneLayout.BottomButtons(ok, cancel));
        CancelButton = cancel;
        // Opens with the current file selected.
        Reload(Database.CurrentPath);
    }

    private void Reload(string? select)
    {
        _list.Items.Clear();
        var known = DatabaseRegistry.GetKnown();
        // Inserts the current path at the top when the registry lacks it, so the marked entry
        // always appears.
        if (!known.Any(p => DatabaseRegistry.IsSame(p, Database.CurrentPath))) known.Insert(0, Database.CurrentPath);
        foreach (var path in known)
        {
            _list.Items.Add(new Entry(path, DatabaseRegistry.IsSame(path, Database.CurrentPath)));
            // Selects the row whose path matches, compared with IsSame rather than plain string
            // equality.
            if (select != null && DatabaseRegistry.IsSame(path, select)) _list.SelectedIndex = _list.Items.Count - 1;
        }
    }

    private void AddExisting()
    {
        using var dlg = new OpenFileDialog { Filter = "見積データ (*.db)|*.db|すべてのファイル (*.*)|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try { BackupService.Inspect(dlg.FileName); }
        catch (Exception ex) { CenteredMessage.Show(ex.Message, "追加できません", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        DatabaseRegistry.Add(dlg.FileName);
        Reload(dlg.FileName);
    }

    private void CreateNew()
    {
        using var dlg = new SaveFileDialog { Filter = "見積データ (*.db)|*.db", FileName = "見積データ.db" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The file is registered only after creation succeeds, so a failed create adds nothing to
        // the list.
        try { Database.CreateNew(dlg.FileName); }
        catch (Exception ex) { CenteredMessage.Show("作成できませんでした。\n\n" + ex.Message, "新規作成", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        DatabaseRegistry.Add(dlg.FileName);
        Reload(dlg.FileName);
    }

    private void RemoveSelected()
    {
        // Does nothing when no row is selected.
        if (_list.SelectedItem is not Entry e) return;
        if (e.IsCurrent)
        {
            CenteredMessage.Show("いま開いているデータベースは一覧から外せません。", "一覧から外す", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        DatabaseRegistry.Remove(e.Path);
        Reload(null);
    }

    private void SwitchToSelected()
    {
        if (_list.SelectedItem is not Entry e)
        {
            CenteredMessage.Show("切り替え先を選んでください。", "データベース接続", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The current file can also be chosen, and it is returned like any other. The OK button
        // has no DialogResult, so it is set here before closing.
        SelectedPath = e.Path;
        DialogResult = DialogResult.OK;
        Close();
    }

    private sealed record Entry(string Path, bool IsCurrent)
    {
        /// <summary>
        /// Non-current rows get a full-width space in place of the marker.
        /// </summary>
        public override string ToString() => (IsCurrent ? "▶ (使用中)  " : "　") + Path;
    }
}
