/*
 * Lets the user choose a copy target from the known data files. The file currently open is left
 * out of the list and is also rejected when picked through Browse. The OK button is enabled only
 * while a row is selected, and SelectedPath reads the selected string straight from the list. A
 * browsed file is checked with BackupService.Inspect, registered, and then selected in the
 * reloaded list.
 */
using EstimationHelper.Data;

namespace EstimationHelper;

/// <summary>見積のコピー先のデータファイルを、使ったことのあるファイルの一覧か「参照...」で選ぶ。</summary>
public sealed class DatabaseCopyTargetDialog : Form
{
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    /// <summary>
    /// Starts disabled because the list has no selection yet. The SelectedIndexChanged handler
    /// enables it.
    /// </summary>
    private readonly Button _ok = new() { Text = "コピー先にする", DialogResult = DialogResult.OK, Enabled = false };

    /// <summary>選んだコピー先のファイル。</summary>
    public string? SelectedPath => _list.SelectedItem as string;

    public DatabaseCopyTargetDialog(string estimateName)
    {
        Text = "他のデータベースへコピー";
        ClientSize = new Size(640, 320);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        AppIcon.Apply(this);

        var caption = new Label { Text = $"「{estimateName}」のコピー先のデータファイルを選んでください。", Dock = DockStyle.Top, Height = 30, Padding = new Padding(6, 8, 6, 0) };
        var browse = new Button { Text = "参照...", Width = 100, Height = 32 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel };
        var buttons = PaneLayout.BottomButtons(_ok, cancel);
        buttons.Controls.Add(browse);
        browse.Click += (_, _) => Browse();
        _list.SelectedIndexChanged += (_, _) => _ok.Enabled = _list.SelectedItem != null;
        // Setting DialogResult on a modal form closes it, so double-clicking a row accepts it like
        // OK.
        _list.DoubleClick += (_, _) => { if (_list.SelectedItem != null) DialogResult = DialogResult.OK; };

        Controls.Add(_list);
        Controls.Add(caption);
        Controls.Add(buttons);
        AcceptButton = _ok;
        CancelButton = cancel;
        Reload(null);
    }

    private void Reload(string? select)
    {
        _list.Items.Clear();
        // Filtering here keeps the open file out of the list even when the registry contains it.
        foreach (var path in DatabaseRegistry.GetKnown().Where(p => !DatabaseRegistry.IsSame(p, Database.CurrentPath)))
        {
            _list.Items.Add(path);
            // Reselects the file just added, so the user can press OK right away.
            if (select != null && DatabaseRegistry.IsSame(path, select)) _list.SelectedIndex = _list.Items.Count - 1;
        }
    }

    private void Browse()
    {
        using var dlg = new OpenFileDialog { Filter = "見積データ (*.db)|*.db|すべてのファイル (*.*)|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (DatabaseRegistry.IsSame(dlg.FileName, Database.CurrentPath))
        {
            CenteredMessage.Show("いま開いているデータファイルです。別のファイルを選んでください。", "参照", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Inspect throws for a file that cannot be used. Its message is shown, and the file is
        // neither registered nor listed.
        try { BackupService.Inspect(dlg.FileName); }
        catch (Exception ex) { CenteredMessage.Show(ex.Message, "コピー先にできません", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        DatabaseRegistry.Add(dlg.FileName);
        Reload(dlg.FileName);
    }
}
