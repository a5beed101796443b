/*
 * Previews a PDF by running the external pdftoppm tool, which writes one PNG per page next to the
 * PDF, and showing the PNGs as picture boxes. The combo index picks the editor: 0 for the estimate
 * and 1 for the budget. Changing the kind, or finishing a cover or page-setup edit, calls
 * Regenerate. Regenerate gets a new PDF path from that editor, deletes the old page images and the
 * old PDF, and shows the new pages. Closing the form deletes the last PDF and its images, and Save
 * copies the current PDF elsewhere.
 */
using System.ComponentModel;
using System.Diagnostics;
using EstimationHelper.Reports;

namespace EstimationHelper;

/// <summary>
/// 印刷プレビュー。PDF の各ページを pdftoppm で画像にして並べる。見積書 / 実行予算書の切り替え、
/// 表紙・ページ設定の編集と作り直し、PDF の保存ができる。
/// </summary>
public sealed class EstimatePrintPreviewForm : Form
{
    /// <summary>プレビューから表紙・ページ設定を編集し、PDF を作り直す相手。</summary>
    public interface IEditor
    {
        /// <summary>
        /// Returning true tells the preview that something changed and the PDF should be rebuilt.
        /// </summary>
        bool EditCover(IWin32Window owner);
        bool EditPageSettings(IWin32Window owner);
        /// <summary>
        /// Returns the path of a new PDF. The preview then takes charge of that file and deletes it
        /// when replaced or on close.
        /// </summary>
        string RegeneratePdf();
    }

    private readonly IEditor[] _editors;
    private readonly ComboBox _cboKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly FlowLayoutPanel _pages = new()
    {
        Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.DimGray,
    };
    private readonly Label _lblInfo = new() { AutoSize = true, Margin = new Padding(12, 8, 3, 3) };
    private string _pdfPath;

    public EstimatePrintPreviewForm(string pdfPath, IEditor estimateEditor, IEditor budgetEditor)
    {
        _pdfPath = pdfPath;
        // The order must match the combo items added below, because Editor indexes this array by
        // SelectedIndex.
        _editors = new[] { estimateEditor, budgetEditor };
        Text = "印刷プレビュー";
        ClientSize = new Size(960, 720);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9F);
        AppIcon.Apply(this);

        _cboKind.Items.AddRange(new object[] { "見積書", "実行予算書" });
        _cboKind.SelectedIndex = 0;
        // The handler is attached after the initial selection, so building the form does not
        // regenerate the PDF.
        _cboKind.SelectedIndexChanged += (_, _) => Regenerate();

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6), WrapContents = false };
        bar.Controls.Add(_cboKind);
        bar.Controls.Add(DialogKit.Button("表紙", () => { if (Editor.EditCover(this)) Regenerate(); }));
        bar.Controls.Add(DialogKit.Button("ページ設定", () => { if (Editor.EditPageSettings(this)) Regenerate(); }));
        bar.Controls.Add(DialogKit.Button("保存", SavePdf));
        bar.Controls.Add(DialogKit.Button("閉じる", Close));
        bar.Controls.Add(_lblInfo);

        Controls.Add(_pages);
        Controls.Add(bar);
        // Pages are rendered once the form is visible, not in the constructor.
        Shown += (_, _) => ShowPages();
        FormClosed += (_, _) =>
        {
            ClearPages();
            PdfPreviewFile.TryDelete(_pdfPath);
        };
    }

    private IEditor Editor => _editors[_cboKind.SelectedIndex];

    /// <summary>選んでいる帳票で PDF を作り直して表示し直す。</summary>
    private void Regenerate()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            // The new PDF is built before anything is cleared, so if RegeneratePdf throws, the old
            // pages and the old file stay as they are.
            var path = Editor.RegeneratePdf();
            ClearPages();
            PdfPreviewFile.TryDelete(_pdfPath);
            _pdfPath = path;
            ShowPages();
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"PDF を作り直せませんでした。\n{ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Example: C:\tmp\a.pdf becomes C:\tmp\a_page, and pdftoppm appends the page number to write
    /// a_page-1.png, a_page-2.png and so on.
    /// </summary>
    private string PagePrefix => Path.ChangeExtension(_pdfPath, null) + "_page";

    /// <summary>PDF のページを pdftoppm で PNG にして並べる。</summary>
    private void ShowPages()
    {
        try
        {
            // Renders at 72 dpi, so one inch of page becomes 72 pixels. The call blocks until
            // pdftoppm exits.
            using var p = Process.Start(new ProcessStartInfo("pdftoppm", $"-png -r 72 \"{_pdfPath}\" \"{PagePrefix}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            p.WaitForExit();
        }
        catch (Win32Exception)
        {
            _pages.Controls.Add(new Label
            {
                AutoSize = true, ForeColor = Color.White, Margin = new Padding(16),
                Text = $"ページの画像を作れませんでした（pdftoppm が見つかりません）。\nPDF はここにあります:\n{_pdfPath}",
            });
            return;
        }

        foreach (var file in PageFiles())
        {
            Bitmap page;
            // Copies the image into a new bitmap so the PNG file is released and ClearPages can
            // delete it.
            using (var img = Image.FromFile(file)) page = new Bitmap(img);
            _pages.Controls.Add(new PictureBox { Image = page, Size = page.Size, Margin = new Padding(16, 12, 16, 4) });
        }
        _lblInfo.Text = $"{_pages.Controls.Count} ページ";
    }

    private IEnumerable<string> PageFiles()
    {
        var dir = Path.GetDirectoryName(PagePrefix)!;
        // Sorts by length first, so a_page-9.png comes before a_page-10.png, where a plain ordinal
        // sort would put -10 first.
        return Directory.GetFiles(dir, Path.GetFileName(PagePrefix) + "-*.png").OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal);
    }

    /// <summary>表示中のページを片付け、PNG を消す。</summary>
    private void ClearPages()
    {
        // Iterates over a copy, because disposing a control removes it from _pages.Controls.
        foreach (var c in _pages.Controls.Cast<Control>().ToList())
        {
            (c as PictureBox)?.Image?.Dispose();
            c.Dispose();
        }
        foreach (var file in PageFiles())
        {
            // A file that cannot be deleted is skipped, so the rest of the cleanup still runs.
            try { File.Delete(file); } catch (IOException) { }
        }
    }

    private void SavePdf()
    {
        // The suggested file name is the chosen kind, such as 見積書.pdf.
        using var dlg = new SaveFileDialog { Filter = "PDF ファイル (*.pdf)|*.pdf", FileName = _cboKind.Text + ".pdf" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Overwrites an existing file at the chosen path.
            File.Copy(_pdfPath, dlg.FileName, true);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"PDF を保存できませんでした。\n{ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
