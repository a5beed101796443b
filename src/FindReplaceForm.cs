/*
 * A modeless find and replace window for the estimate open in the host, which supplies callbacks
 * for the current estimate id, jumping to a row and reloading. Every search rereads the rows from
 * the repository in tree order through Refind, so edits made in the main window are seen. _hits
 * holds the matched row and column pairs, and _pos is the current index into them. ReplaceCurrent
 * changes one match, saves it and moves on. ReplaceAll hands the whole set to FindReplaceService
 * and reports how many were skipped.
 */
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>
/// 開いている見積の行（名称・摘要・備考・実行備考）の文字を検索し、置換する（モードレス）。
/// 見つけた行は本体で選択し、置換はすぐ保存して本体の集計を読み直す。
/// </summary>
public sealed class FindReplaceForm : Form
{
    private const string Title = "検索と置換";
    private readonly NodeRepository _repo;
    /// <summary>
    /// Called on every search, so the window follows whichever estimate is open. Null means no
    /// estimate is open.
    /// </summary>
    private readonly Func<long?> _estimateId;
    private readonly Action<long> _jumpTo;
    private readonly Action _reload;
    private readonly TextBox _txtFind = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtReplace = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 8, 0) };
    private List<EstimateNode> _rows = [];
    private List<(EstimateNode Node, string Column)> _hits = [];
    /// <summary>
    /// -1 means no match is current. FindNext adds one to it, so the first search lands on index 0.
    /// </summary>
    private int _pos = -1;

    public FindReplaceForm(NodeRepository repo, Func<long?> estimateId, Action<long> jumpTo, Action reload)
    {
        _repo = repo;
        _estimateId = estimateId;
        _jumpTo = jumpTo;
        _reload = reload;
        Text = Title;
        ClientSize = new Size(460, 150);
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10, 10, 10, 0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (label, box) in new[] { ("検索する文字列:", _txtFind), ("置換後の文字列:", _txtReplace) })
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill });
            layout.Controls.Add(box);
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(8, 4, 8, 4) };
        Button Add(string text, Action action)
        {
            var b = new Button { Text = text, Width = 100, Height = 30 };
            b.Click += (_, _) => action();
            buttons.Controls.Add(b);
            return b;
        }
        // The button panel flows right to left, so 閉じる ends up rightmost and 検索, added last, ends
        // up leftmost.
        Add("閉じる", Close);
        Add("すべて置換", ReplaceAll);
        Add("置換", ReplaceCurrent);
        // Enter runs 検索.
        AcceptButton = Add("検索", FindNext);
        // Changing the search text makes the next search start again from the first match.
        _txtFind.TextChanged += (_, _) => _pos = -1;

        Controls.Add(layout);
        Controls.Add(_status);
        Controls.Add(buttons);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the window even though it is modeless.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>見積の行を読み直して、ツリーの順に並べたもの。見積が開かれていなければ空。</summary>
    private List<EstimateNode> Rows()
        => _estimateId() is { } id ? EstimateCompareService.InTreeOrder(_repo.GetSubtreeOf(id)) : [];

    private bool Refind()
    {
        _rows = Rows();
        _hits = FindReplaceService.Find(_rows, _txtFind.Text);
        if (_hits.Count > 0) return true;
        // With no matches, the position and status are cleared, and the message depends on whether
        // the search text is empty.
        _pos = -1;
        _status.Text = "";
        CenteredMessage.Show(_txtFind.Text.Length == 0 ? "検索する文字列を入力してください。" : "見つかりませんでした。", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    private void FindNext()
    {
        if (!Refind()) return;
        // Wraps around the list. With 3 matches, _pos 2 becomes 0. The list is rebuilt on each
        // call, so the index refers to the fresh list.
        _pos = (_pos + 1) % _hits.Count;
        var (node, column) = _hits[_pos];
        _jumpTo(node.Id);
        // The status label uses the display name of the catalog entry whose GridColumn matches the
        // hit's column.
        var label = LinkFieldCatalog.All.First(f => f.GridColumn == column).Label;
        _status.Text = $"{_pos + 1} / {_hits.Count} 件目: {NodePathFormatter.PathOf(node, _rows)} の{label}";
    }

    /// <summary>いま選んでいる見つけた所を置換して次へ。まだ選んでいなければ次を探すだけ。</summary>
    private void ReplaceCurrent()
    {
        // _pos can point past the end when a later Refind found fewer matches. That case is
        // handled like no current match.
        if (_pos < 0 || _pos >= _hits.Count) { FindNext(); return; }
        var (node, column) = _hits[_pos];
        // Columns copied from a link source are not replaced. The code still moves to the next
        // match and explains this in the status text.
        var linked = LinkFieldCatalog.IsLinkedColumn(node, column);
        // The row is reread from the repository so the edit is made on its current stored values
        // rather than the copy captured at search time.
        var fresh = Rows().FirstOrDefault(n => n.Id == node.Id);
        if (!linked && fresh != null && FindReplaceService.ReplaceIn(fresh, column, _txtFind.Text, _txtReplace.Text))
        {
            _repo.Update(fresh);
            _reload();
            // 置換後もまだ含むなら（置換後の文字列が検索する文字列を含むとき）その所は見つけた所に残る
            if (!FindReplaceService.Find([fresh], _txtFind.Text).Any(h => h.Column == column)) _pos--;
        }
        // When the replaced match is gone, _pos was lowered by one, so this call lands on the same
        // index, which now holds the following match. For example, with _pos 2 of 5, _pos becomes
        // 1 and then 2 again, which is the old fourth match.
        FindNext();
        // Added after FindNext, because FindNext overwrites the status text.
        if (linked) _status.Text = "リンク元から写している列は置換できません。 " + _status.Text;
    }

    private void ReplaceAll()
    {
        if (!Refind()) return;
        // The difference between the match count and the replaced count is reported as linked
        // spots that were left unchanged.
        var count = FindReplaceService.ReplaceAll(_repo, _rows, _txtFind.Text, _txtReplace.Text);
        // The old matches no longer apply after a bulk replace, so the next search starts from the
        // beginning.
        _pos = -1;
        _reload();
        var skipped = _hits.Count - count;
        _status.Text = "";
        CenteredMessage.Show($"{count} か所を置換しました。" + (skipped > 0 ? $"\nリンク元から写している {skipped} か所は置換していません。" : ""), Title,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
