/*
 * Shows every link among the given rows in a read-only grid, with one grid row per source and
 * target pair showing both paths and the linked fields. Each grid row's Tag holds the target id.
 * Double-clicking a row or pressing 行へ移動 stores that id in JumpToId and closes the form. Closing
 * the form any other way leaves JumpToId null.
 */
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>見積の中のリンクすべて (リンク元・リンク先・リンク項目) の一覧。行へ移動できる。</summary>
public sealed class LinkListForm : Form
{
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
    };

    /// <summary>「行へ移動」で閉じたときのリンク先の行。</summary>
    public long? JumpToId { get; private set; }

    public LinkListForm(IReadOnlyList<EstimateNode> allNodes)
    {
        Text = "リンク一覧";
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(900, 420);

        _grid.Columns.Add("colSource", "リンク元");
        _grid.Columns.Add("colTarget", "リンク先");
        _grid.Columns.Add("colFields", "リンク項目");
        _grid.Columns["colFields"].FillWeight = 50;
        // Sources are listed in the order of allNodes, each followed by its targets.
        var sourceIds = LinkService.CollectSourceIds(allNodes);
        foreach (var source in allNodes.Where(n => sourceIds.Contains(n.Id)))
            foreach (var target in LinkService.TargetsOf(source.Id, allNodes))
            {
                var i = _grid.Rows.Add(NodePathFormatter.PathOf(source, allNodes), NodePathFormatter.PathOf(target, allNodes),
                    LinkFieldCatalog.Describe(target.LinkFields));
                // The target's id is kept so a jump goes to the row that receives the linked
                // values.
                _grid.Rows[i].Tag = target.Id;
            }
        // Double-clicking the header row, whose RowIndex is -1, does nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Jump(); };

        var jump = new Button { Text = "行へ移動" };
        var close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel };
        jump.Click += (_, _) => Jump();
        CancelButton = close;

        Controls.Add(_grid);
        Controls.Add(new Label
        {
            Text = _grid.Rows.Count == 0 ? "この見積にリンクはありません。" : $"リンク {_grid.Rows.Count} 件",
            Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 8, 8, 0),
        });
        Controls.Add(PaneLayout.BottomButtons(jump, close));
    }

    private void Jump()
    {
        // With no current row nothing happens and the form stays open.
        if (_grid.CurrentRow?.Tag is not long id) return;
        JumpToId = id;
        Close();
    }
}
