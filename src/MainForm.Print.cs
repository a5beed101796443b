using System.Text.Json;
using EstimationHelper.Data;
using EstimationHelper.Models;
using EstimationHelper.Reports;
using Krypton.Toolkit;
using QuestPDF.Fluent;

namespace EstimationHelper;

// 出力タブの印刷（プレビュー・PDF出力・表紙情報・ページ設定・表紙レイアウト）
public partial class MainForm : KryptonForm
{
    /// <summary>表紙レイアウト画面のグリッド設定の保存キー（app_settings）。</summary>
    private const string CoverGridKey = "cover.grid";

    /// <summary>いまの見積の帳票データ。見積が開かれていない・作れないときは知らせて null。</summary>
    private EstimateReportData? BuildReportOrWarn()
    {
        if (CurrentRootOrWarn() is not { } root) return null;
        try
        {
            return EstimateReportBuilder.Build(_repo, root.Id);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"帳票のデータを作れませんでした。\n{ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    private void ShowPrintPreview()
    {
        if (BuildReportOrWarn() is not { } report) return;
        string path;
        try
        {
            path = PdfPreviewFile.Create(report, ReportKind.Estimate);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"プレビューの PDF を作れませんでした。\n{ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Two editors are passed so the preview can regenerate either the estimate or the budget
        // PDF.
        using var form = new EstimatePrintPreviewForm(path, new PreviewEditor(this), new PreviewEditor(this, ReportKind.Budget));
        form.ShowDialog(this);
    }

    private void ExportPdf()
    {
        if (BuildReportOrWarn() is not { } data) return;
        // A blank or whitespace-only estimate name falls back to a fixed default file name.
        var path = AskSavePath("PDF ファイル (*.pdf)|*.pdf", string.IsNullOrWhiteSpace(data.EstimateName) ? "見積書" : data.EstimateName, ".pdf");
        if (path is null) return;
        try
        {
            new EstimatePdfDocument(data).GeneratePdf(path);
            // The bookmarks are applied to the file already written at path, so this has to run
            // after GeneratePdf.
            PdfBookmarkWriter.TryAddBookmarks(path, data);
            _statusLabel.Text = "PDF を出力しました: " + path;
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"PDF を出力できませんでした。\n{ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenCoverEditor()
    {
        // The preview opens only when the cover was saved and the user asked to preview
        // afterwards.
        if (EditCover(this, out var openPreview, showPreviewButton: true) && openPreview) ShowPrintPreview();
    }

    /// <summary>いまの見積の表紙情報を編集して保存する。保存したら true（openPreview は「保存後プレビュー」）。</summary>
    private bool EditCover(IWin32Window owner, out bool openPreview, bool showPreviewButton = false)
    {
        // The out value must be set before any early return.
        openPreview = false;
        if (CurrentRootOrWarn() is not { } root) return false;
        using var dlg = new EstimateCoverForm(root, new CustomerRepository().GetAll(), EstimateSelectorForm.EditCustomerMaster, showPreviewButton);
        // OK with a null Result is treated the same as a cancel.
        if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Result is null) return false;
        try
        {
            _repo.Update(dlg.Result);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"表紙情報を保存できませんでした。\n{ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // Reloading shows the updated root fields in the tree while keeping the selection.
        ReloadTree(_selectedNodeId);
        openPreview = dlg.OpenPreviewRequested;
        return true;
    }

    private void OpenPageSettings()
    {
        EditPageSettings(this, out _);
    }

    /// <summary>いまの見積のページ設定を編集して保存する。保存したら true。</summary>
    private bool EditPageSettings(IWin32Window owner, out PageSettings? saved)
    {
        // This stays null when there is no estimate or the dialog is cancelled.
        saved = null;
        if (CurrentRootOrWarn() is not { } root) return false;
        var repo = new PageSettingsRepository();
        using var dlg = new PageSettingsForm(repo.GetOrDefault(root.Id));
        if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
        repo.Save(dlg.Result);
        saved = dlg.Result;
        // Rows per page may have changed, so the value is refreshed and the grid is repainted.
        RefreshCurrentRowsPerPage();
        _grid.Invalidate();
        return true;
    }

    private void OpenCoverLayout()
    {
        var layout = EstimateReportBuilder.LoadCoverLayout();
        // A missing or unreadable stored grid falls back to new settings, and both cases are
        // normalized before the dialog sees them.
        var grid = ReadJsonSetting<CoverGridSettings>(CoverGridKey) ?? new CoverGridSettings();
        grid.Normalize();
        using var dlg = new CoverLayoutForm(layout, grid);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The layout and the grid are stored under separate keys.
        AppSettings.SetString(EstimateReportBuilder.CoverLayoutKey, JsonSerializer.Serialize(dlg.Result));
        AppSettings.SetString(CoverGridKey, JsonSerializer.Serialize(dlg.Grid));
        _statusLabel.Text = "表紙レイアウトを保存しました。";
    }

    /// <summary>app_settings の JSON を読む。無い・壊れているときは null。</summary>
    private static T? ReadJsonSetting<T>(string key) where T : class
    {
        try
        {
            var json = AppSettings.GetString(key);
            // Whitespace counts as absent. Only JsonException is caught, so any other failure
            // still propagates.
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json!);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
