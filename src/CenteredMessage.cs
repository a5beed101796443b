/*
 * Shows a message box owned by the active form when there is one, otherwise a message box with no
 * owner.
 */
namespace EstimationHelper.Forms;

/// <summary>
/// 前面のフォームを親にしてメッセージを出す（MessageBox.Show と同じ引数）。
/// </summary>
public static class CenteredMessage
{
    public static DialogResult Show(string text, string caption = "",
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        var owner = Form.ActiveForm;
        // A disposed or hidden active form cannot own the box, so the overload without an owner is
        // used instead.
        return owner is { IsDisposed: false, Visible: true }
            ? MessageBox.Show(owner, text, caption, buttons, icon, defaultButton)
            : MessageBox.Show(text, caption, buttons, icon, defaultButton);
    }
}
