/*
 * Handles the output tab's file exports and the copy of the whole estimate to the clipboard. Each
 * export runs its steps in a fixed order: a license check where one is required, then a check that
 * a report or an open estimate exists, then an options dialog where the exporter takes options,
 * then a save-path prompt. Cancelling at any step returns without writing anything. The actual
 * write runs inside RunExport, which shows a wait cursor and reports either success or the
 * exception message. CurrentRootOrWarn and AskSavePath are the shared helpers; the root they find,
 * or the report's estimate name, supplies the default file name.
 */
using EstimationHelper.Data;
using EstimationHelper.Forms;
using EstimationHelper.Licensing;
using EstimationHelper.Models;
using EstimationHelper.Reports;

namespace EstimationHelper;

// 出力タブのファイル出力(Excel・ひな型・CSV・BCS CSV・見積の書き出し)と、全体をコピー
public partial class MainForm
{
    private void ExportExcel()
    {
        // The report is built before the options dialog opens, so a null result stops the export
        // early and its EstimateName can seed the file name.
        var data = BuildReportOrWarn();
        if (data == null) return;
        // The saved options seed the dialog. dlg.Result is read inside the lambda, which RunExport
        // calls synchronously while dlg is still in scope.
        using var dlg = new ExcelExportOptionsForm(ExcelExportOptions.Load());
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var path = AskSavePath("Excel ブック (*.xlsx)|*.xlsx", data.EstimateName, ".xlsx");
        if (path != null) RunExport(path, () => ExcelExporter.Export(data, dlg.Result, path));
    }

    private void ExportExcelWithTemplate()
    {
        // Unlike the plain Excel export, the template export needs a full license; a false result
        // stops before any report is built.
        if (!LicenseService.RequireFull(this, "Excel(ひな型)")) return;
        var data = BuildReportOrWarn();
        if (data == null) return;
        using var dlg = new ExcelTemplateForm(ExcelTemplateSettings.Load());
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var path = AskSavePath("Excel ブック (*.xlsx)|*.xlsx", data.EstimateName, ".xlsx");
        if (path != null) RunExport(path, () => ExcelTemplateExporter.Export(data, dlg.Result, path));
    }

    private void ExportCsv()
    {
        if (!LicenseService.RequireFull(this, "CSV出力")) return;
        if (CurrentRootOrWarn() is not { } root) return;
        using var dlg = new CsvExportOptionsForm(CsvExportOptions.Load());
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var path = AskSavePath("CSV ファイル (*.csv)|*.csv", root.Name, ".csv");
        // This writes _allNodes, the nodes already loaded in memory; root serves only as the
        // open-estimate check and as the default file name.
        if (path != null) RunExport(path, () => CsvExporter.Export(_allNodes, dlg.Result, path));
    }

    private void ExportBcsCsv()
    {
        if (!LicenseService.RequireFull(this, "BCS CSV出力")) return;
        if (CurrentRootOrWarn() is not { } root) return;
        var path = AskSavePath("CSV ファイル (*.csv)|*.csv", root.Name + "_BCS", ".csv");
        // "_BCS" is added to the default name, so a root named "A" suggests "A_BCS.csv". The rows
        // come from the repository's subtree of root.Id, not from _allNodes.
        if (path != null) RunExport(path, () => BcsCsv.Write(_repo.GetSubtreeOf(root.Id), root.Id, path));
    }

    private void ExportEstimate()
    {
        if (!LicenseService.RequireFull(this, "見積の書き出し")) return;
        if (CurrentRootOrWarn() is not { } root) return;
        var path = AskSavePath("見積ファイル (*.u1est)|*.u1est", root.Name, ".u1est");
        // The package is built inside the lambda, so a failure while building it is reported by
        // RunExport in the same way as a write failure.
        if (path != null)
            RunExport(path, () => EstimatePackageService.Write(EstimatePackageService.BuildPackage(root.Id), path));
    }

    private void CopyWholeEstimateToClipboard()
    {
        if (CurrentRootOrWarn() == null) return;
        try
        {
            // Clipboard access can throw, for example while another process holds the clipboard;
            // the catch turns that into a message box.
            Clipboard.SetText(CsvExporter.ClipboardText(_allNodes));
            _statusLabel.Text = "見積全体をクリップボードにコピーしました。Excel に貼り付けられます。";
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"クリップボードにコピーできませんでした。\n{ex.Message}", "エラー",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>開いている見積のルート行。無ければ知らせて null</summary>
    private EstimateNode? CurrentRootOrWarn()
    {
        // Root is null when no estimate id is set or when the id is not among the repository's
        // roots.
        var root = _currentEstimateId is long id ? _repo.GetRoots().FirstOrDefault(r => r.Id == id) : null;
        if (root == null)
            CenteredMessage.Show("見積が開かれていません。見積を開いてから実行してください。", "見積なし",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        return root;
    }

    private string? AskSavePath(string filter, string name, string extension)
    {
        // Each invalid file-name character becomes '_' and the result is trimmed, so "A/B "
        // becomes "A_B". An empty result falls back to "見積", so the dialog never proposes a bare
        // extension.
        var safe = string.Concat((name ?? string.Empty).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim();
        using var dlg = new SaveFileDialog
        {
            Filter = filter,
            FileName = (safe.Length == 0 ? "見積" : safe) + extension,
            OverwritePrompt = true,
        };
        // A null return means the user cancelled; every caller then skips the export.
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>出力を実行し、結果(またはエラーの内容)を知らせる</summary>
    private void RunExport(string path, Action export)
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            export();
            _statusLabel.Text = "出力しました: " + path;
            CenteredMessage.Show($"出力しました。\n{path}", "出力", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"出力できませんでした。\n{ex.Message}", "出力エラー",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The cursor is reset in finally, so it is restored after both success and failure.
            Cursor = Cursors.Default;
        }
    }
}
