/*
 * Compares the open estimate with another one the user chooses. The current estimate's subtree is
 * loaded once in the constructor. Choosing an estimate in the combo box loads its subtree and
 * passes both subtrees to EstimateCompareService.Compare. The result is listed one row per
 * difference, coloured by kind, with counts in the summary line.
 */
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>
/// いま開いている見積と、選んだ別の見積を比べ、追加・削除・変更された行を位置ごとに一覧する。
/// </summary>
public sealed class EstimateCompareForm : Form
{
    private readonly NodeRepository _repo;
    private readonly List<EstimateNode> _current;
    private readonly ComboBox _other = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
    private readonly Label _summary = new() { Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(6, 6, 6, 0) };

    public EstimateCompareForm(NodeRepository repo, long currentId)
    {
        _repo = repo;
        _current = repo.GetSubtreeOf(currentId);
        // First throws if the loaded subtree does not contain the node with currentId.
        Text = $"見積を比較 — {_current.First(n => n.Id == currentId).Name}";
        ClientSize = new Size(1000, 560);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        AppIcon.Apply(this);

        _list.Columns.Add("違い", 70);
        _list.Columns.Add("位置", 380);
        _list.Columns.Add("内容（この見積 → 比較先）", 520);
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 8, 6, 0) };
        top.Controls.Add(new Label { Text = "比較先の見積:", AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
        top.Controls.Add(_other);
        // Leaves the current estimate out, so it cannot be compared with itself.
        foreach (var r in repo.GetRoots().Where(r => r.Id != currentId))
            _other.Items.Add(new Choice(r));
        _other.SelectedIndexChanged += (_, _) => { if (_other.SelectedItem is Choice c) Fill(c.Root.Id); };

        var close = new Button { Text = "閉じる", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 46, Padding = new Padding(8) };
        buttons.Controls.Add(close);
        Controls.Add(_list);
        Controls.Add(top);
        Controls.Add(_summary);
        Controls.Add(buttons);
        CancelButton = close;
        // The handler is already attached, so this selection triggers the first Fill. With no
        // other estimates the list and the summary stay empty.
        if (_other.Items.Count > 0) _other.SelectedIndex = 0;
    }

    private void Fill(long otherId)
    {
        var diffs = EstimateCompareService.Compare(_current, _repo.GetSubtreeOf(otherId));
        // Suspends repainting while the rows are replaced.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var d in diffs)
        {
            // Every kind other than Added and Removed is shown as a change.
            var (label, color) = d.Kind switch
            {
                DiffKind.Added => ("追加", Color.FromArgb(0, 120, 0)),
                DiffKind.Removed => ("削除", Color.FromArgb(190, 30, 30)),
                _ => ("変更", Color.FromArgb(20, 70, 170)),
            };
            _list.Items.Add(new ListViewItem([label, d.Path, d.Detail]) { ForeColor = color });
        }
        _list.EndUpdate();
        // Example: one Added and two Changed diffs give "追加 1 行、削除 0 行、変更 2 行".
        _summary.Text = diffs.Count == 0
            ? "違いはありません。"
            : $"追加 {diffs.Count(d => d.Kind == DiffKind.Added)} 行、削除 {diffs.Count(d => d.Kind == DiffKind.Removed)} 行、変更 {diffs.Count(d => d.Kind == DiffKind.Changed)} 行";
    }

    private sealed record Choice(EstimateNode Root)
    {
        /// <summary>
        /// Shows the estimate id before the name only when the id is present.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Root.EstimateId) ? Root.Name : $"{Root.EstimateId}  {Root.Name}";
    }
}
