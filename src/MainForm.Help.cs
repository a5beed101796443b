/*
 * Runs the help, licence and data-file menu actions: opening the manual, showing version and
 * licence details, starting a purchase, rebuilding the ribbon after the edition changes, switching
 * databases, and backing up or restoring all data. Database switching, backup and restore each
 * stop early unless LicenseService.RequireFull allows the full edition. Switching and restoring
 * both close the open estimate first and call OpenStartupEstimate afterwards.
 * BackupService.Inspect supplies the figures that DescribeBackup shows before a restore and after
 * a backup.
 */
using System.Diagnostics;
using EstimationHelper.Data;
using EstimationHelper.Licensing;

namespace EstimationHelper;

// ヘルプ・ライセンスとデータファイル (データベース接続・バックアップ・復元)
public partial class MainForm
{
    /// <summary>実行ファイルと同じフォルダに置く操作説明書。</summary>
    private const string ManualFileName = "操作説明書.html";

    /// <summary>
    /// The manual is looked up next to the executable, so a missing file ends with a warning that
    /// shows the path it looked for, and nothing is launched.
    /// </summary>
    private void OpenUserManual()
    {
        var path = Path.Combine(AppContext.BaseDirectory, ManualFileName);
        if (!File.Exists(path))
        {
            CenteredMessage.Show($"操作説明書が見つかりません。\n{path}", "操作説明書", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Linux (Mono) の関連付けは xdg-open が受け持つ
        var opener = Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", $"\"{path}\"")
            : new ProcessStartInfo(path) { UseShellExecute = true };
        // On Unix the quoted path is handed to xdg-open; elsewhere UseShellExecute lets the shell
        // pick the associated viewer. Any launch failure is shown as a warning and is not
        // rethrown.
        try { Process.Start(opener); }
        catch (Exception ex)
        {
            CenteredMessage.Show($"操作説明書を開けませんでした。\n{path}\n\n{ex.Message}", "操作説明書", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ShowAbout()
    {
        var version = typeof(MainForm).Assembly.GetName().Version;
        var lines = new List<string>
        {
            "建築見積ヘルパー",
            $"バージョン {version}",
            "",
            $"使用形態: {LicenseService.EditionName}",
            $"状態: {LicenseService.StatusDetail}",
        };
        // The registration number line appears only when a key store exists and holds a serial.
        if (LicenseService.KeyStore?.Serial is { } serial) lines.Add($"登録番号: No.{serial}");
        lines.Add("");
        lines.Add($"購入ページ: {SiteInfo.PurchaseUrl}");
        lines.Add($"サポート: {SiteInfo.SupportMail}");
        CenteredMessage.Show(string.Join("\n", lines), "バージョン情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void PurchaseFullEdition()
    {
        // An already registered full edition gets a notice and never reaches the purchase flow.
        if (LicenseService.IsFull)
        {
            CenteredMessage.Show("製品版として登録済みです。", "製品版", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        LicenseService.Purchase(this);
    }

    /// <summary>使用形態が変わったら、製品版の印のあるボタンと、製品版だけのパネルを合わせ直す。</summary>
    private void RefreshEdition()
    {
        // The tabs are cleared so that BuildRibbon starts from an empty ribbon; the following
        // calls resync state that depends on the rebuilt ribbon and edition.
        _ribbon.RibbonTabs.Clear();
        BuildRibbon();
        UpdateUndoButton();
        SyncAddTab();
        HideTrialOnlyPages();
    }

    private void OpenDatabaseSwitcher()
    {
        if (!LicenseService.RequireFull(this, "データベース接続")) return;
        using var dlg = new DatabaseSwitchForm();
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SelectedPath is not { } path) return;
        // Choosing the database already in use does nothing, so the open estimate is left as it
        // is.
        if (DatabaseRegistry.IsSame(path, Database.CurrentPath)) return;
        // The estimate is closed before switching. OpenStartupEstimate runs whether or not
        // SwitchTo threw.
        CloseCurrentEstimate();
        try { Database.SwitchTo(path); }
        catch (Exception ex)
        {
            CenteredMessage.Show("切り替えできませんでした。\n\n" + ex.Message, "データベース接続", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        OpenStartupEstimate();
        _statusLabel.Text = $"データベース: {Database.CurrentPath}";
    }

    private void BackupAllData()
    {
        if (!LicenseService.RequireFull(this, "バックアップ")) return;
        using var dlg = new FolderBrowserDialog { Description = "バックアップの保存先フォルダを選んでください。" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Backup returns the zip path, which is inspected again to show its counts. An
            // exception from either call is reported.
            var zip = BackupService.Backup(dlg.SelectedPath);
            CenteredMessage.Show("バックアップしました。\n\n" + DescribeBackup(zip, BackupService.Inspect(zip)), "バックアップ",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("バックアップできませんでした。\n\n" + ex.Message, "バックアップ", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void RestoreAllData()
    {
        if (!LicenseService.RequireFull(this, "復元")) return;
        using var dlg = new OpenFileDialog { Filter = "バックアップ (*.zip;*.db)|*.zip;*.db|すべてのファイル (*.*)|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        BackupInfo info;
        // The chosen file is inspected before any confirmation, so an unreadable file is rejected
        // with no data touched.
        try { info = BackupService.Inspect(dlg.FileName); }
        catch (Exception ex)
        {
            CenteredMessage.Show(ex.Message, "復元", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The second button, Cancel, is the default.
        if (CenteredMessage.Show(DescribeBackup(dlg.FileName, info) + "\n\nいまのデータをこのバックアップの内容に置き換えます。\n(いまのデータは控えを残してから置き換えます) よろしいですか？",
                "復元", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        try
        {
            // Order matters: close the estimate, release all locks, replace the data, then reopen.
            CloseCurrentEstimate();
            LockService.ReleaseAll();
            BackupService.Restore(dlg.FileName);
            OpenStartupEstimate();
            _statusLabel.Text = "バックアップから復元しました。";
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("復元できませんでした。\n\n" + ex.Message, "復元", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// For example, a FileSize of 2560 bytes shows as 2.5 KB, and N0 groups digits, so 12345 shows
    /// as 12,345.
    /// </summary>
    private static string DescribeBackup(string path, BackupInfo info) =>
        $"ファイル: {path}\n見積: {info.EstimateCount:N0} 件 / 行: {info.NodeCount:N0}\n" +
        $"大きさ: {info.FileSize / 1024.0:N1} KB / 日時: {info.FileTime:yyyy/MM/dd HH:mm}";
}
