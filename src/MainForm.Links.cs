/*
 * Lets the user mark a grid row as the source for a later link paste, and lists the estimate's
 * links so the user can jump to one.
 */
using EstimationHelper.Data;

namespace EstimationHelper;

public partial class MainForm
{
    /// <summary>選択中の明細行を、リンク先として貼り付けるときのリンク元に指定する。</summary>
    private void CopyRowAsLinkSource()
    {
        var current = CurrentGridNode();
        if (current is null)
        {
            _statusLabel.Text = "リンク元にする明細行を選択してください。";
            return;
        }
        // A rejected row leaves any earlier source id unchanged.
        if (!LinkService.CanBeSource(current, out var reason))
        {
            _statusLabel.Text = "リンク元にできません: " + reason;
            return;
        }
        // Only the row id is kept, not the node.
        _linkSourceClipboardId = current.Id;
        _statusLabel.Text = $"リンク元としてコピー: {FlattenLine(current.Name)} — リンク先の行で「リンク先として貼り付け」";
    }

    /// <summary>見積の中のリンクを一覧で見せ、選んだ行へ移動する。</summary>
    private void OpenLinkList()
    {
        // Does nothing when no estimate is open.
        if (_currentEstimateId is null) return;
        using var dialog = new LinkListForm(_allNodes);
        dialog.ShowDialog(this);
        // JumpToId is set only when the user picked a row in the dialog.
        if (dialog.JumpToId is { } id) JumpToRow(id);
    }
}
