/*
 * Tests for links between rows, for pasting from an estimation-helper project file, and for the
 * docked panes of the main form. Most tests build nodes on a fresh NodeRepository through the
 * local Insert helper after creating a TestDb, then call a service directly or open a dialog
 * through Ui and check what the repository saved. MakeMhp writes a minimal SQLite project file,
 * which MeasureImporter.Read turns into rows for MeasurePasteService. The docking test opens the
 * main form twice, so the second form starts with the layout saved when the first one closed.
 */
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Tests;

public class LinksAndPanesTests
{
    [Fact]
    public void MasterPickOptions_ApplyTo_JoinsAndOmitsAsSet()
    {
        using var db = new TestDb();
        // Specification and remarks are not pasted, and the category is joined to the name with a
        // newline.
        var options = new MasterPickOptions { PasteSpec = false, PasteMemo = false, JoinCategory = CategoryJoin.NewLine };
        var node = new EstimateNode { Specification = "前の摘要", Remarks = "前の備考" };

        // As the assertions read the arguments, they are name, category, specification, unit,
        // price and memo. The name becomes 電線, a newline and VVF. The fields that are not pasted
        // are emptied instead of keeping their old values, and unit and price are copied.
        options.ApplyTo(node, "VVF", "電線", "2.0-3C", "m", 120m, "メモ");

        Assert.Equal("電線\nVVF", node.Name);
        Assert.Equal("", node.Specification);
        Assert.Equal("m", node.Unit);
        Assert.Equal(120m, node.EstimateUnitPrice);
        Assert.Equal("", node.Remarks);

        options.ApplyTo(node, "単価品", "", "", "式", 5m, "");
        Assert.Equal("単価品", node.Name); // 分類が空なら結合しない
    }

    [Fact]
    public void MeasurePaste_GroupByTrade_MakesOneLevelPerTrade_ReusingExistingLevel()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        // The existing 電気設備工事 level already holds one row, which must stay first after the paste.
        var root = Insert(repo, new EstimateNode { Level = 1, Name = "見積", IsHierarchy = true });
        var electric = Insert(repo, new EstimateNode { ParentId = root.Id, Level = 2, Name = "電気設備工事", IsHierarchy = true });
        Insert(repo, new EstimateNode { ParentId = electric.Id, Level = 3, Name = "既存の行" });

        // Four rows: two for 電気設備工事, one for the new trade 機械設備工事 and one with an empty trade.
        // MakeMhp gives every row category 分類, unit m and quantity 1.5.
        var path = MakeMhp(db.Folder, ("電気設備工事", "PF管"), ("機械設備工事", "配管"), ("電気設備工事", "VVF"), ("", "雑材"));
        var rows = MeasureImporter.Read(path).Rows;
        var options = new MeasureImportOptions { GroupByTrade = true, JoinCategory = CategoryJoin.Space };

        var newIds = MeasurePasteService.Paste(repo, root, rows, options);

        Assert.Equal(5, newIds.Count); // 4 行 + 機械設備工事の階層
        var all = repo.GetSubtreeOf(root.Id);
        List<EstimateNode> ChildrenOf(long id) => all.Where(n => n.ParentId == id).OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToList();

        var top = ChildrenOf(root.Id);
        // The top level keeps the reused 電気設備工事 (same Id), then the new 機械設備工事, then 雑材, which
        // goes straight under the root because its trade is empty. Each pasted name is the
        // category, a space and the name.
        Assert.Equal(new[] { "電気設備工事", "機械設備工事", "分類 雑材" }, top.Select(n => n.Name));
        Assert.Equal(electric.Id, top[0].Id);
        // New rows follow 既存の行 in file order, PF管 before VVF.
        Assert.Equal(new[] { "既存の行", "分類 PF管", "分類 VVF" }, ChildrenOf(electric.Id).Select(n => n.Name));
        var machine = Assert.Single(ChildrenOf(top[1].Id));
        // The row lands at Level 3 under the new level, with the quantity and unit taken from the
        // file.
        Assert.Equal(("分類 配管", 3, 1.5m, "m"), (machine.Name, machine.Level, machine.Quantity, machine.Unit));
        Assert.Equal(2, top[2].Level);
    }

    [Fact]
    public void MeasureImporter_ForeignFile_GivesItsMessage()
    {
        using var db = new TestDb();
        var path = Path.Combine(db.Folder, "foreign.mhp");
        // Writes plain text, not a SQLite database. The importer reports it with an
        // InvalidDataException whose message starts with the fixed sentence below.
        File.WriteAllText(path, "これは積算ヘルパーのファイルではありません。これは積算ヘルパーのファイルではありません。");

        var ex = Assert.Throws<InvalidDataException>(() => MeasureImporter.Read(path));
        Assert.StartsWith("積算ヘルパーの物件ファイルとして読み込めませんでした。", ex.Message);
    }

    [Fact]
    public void SetLink_CopiesSourceValues_AndChainIsRefusedWithReason()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var root = Insert(repo, new EstimateNode { Level = 1, Name = "見積", IsHierarchy = true });
        var source = Insert(repo, new EstimateNode { ParentId = root.Id, Level = 2, SortOrder = 0, Name = "PF管", Quantity = 5, Unit = "m", EstimateUnitPrice = 100 });
        var target = Insert(repo, new EstimateNode { ParentId = root.Id, Level = 2, SortOrder = 1, Name = "別の行", Unit = "本" });
        var third = Insert(repo, new EstimateNode { ParentId = root.Id, Level = 2, SortOrder = 2, Name = "三つ目" });

        // Only Name and Quantity are linked, so target takes PF管 and 5 from source but keeps its
        // own unit 本.
        repo.SetLink(target.Id, source.Id, LinkFields.Name | LinkFields.Quantity);

        var all = repo.GetSubtreeOf(root.Id);
        var linked = all.Single(n => n.Id == target.Id);
        Assert.Equal((source.Id, "PF管", 5m, "本"), (linked.LinkSourceId, linked.Name, linked.Quantity, linked.Unit));

        // third cannot link to target, because target is already a link. The reason mentions a
        // chain (連鎖).
        Assert.False(LinkService.CanLink(all.Single(n => n.Id == third.Id), linked, all, out var reason));
        Assert.Contains("連鎖", reason);
        // source already feeds target, so it may not itself become a link target.
        Assert.False(LinkService.CanLink(all.Single(n => n.Id == source.Id), all.Single(n => n.Id == third.Id), all, out reason));
        Assert.Contains("リンク元をリンク先にはできません", reason);
    }

    [Fact]
    public void LinkTreeEditor_DropRowOnSource_SavesLink()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var root = Insert(repo, new EstimateNode { Level = 1, Name = "見積", IsHierarchy = true });
        var source = Insert(repo, new EstimateNode { ParentId = root.Id, Level = 2, SortOrder = 0, Name = "PF管", Quantity = 5 });
        var target = Insert(repo, new EstimateNode { ParentId = root.Id, Level = 2, SortOrder = 1, Name = "別の行" });
        using var form = Ui.ShowMain();
        Ui.OnNextDialog(dialog =>
        {
            var tree = Ui.All<TreeView>(dialog).Single();
            var rows = Ui.All<ListView>(dialog).Single().Items.Cast<ListViewItem>().Select(i => (EstimateNode)i.Tag).ToList();
            // Dropping the first listed row on empty space (a null tree node) makes it a link
            // source. Dropping the second row onto the resulting tree node links it to that
            // source.
            Ui.Call(dialog, "DropOnTree", rows[0], null!); // 空いた所へ落としてリンク元に
            Ui.Call(dialog, "DropOnTree", rows[1], tree.Nodes[0]);
            Ui.Click(dialog, "保存");
        });

        // Type.Missing fills the optional parameter of OpenLinkTreeEditor, because Invoke needs a
        // value for every parameter.
        Ui.Call(form, "OpenLinkTreeEditor", Type.Missing);

        var saved = repo.GetAll().Single(n => n.Id == target.Id);
        // A link made by dropping covers LinkFields.All, so target's quantity became source's 5.
        Assert.Equal((source.Id, LinkFields.All, 5m), (saved.LinkSourceId, saved.LinkFields, saved.Quantity));
        form.Close();
    }

    [Fact]
    public void LinkList_ShowsSourceAndTargetOfEachLink()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var root = Insert(repo, new EstimateNode { Level = 1, Name = "見積", IsHierarchy = true });
        var level = Insert(repo, new EstimateNode { ParentId = root.Id, Level = 2, Name = "電気", IsHierarchy = true });
        var source = Insert(repo, new EstimateNode { ParentId = root.Id, Level = 2, SortOrder = 1, Name = "PF管" });
        var target = Insert(repo, new EstimateNode { ParentId = level.Id, Level = 3, Name = "配管" });
        repo.SetLink(target.Id, source.Id, LinkFields.Quantity);
        using var form = Ui.ShowMain();
        string[]? shown = null;
        Ui.OnNextDialog(dialog =>
        {
            // The list shows one row per link, and this test has a single link.
            var row = Ui.All<DataGridView>(dialog).Single().Rows.Cast<DataGridViewRow>().Single();
            shown = row.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray();
            dialog.Close();
        });

        Ui.Call(form, "OpenLinkList");

        // The cells are the source name, the target's path below the root (電気 > 配管) and the
        // description of the linked fields.
        Assert.Equal(new[] { "PF管", "電気 > 配管", LinkFieldCatalog.Describe(LinkFields.Quantity) }, shown);
        form.Close();
    }

    [Fact]
    public void DockLayout_SavedAtClose_RestoredAtStart_AndReset()
    {
        using var db = new TestDb();
        bool Showing<T>(Form f) where T : Control => Ui.All<T>(f).Single().Visible;
        using (var first = Ui.ShowMain())
        {
            Ui.Call(first, "InsertFromEstimateReference"); // 見積から追加のパネルを開く
            first.Close();
        }

        // The second form starts with the saved layout: the reference pane is showing and the
        // master picker is hidden.
        using var form = Ui.ShowMain();
        Assert.True(Showing<EstimateReferenceView>(form));
        Assert.False(Showing<MasterPickerView>(form));

        // The reset shows the master picker again and clears the stored layout.
        Ui.Call(form, "ResetDockingLayout"); // パネルの配置を戻す
        Assert.True(Showing<MasterPickerView>(form));
        Assert.Null(OptionsSettings.GetDockingLayout());
        form.Close();
    }

    /// <summary>
    /// Returns the same object, so its Id, set by Insert, can be used as a parent.
    /// </summary>
    private static EstimateNode Insert(NodeRepository repo, EstimateNode node)
    {
        repo.Insert(node);
        return node;
    }

    /// <summary>積算ヘルパーの物件ファイル (.mhp) を小さく作る。</summary>
    private static string MakeMhp(string folder, params (string Trade, string Name)[] rows)
    {
        var path = Path.Combine(folder, "measure.mhp");
        // Pooling is off, so disposing the connection closes the file and leaves it free for
        // MeasureImporter to open.
        using (var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Creates only the two tables and the project_name setting that the tests read.
            cmd.CommandText = """
                CREATE TABLE material_total (trade TEXT, category TEXT, name TEXT, spec TEXT, unit TEXT, quantity REAL, price REAL, memo TEXT, sort_order INTEGER);
                CREATE TABLE project_setting (key TEXT, value TEXT);
                INSERT INTO project_setting VALUES ('project_name', '試しの物件');
                """;
            cmd.ExecuteNonQuery();
            for (var i = 0; i < rows.Length; i++)
            {
                // Category, unit, quantity and price are the same for every row, and sort_order
                // keeps the order of the arguments. The parameters are cleared because the command
                // is reused for each row.
                cmd.CommandText = "INSERT INTO material_total VALUES ($t, '分類', $n, '', 'm', 1.5, 100, '', $o)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("$t", rows[i].Trade);
                cmd.Parameters.AddWithValue("$n", rows[i].Name);
                cmd.Parameters.AddWithValue("$o", i);
                cmd.ExecuteNonQuery();
            }
        }
        return path;
    }
}
