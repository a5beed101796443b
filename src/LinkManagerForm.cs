/*
 * Shows the link of one estimate row and lets the user change its linked fields, remove the link,
 * or jump to the row on the other side. The constructor picks a header text and then calls Fill.
 * Fill turns each (target, source) pair from Pairs into a list item and stores that tuple in the
 * item's Tag. ChangeFields and Unlink both end in Save. Save writes to the repository first, and
 * only when that succeeds does it copy the change onto the node object and refill the list. A
 * caller reads Changed and JumpToId after the dialog closes.
 */
using EstimationHelper.Data;
using EstimationHelper.Forms;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>
/// 1 行のリンクの設定。リンク先の行ならそのリンク元を、リンク元の行ならリンク先の一覧を出し、
/// リンク項目の変更・リンク解除・その行への移動ができる。
/// </summary>
public sealed class LinkManagerForm : Form
{
    private readonly NodeRepository _repo;
    private readonly EstimateNode _node;
    private readonly List<EstimateNode> _allNodes;
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
    };

    /// <summary>何かを保存したとき true。</summary>
    public bool Changed { get; private set; }

    /// <summary>「行へ移動」で閉じたときの移動先の行。</summary>
    public long? JumpToId { get; private set; }

    public LinkManagerForm(NodeRepository repo, EstimateNode node, List<EstimateNode> allNodes)
    {
        _repo = repo;
        _node = node;
        _allNodes = allNodes;
        Text = "リンクの設定";
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(720, 360);

        // The first, unnamed column shows whether the other row is the source or a target. The
        // second shows that row's path, and the third shows the linked fields.
        _list.Columns.Add("", 80);
        _list.Columns.Add("行", 420);
        _list.Columns.Add("リンク項目", 200);
        // Double-clicking an item does the same as the 「行へ移動」 button.
        _list.DoubleClick += (_, _) => Jump();

        var change = new Button { Text = "リンク項目の変更...", AutoSize = true };
        var unlink = new Button { Text = "リンク解除", AutoSize = true };
        var jump = new Button { Text = "行へ移動", AutoSize = true };
        // Close carries DialogResult.Cancel and is the CancelButton, so Escape also closes. The
        // caller learns what happened from Changed and JumpToId, not from the dialog result.
        var close = new Button { Text = "閉じる", AutoSize = true, DialogResult = DialogResult.Cancel };
        change.Click += (_, _) => ChangeFields();
        unlink.Click += (_, _) => Unlink();
        jump.Click += (_, _) => Jump();
        CancelButton = close;

        // IsLinkTarget is tested first, so a target row is shown as a target whatever else links
        // to it. Pairs uses the same order.
        var header = node.IsLinkTarget ? "この行はリンク先です。リンク元:"
            : LinkService.IsSource(node.Id, allNodes) ? "この行はリンク元です。リンク先:"
            : "この行にリンクはありません。「この行をリンク元としてコピー」→「リンク先として貼り付け」で設定します。";
        Controls.Add(_list);
        Controls.Add(new Label
        {
            Text = "行: " + NodePathFormatter.PathOf(node, allNodes) + "\n" + header,
            Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 6, 8, 0),
        });
        // With RightToLeft flow the first control added sits at the far right, so the buttons read
        // change, unlink, jump, close from left to right.
        Controls.Add(new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8),
            Controls = { close, jump, unlink, change },
        });
        // Fill selects the first item, so the buttons work without a click.
        Fill();
    }

    /// <summary>一覧の各行の (リンク先, リンク元) の組。</summary>
    private IEnumerable<(EstimateNode Target, EstimateNode Source)> Pairs()
    {
        // A target row gives at most one pair, with the row itself as target. If its LinkSourceId
        // matches no node in _allNodes, the list is empty. A source row gives one pair per node
        // from TargetsOf, with itself as source.
        if (_node.IsLinkTarget)
        {
            var source = _allNodes.FirstOrDefault(n => n.Id == _node.LinkSourceId);
            return source is null ? [] : [(_node, source)];
        }
        return LinkService.TargetsOf(_node.Id, _allNodes).Select(t => (t, _node));
    }

    private void Fill()
    {
        _list.Items.Clear();
        foreach (var (target, source) in Pairs())
        {
            // other is the row opposite _node: the source when _node is the target, otherwise that
            // pair's target. The reference test works because Pairs puts the _node instance itself
            // into the tuple.
            var other = ReferenceEquals(target, _node) ? source : target;
            var item = new ListViewItem(ReferenceEquals(other, source) ? "リンク元" : "リンク先") { Tag = (target, source) };
            item.SubItems.Add(NodePathFormatter.PathOf(other, _allNodes));
            // The fields column always shows the target's LinkFields, because both ChangeFields
            // and Save read and write the fields on the target.
            item.SubItems.Add(LinkFieldCatalog.Describe(target.LinkFields));
            _list.Items.Add(item);
        }
        if (_list.Items.Count > 0) _list.Items[0].Selected = true;
    }

    /// <summary>
    /// Returns null when no item is selected, so every action below returns without doing anything.
    /// </summary>
    private (EstimateNode Target, EstimateNode Source)? Selected()
        => _list.SelectedItems.Count > 0 ? ((EstimateNode, EstimateNode))_list.SelectedItems[0].Tag : null;

    private void ChangeFields()
    {
        if (Selected() is not ({ } target, { } source)) return;
        using var dialog = new LinkFieldsDialog("リンク項目の変更",
            $"リンク元: {NodePathFormatter.PathOf(source, _allNodes)}\nリンク先: {NodePathFormatter.PathOf(target, _allNodes)}", target.LinkFields);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only the fields change; the same source id is written back.
        Save(target, source.Id, dialog.Result);
    }

    private void Unlink()
    {
        if (Selected() is not ({ } target, _)) return;
        if (CenteredMessage.Show("このリンクを解除します。現在の値はそのまま残ります。よろしいですか？", "リンク解除",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;
        // Unlinking writes a null source and LinkFields.None to the target.
        Save(target, null, LinkFields.None);
    }

    private void Save(EstimateNode target, long? sourceId, LinkFields fields)
    {
        // If the repository throws, the message is shown and the node, Changed and the list are
        // left as they were, so the screen still matches what is stored.
        try
        {
            _repo.SetLink(target.Id, sourceId, fields);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show("リンクの保存に失敗しました。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        target.LinkSourceId = sourceId;
        target.LinkFields = fields;
        Changed = true;
        Fill();
    }

    private void Jump()
    {
        if (Selected() is not ({ } target, { } source)) return;
        // Moves to the other side of the link: from a target row to its source, from a source row
        // to the selected target.
        JumpToId = ReferenceEquals(target, _node) ? source.Id : target.Id;
        Close();
    }
}
