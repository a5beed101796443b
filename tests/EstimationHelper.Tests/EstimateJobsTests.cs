namespace EstimationHelper.Tests;

/// <summary>見積の比較・検索と置換・階層のツリー編集・Excel 貼り付けの数の読み取り。</summary>
public class EstimateJobsTests
{
    private readonly NodeRepository _repo = new();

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

    [Fact]
    public void Compare_lists_added_removed_and_changed_rows_by_path()
    {
        using var db = new TestDb();
        var a = Add(null, "見積A", hier: true);
        var ka = Add(a, "内装", hier: true);
        Add(ka, "クロス", 10, 1000);
        Add(ka, "床", 5, 2000);
        Add(ka, "巾木", 3, 500);
        Add(ka, "巾木", 4, 500);
        var b = Add(null, "見積B", hier: true);
        var kb = Add(b, "内装", hier: true);
        Add(kb, "クロス", 12, 1000);
        Add(kb, "巾木", 3, 500);
        Add(kb, "巾木", 4, 500);
        Add(kb, "塗装", 1, 300);

        var diffs = EstimateCompareService.Compare(_repo.GetSubtreeOf(a.Id), _repo.GetSubtreeOf(b.Id));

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
        _repo.SetLink(dst.Id, src.Id, LinkFields.Name);

        var count = FindReplaceService.ReplaceAll(_repo, _repo.GetSubtreeOf(root.Id), "サイディング", "窯業系サイディング");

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
        using var form = new FindReplaceForm(_repo, () => root.Id, _ => { }, () => { });
        form.Show();
        var boxes = Ui.All<System.Windows.Forms.TextBox>(form).ToList();
        (boxes[0].Text, boxes[1].Text) = ("足場", "仮設足場");

        Ui.Click(form, "置換"); // 1 つ目を見つける
        Ui.Click(form, "置換"); // 置換して 2 つ目へ
        Ui.Click(form, "置換");

        var rows = _repo.GetSubtreeOf(root.Id).ToDictionary(n => n.Id);
        Assert.Equal(("外部仮設足場", "枠組仮設足場 W600"), (rows[a.Id].Name, rows[b.Id].Specification));
        form.Close();
    }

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

        Assert.NotNull(HierarchyTreeEditorForm.MoveNode(pool, byId[7], byId[5], TreeDropMode.Into));
        Assert.NotNull(HierarchyTreeEditorForm.MoveNode(pool, byId[2], byId[4], TreeDropMode.Into));
        Assert.NotNull(HierarchyTreeEditorForm.MoveNode(pool, byId[1], byId[2], TreeDropMode.Before));
        Assert.Equal((1L, 2, 1), (byId[7].ParentId!.Value, byId[7].Level, byId[7].SortOrder));

        Assert.Null(HierarchyTreeEditorForm.MoveNode(pool, byId[7], byId[4], TreeDropMode.Into));
        Assert.Equal((4L, 5, 1), (byId[7].ParentId!.Value, byId[7].Level, byId[7].SortOrder));
        Assert.Equal(6, byId[8].Level);
        Assert.Equal(1, byId[9].SortOrder);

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
        Assert.Equal(ok, ExcelPasteForm.TryParseDec(text, out var d));
        Assert.Equal((decimal)expected, d);
    }
}
