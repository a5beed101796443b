/*
 * Shows a small modeless "processing" window with a marquee bar while a delegate runs on the
 * calling UI thread, then closes the window and returns the delegate's result. Only Run creates
 * it, and the work blocks the message loop until it finishes.
 */
namespace EstimationHelper;

/// <summary>時間のかかる処理の間だけ出す「処理中」の小窓。</summary>
public sealed class ProgressDialog : Form
{
    private ProgressDialog(string message)
    {
        Text = "処理中";
        ClientSize = new Size(360, 90);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = false;
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Controls.Add(new ProgressBar { Dock = DockStyle.Bottom, Height = 16, Style = ProgressBarStyle.Marquee });
    }

    /// <summary>
    /// <paramref name="message"/> を出した小窓を表示したまま <paramref name="work"/> を UI スレッドで実行し、結果を返す。
    /// 例外はそのまま呼び出し元へ。
    /// </summary>
    public static T Run<T>(IWin32Window owner, string message, Func<T> work)
    {
        using var dlg = new ProgressDialog(message);
        // Centered over the owner when it is a Form; otherwise the CenterScreen position set in
        // the constructor applies.
        if (Control.FromHandle(owner.Handle) is Form parent)
        {
            dlg.StartPosition = FormStartPosition.Manual;
            dlg.Location = new Point(parent.Left + (parent.Width - dlg.Width) / 2, parent.Top + (parent.Height - dlg.Height) / 2);
        }
        dlg.Show(owner);
        // Painting and pumping messages before the work starts lets the window appear drawn; the
        // blocked message loop would otherwise leave it blank.
        dlg.Refresh();
        Application.DoEvents();
        var cursor = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            return work();
        }
        finally
        {
            Cursor.Current = cursor;
            dlg.Close();
        }
    }
}
