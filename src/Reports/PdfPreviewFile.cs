/*
 * Builds a uniquely named preview PDF in a temp subfolder. It first deletes PDFs there that are
 * older than a day, then renders the estimate or budget document, then tries to add bookmarks.
 * TryDelete lets the caller remove the file afterwards.
 */
using System;
using System.IO;
using QuestPDF.Fluent;

namespace EstimationHelper.Reports;

/// <summary>
/// PDFプレビュー画面表示用の一時PDFファイルを作成して返す。
/// 保存先は %TEMP%/EstimationHelper/preview/。
/// </summary>
public static class PdfPreviewFile
{
    private static string PreviewDirectory => Path.Combine(Path.GetTempPath(), "EstimationHelper", "preview");

    /// <summary>
    /// 帳票の種類に応じたPDFを一時フォルダへ生成し、しおりを付けてパスを返す。
    /// </summary>
    public static string Create(EstimateReportData data, ReportKind kind = ReportKind.Estimate)
    {
        var dir = PreviewDirectory;
        Directory.CreateDirectory(dir);
        PurgeOld(dir);

        var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        var baseName = kind == ReportKind.Budget ? "実行予算書" : "見積書";
        var namePart = SafeFileName(string.IsNullOrWhiteSpace(data.EstimateName) ? baseName : data.EstimateName);
        // The six hex characters stop two files with the same name, created within the same
        // second, from colliding.
        var suffix = Guid.NewGuid().ToString("N")[..6];
        var path = Path.Combine(dir, $"{namePart}_{stamp}_{suffix}.pdf");

        if (kind == ReportKind.Budget) new BudgetPdfDocument(data).GeneratePdf(path);
        else new EstimatePdfDocument(data).GeneratePdf(path);
        // しおりの付与に失敗してもPDFはそのまま使う。
        PdfBookmarkWriter.TryAddBookmarks(path, data, kind);
        return path;
    }

    /// <summary>一時PDFを削除する。削除できない場合は無視する。</summary>
    public static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Only IOException and UnauthorizedAccessException are swallowed; other exceptions still
        // reach the caller.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>1日以上前の一時PDFを削除する。</summary>
    private static void PurgeOld(string dir)
    {
        try
        {
            // Age is judged by last write time, so a file written 25 hours ago is removed while
            // one from 23 hours ago stays.
            var cutoff = DateTime.Now.AddDays(-1);
            foreach (var file in Directory.EnumerateFiles(dir, "*.pdf"))
            {
                try { if (File.GetLastWriteTime(file) < cutoff) File.Delete(file); }
                catch { }
            }
        }
        catch { }
    }

    private static string SafeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Invalid characters become underscores, and names longer than 60 characters are cut to
        // their first 60.
        return name.Length > 60 ? name[..60] : name;
    }
}
