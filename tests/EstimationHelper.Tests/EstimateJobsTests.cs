/*
 * Tests for the estimate editing tab. Each test inserts nodes straight into a NodeRepository, then
 * either opens the main form or a dialog and drives it through Ui, or calls a static service
 * directly, and finally reads the repository back to check what was saved. The Add helper gives
 * each child its parent's Level plus one, and a SortOrder equal to the number of siblings already
 * saved, so insertion order becomes display order. Tests that drive a dialog register an
 * OnNextDialog handler before the call that opens the modal window, because that call blocks until
 * the handler closes the window.
 */
using System.Windows.Forms;

namespace EstimationHelper.Tests;

/// <summary>編集タブの階層と行の操作、見積の比較・検索と置換・階層のツリー編集・Excel 貼り付け。</summary>
public class EstimateJobsTests
{
    /// <summary>
    /// Created with the test class instance, before any TestDb exists. Every test that uses it
    /// creates its TestDb before the first Add.
    /// </summary>
    private readonly NodeRepository _repo = new();

    /// <summary>
    /// Saves one node under parent, or a root when parent is null. Level is parent.Level + 1, so a
    /// root is 1 and a child of 内装 (Level 2) is 3. SortOrder counts the siblings already saved, so
    /// the first child gets 0 and the third gets 2. Roots always get 0.
    /// </summary>
    private EstimateNode Add(EstimateNode? parent, string name, decimal qty = 0, decimal price = 0, bool hier = false, string spec = "")
    {
        var n = new EstimateNode
        {
            ParentId = parent?.Id, Level = (parent?.Level ?? 0) + 1, Name = name, Quantity = qty, EstimateUnitPrice = price,
            IsHierarchy = hier, Specification = spec, SortOrder = parent == null ? 0 : _repo.GetChildren(parent.Id).Count,
        };
        _repo.Insert(n);
        return n;
    }

    /// <summary>
    /// Returns the child names in the order GetChildren gives them, which the assertions treat as
    /// display order.
    /// </summary>
    private string[] Names(EstimateNode parent) => _repo.GetChildren(parent.Id).Select(n => n.Name).ToArray();

    /// <summary>
    /// Flattens the tree depth first, with each node before its descendants, so First finds the
    /// topmost match.
    /// </summary>
    private static IEnumerable<TreeNode> All(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(t => All(t.Nodes).Prepend(t));

    /// <summary>主画面のツリーで階層を選ぶ。</summary>
    private static TreeView Choose(MainForm form, string name)
    {
        var tree = Ui.All<TreeView>(form).First();
        tree.SelectedNode = All(tree.Nodes).First(t => ((EstimateNode)t.Tag).Name == name);
        // Lets the form react to the selection change, so the grid shows the chosen level before
        // the next call.
        Application.DoEvents();
        return tree;
    }

    /// <summary>表で行を選ぶ。</summary>
    private static void Pick(MainForm form, string name)
    {
        var grid = MainFormTests.FindGrid(form, "colName");
        // Makes the name cell of the row bound to the named node current, which is how the form's
        // row operations find the selected row. Throws if no row matches.
        grid.CurrentCell = grid["colName", grid.Rows.Cast<DataGridViewRow>().First(r => ((EstimateNode)r.DataBoundItem).Name == name).Index];
    }

    [Fact]
    public void 階層追加は選んだ階層の後ろ_下階層追加はその中に足し_見積やL5の下へは足さない()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        var a = Add(root, "内装", hier: true);
        Add(root, "外装", hier: true);
        Add(Add(Add(a, "種別", hier: true), "細目", hier: true), "明細", hier: true);
        using var form = Ui.ShowMain();

        Ui.Call(form, "AddSiblingNode"); // 見積を選んでいる: 足さない
        Choose(form, "内装");
        Ui.Call(form, "AddSiblingNode");
        Choose(form, "内装");
        Ui.Call(form, "AddChildNode");
        Choose(form, "明細");
        string? caption = null;
        // The L5 明細 cannot take a child, so AddChildNode shows a message instead. The handler
        // records the caption and closes the message so the call can return.
        Ui.OnNextDialog(m => { caption = m.Text; m.Close(); });
        Ui.Call(form, "AddChildNode");

        // 新しい工種 goes right after 内装 and pushes 外装 down. 新しい種別 goes at the end of 内装's children, at
        // Level 3.
        Assert.Equal(new[] { "内装", "新しい工種", "外装" }, Names(root));
        Assert.Equal(new[] { "種別", "新しい種別" }, Names(a));
        Assert.Equal(3, _repo.GetChildren(a.Id)[1].Level);
        Assert.Equal("追加不可", caption);
        // Eight rows are the six built above plus the two new ones, so neither refused call saved
        // anything.
        Assert.Equal(8, _repo.GetAll().Count);
        form.Close();
    }

    [Fact]
    public void 階層削除は確かめてから配下ごと消す()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        Add(Add(root, "内装", hier: true), "クロス", 10, 1000);
        Add(root, "外装", hier: true);
        using var form = Ui.ShowMain();
        var tree = Choose(form, "内装");
        string? caption = null;
        // Accepting the confirmation with OK lets the delete go ahead.
        Ui.OnNextDialog(m => { caption = m.Text; Ui.Click(m, "OK"); });

        Ui.Call(form, "DeleteSelectedNode");

        Assert.Equal("削除確認", caption);
        Assert.Equal(new[] { "外装" }, Names(root));
        // Two rows are left, 見積 and 外装: deleting 内装 also removed its detail row クロス.
        Assert.Equal(2, _repo.GetAll().Count);
        // The tree view is rebuilt as well: the root's tree node now holds only 外装.
        Assert.Equal(new[] { "外装" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(t => ((EstimateNode)t.Tag).Name));
        form.Close();
    }

    [Fact]
    public void 上へ下へは選んだ行を入れ替えて選んだままにする()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        foreach (var name in new[] { "a", "b", "c" }) Add(root, name, 1, 100);
        using var form = Ui.ShowMain();
        Pick(form, "b");

        // b starts at index 1. Moving it up gives b, a, c, and the second move up is refused at
        // the top. Moving down twice from index 0 gives a, b, c and then a, c, b.
        Ui.Call(form, "MoveSelectedRow", -1);
        Ui.Call(form, "MoveSelectedRow", -1); // 先頭より上へは動かない
        Assert.Equal(new[] { "b", "a", "c" }, Names(root));
        // Each move keeps b selected, which is why the later calls need no new Pick.
        Ui.Call(form, "MoveSelectedRow", 1);
        Ui.Call(form, "MoveSelectedRow", 1);
        Assert.Equal(new[] { "a", "c", "b" }, Names(root));
        form.Close();
    }

    [Fact]
    public void 行挿入は選んだ行の上に入る()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        Add(root, "a", 1, 100);
        Add(root, "b", 1, 100);
        using var form = Ui.ShowMain();
        Pick(form, "b");

        // The subtotal row takes b's position and b moves down one. The following assertion checks
        // that the new row was saved with IsSubtotal.
        Ui.Call(form, "InsertSubtotalAbove");

        Assert.Equal(new[] { "a", "小計", "b" }, Names(root));
        Assert.True(_repo.GetChildren(root.Id)[1].IsSubtotal);
        form.Close();
    }

    [Fact]
    public void 下階層に移動は階層行の中を開き明細行は階層に変え_上階層に移動は一つ上を開く()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        var s = Add(Add(root, "内装", hier: true), "仕上", hier: true);
        Add(s, "クロス");
        using var form = Ui.ShowMain();
        var tree = Ui.All<TreeView>(form).First();
        string Shown() => ((EstimateNode)tree.SelectedNode.Tag).Name;

        // Demote on a hierarchy row opens it in the tree: first 内装, then 仕上 inside it. Demote on
        // the detail row クロス turns it into a hierarchy row and opens it. Promote then moves the
        // tree selection back to its parent, 仕上.
        Pick(form, "内装");
        Ui.Call(form, "DemoteSelectedHierarchy");
        Pick(form, "仕上");
        Ui.Call(form, "DemoteSelectedHierarchy");
        Assert.Equal("仕上", Shown());
        Pick(form, "クロス");
        Ui.Call(form, "DemoteSelectedHierarchy");
        Assert.True(_repo.GetChildren(s.Id).Single().IsHierarchy);
        Assert.Equal("クロス", Shown());
        Ui.Call(form, "PromoteSelectedHierarchy");
        Assert.Equal("仕上", Shown());
        form.Close();
    }

    [Fact]
    public void Excel貼り付けは見出しから列の項目を推し量り_見出しが無ければ並び順に割り当てる()
    {
        List<ExcelPasteForm.PasteRow> Paste(params string[][] rows)
        {
            // Builds the paste dialog from the given cells, shows it without a modal loop, presses
            // 追加 and returns the parsed rows.
            using var form = new ExcelPasteForm(rows.Select(r => r.ToList()).ToList(), ["m2"]);
            form.Show();
            Ui.Click(form, "追加");
            return form.Result;
        }

        // The header row maps columns by title, so 実行単価 in the third column becomes
        // ActualUnitPrice and 単価 in the fifth becomes UnitPrice. "1,200" parses with its comma,
        // and the all-blank row yields no result, which leaves a single row.
        var r = Assert.Single(Paste(["品名", "仕様", "実行単価", "数量", "単価"], ["クロス", "1000番", "900", "10", "1,200"], ["", "", "", "", ""]));
        Assert.Equal(("クロス", "1000番", 10m, 1200m, 900m), (r.Name, r.Specification, r.Quantity, r.UnitPrice, r.ActualUnitPrice));
        // With no recognisable header, columns are assigned by position: name, specification
        // (blank), quantity, unit, unit price, remarks.
        r = Assert.Single(Paste(["床", "", "5", "m2", "3000", "注"]));
        Assert.Equal(("床", 5m, "m2", 3000m, "注"), (r.Name, r.Quantity, r.Unit, r.UnitPrice, r.Remarks));
    }

    [Fact]
    public void ツリーで編集は落とした置き場所を保存する()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        var a = Add(root, "内装", hier: true);
        var k = Add(a, "クロス", 10, 1000);
        var b = Add(root, "外装", hier: true);
        using var form = Ui.ShowMain();
        Ui.OnNextDialog(dialog =>
        {
            var tree = Ui.All<TreeView>(dialog).Single();
            // Both nodes are children of the dialog's single root: 内装 comes first and 外装 second.
            var (moved, target) = (tree.Nodes[0].Nodes[0], tree.Nodes[0].Nodes[1]);
            // The drop point is 5 pixels in from the left edge of 外装, at its vertical middle. The
            // saved result below shows the editor treats this as a drop into 外装.
            var at = tree.PointToScreen(new System.Drawing.Point(target.Bounds.Left + 5, target.Bounds.Top + target.Bounds.Height / 2));
            // Calls the tree's OnDragDrop directly with screen coordinates, as a real drop would
            // supply, so no mouse drag is needed.
            Ui.Call(tree, "OnDragDrop", new DragEventArgs(new DataObject(moved), 0, at.X, at.Y, DragDropEffects.Move, DragDropEffects.Move));
            Ui.Click(dialog, "保存");
        });

        Ui.Call(form, "OpenHierarchyTreeEditor");

        // After saving, 内装 sits under 外装 at Level 3, and its row クロス follows at Level 4.
        Assert.Equal(new[] { "外装" }, Names(root));
        var placed = _repo.GetAll().ToDictionary(n => n.Id);
        Assert.Equal((b.Id, 3), (placed[a.Id].ParentId!.Value, placed[a.Id].Level));
        Assert.Equal(4, placed[k.Id].Level);
        form.Close();
    }

    [Fact]
    public void Compare_lists_added_removed_and_changed_rows_by_path()
    {
        using var db = new TestDb();
        var a = Add(null, "見積A", hier: true);
        var ka = Add(a, "内装", hier: true);
        Add(ka, "クロス", 10, 1000);
        Add(ka, "床", 5, 2000);
        Add(ka, "巾木", 3, 500);
        // Both estimates have the same two 巾木 rows. Because only 3 differences are expected, rows
        // that share a path and match are paired and not reported.
        Add(ka, "巾木", 4, 500);
        var b = Add(null, "見積B", hier: true);
        var kb = Add(b, "内装", hier: true);
        Add(kb, "クロス", 12, 1000);
        Add(kb, "巾木", 3, 500);
        Add(kb, "巾木", 4, 500);
        Add(kb, "塗装", 1, 300);

        // Paths start below each root, so the differing root names 見積A and 見積B are not counted as
        // a difference.
        var diffs = EstimateCompareService.Compare(_repo.GetSubtreeOf(a.Id), _repo.GetSubtreeOf(b.Id));

        // The three differences are クロス with quantity 10 → 12, 床 only in A (Removed) and 塗装 only
        // in B (Added).
        Assert.Equal(3, diffs.Count);
        var changed = Assert.Single(diffs, d => d.Kind == DiffKind.Changed);
        Assert.Equal("内装 > クロス", changed.Path);
        Assert.Contains("数量: 10 → 12", changed.Detail);
        Assert.Equal("内装 > 床", Assert.Single(diffs, d => d.Kind == DiffKind.Removed).Path);
        Assert.Equal("内装 > 塗装", Assert.Single(diffs, d => d.Kind == DiffKind.Added).Path);
    }

    [Fact]
    public void ReplaceAll_saves_and_skips_linked_columns()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        var k = Add(root, "外壁", hier: true);
        var src = Add(k, "サイディング張り", 10, 1000, spec: "サイディング 14mm");
        var dst = Add(k, "サイディング張り", 10, 1000, spec: "サイディング 16mm");
        // dst's Name is linked to src, while its Specification remains its own value.
        _repo.SetLink(dst.Id, src.Id, LinkFields.Name);

        var count = FindReplaceService.ReplaceAll(_repo, _repo.GetSubtreeOf(root.Id), "サイディング", "窯業系サイディング");

        // Three replacements are counted: src's Name, src's Specification and dst's Specification.
        // dst's linked Name is not counted.
        Assert.Equal(3, count);
        var rows = _repo.GetSubtreeOf(root.Id).ToDictionary(n => n.Id);
        Assert.Equal("窯業系サイディング張り", rows[src.Id].Name);
        Assert.Equal("窯業系サイディング 14mm", rows[src.Id].Specification);
        // リンク先の名称はリンク元から写した値（置換を重ねない）、摘要は置換される。
        Assert.Equal("窯業系サイディング張り", rows[dst.Id].Name);
        Assert.Equal("窯業系サイディング 16mm", rows[dst.Id].Specification);
        Assert.Empty(FindReplaceService.Find(rows.Values, "見つからない文字"));
    }

    [Fact]
    public void 置換は置換後も含む所を飛ばして次の所へ進む()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        var k = Add(root, "仮設", hier: true);
        var a = Add(k, "外部足場");
        var b = Add(k, "単管", spec: "枠組足場 W600");
        // The first delegate supplies root.Id; the other two do nothing in this test.
        using var form = new FindReplaceForm(_repo, () => root.Id, _ => { }, () => { });
        form.Show();
        // The first two text boxes take the search text and the replacement, in that order.
        var boxes = Ui.All<System.Windows.Forms.TextBox>(form).ToList();
        (boxes[0].Text, boxes[1].Text) = ("足場", "仮設足場");

        Ui.Click(form, "置換"); // 1 つ目を見つける
        Ui.Click(form, "置換"); // 置換して 2 つ目へ
        // The replacement 仮設足場 contains 足場 again. The expected 外部仮設足場 shows that the search
        // resumes after the replaced text, so the third click replaces the specification of 単管
        // instead of the same name a second time.
        Ui.Click(form, "置換");

        var rows = _repo.GetSubtreeOf(root.Id).ToDictionary(n => n.Id);
        Assert.Equal(("外部仮設足場", "枠組仮設足場 W600"), (rows[a.Id].Name, rows[b.Id].Specification));
        form.Close();
    }

    /// <summary>
    /// Builds an unsaved node with a fixed Id and the name n plus that Id, for MoveNode calls on an
    /// in-memory list.
    /// </summary>
    private static EstimateNode N(long id, long? parent, int level, int sort, bool hier = true)
        => new() { Id = id, ParentId = parent, Level = level, SortOrder = sort, IsHierarchy = hier, Name = "n" + id };

    [Fact]
    public void Hierarchy_move_renumbers_levels_and_refuses_deeper_than_L5()
    {
        // 1 > 2 > 3 > 4 > 5(L4) > 6(明細行)、1 > 7 > 8(明細行)
        var pool = new List<EstimateNode>
        {
            N(1, null, 1, 0), N(2, 1, 2, 0), N(3, 2, 3, 0), N(4, 3, 4, 0), N(5, 4, 5, 0), N(6, 5, 6, 0, hier: false),
            N(7, 1, 2, 1), N(8, 7, 3, 0, hier: false), N(9, 1, 2, 2),
        };
        var byId = pool.ToDictionary(n => n.Id);

        // A non-null result means the move was refused and nothing changed. Here 7 into 5 would
        // put a hierarchy at Level 6, 2 into 4 would put 2 inside its own descendant, and 1 before
        // 2 would put the root inside its own subtree.
        Assert.NotNull(HierarchyTreeEditorForm.MoveNode(pool, byId[7], byId[5], TreeDropMode.Into));
        Assert.NotNull(HierarchyTreeEditorForm.MoveNode(pool, byId[2], byId[4], TreeDropMode.Into));
        Assert.NotNull(HierarchyTreeEditorForm.MoveNode(pool, byId[1], byId[2], TreeDropMode.Before));
        Assert.Equal((1L, 2, 1), (byId[7].ParentId!.Value, byId[7].Level, byId[7].SortOrder));

        // Moving 7 into 4 succeeds. 7 becomes Level 5 after 5 (SortOrder 1), its row 8 goes to
        // Level 6, and 9 closes the gap under 1, going from SortOrder 2 to 1.
        Assert.Null(HierarchyTreeEditorForm.MoveNode(pool, byId[7], byId[4], TreeDropMode.Into));
        Assert.Equal((4L, 5, 1), (byId[7].ParentId!.Value, byId[7].Level, byId[7].SortOrder));
        Assert.Equal(6, byId[8].Level);
        Assert.Equal(1, byId[9].SortOrder);

        // Moving 4 before 2 makes it the first child of 1, at Level 2. Its whole subtree rises two
        // levels (5 and 7 to 3, 6 and 8 to 4), and 2 and 9 shift to SortOrder 1 and 2.
        Assert.Null(HierarchyTreeEditorForm.MoveNode(pool, byId[4], byId[2], TreeDropMode.Before));
        Assert.Equal((1L, 2, 0), (byId[4].ParentId!.Value, byId[4].Level, byId[4].SortOrder));
        Assert.Equal(new[] { 3, 4, 3, 4 }, new[] { byId[5].Level, byId[6].Level, byId[7].Level, byId[8].Level });
        Assert.Equal(new[] { 1, 2 }, new[] { byId[2].SortOrder, byId[9].SortOrder });
    }

    [Theory]
    [InlineData("¥１，２００円", true, 1200)]
    [InlineData("abc", false, 0)]
    public void TryParseDec_reads_numbers_as_Excel_copies_them(string text, bool ok, double expected)
    {
        // decimal cannot be an attribute argument, so the expected value arrives as a double and
        // is cast. Full-width digits and comma, a yen sign and 円 still give 1200. Text with no
        // number returns false and leaves 0.
        Assert.Equal(ok, ExcelPasteForm.TryParseDec(text, out var d));
        Assert.Equal((decimal)expected, d);
    }
}
