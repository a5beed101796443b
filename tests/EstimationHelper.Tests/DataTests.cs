/*
 * Integration tests for the estimate data layer and its services. Most tests run against a
 * temporary database that TestDb creates and disposes. They build small trees through the shared
 * repository with Add and SmallEstimate, call one service, and read the result back through the
 * repository or NodeAggregator. Tests that need a second data file reach it through
 * Database.WithDatabase, which runs a callback on that file while the current file stays in place.
 */
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Tests;

public class DataTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this repository is fresh every time. It is
    /// created before TestDb but reads whichever database is current at each call, and the
    /// WithDatabase calls below rely on that.
    /// </summary>
    private readonly NodeRepository _repo = new();

    /// <summary>
    /// Appends a row as the last child of parent, or as a root when parent is null. Level is the
    /// parent's level plus 1, and SortOrder is the parent's current child count. Callers read the
    /// returned node's Id, so this relies on Insert filling it in.
    /// </summary>
    private EstimateNode Add(EstimateNode? parent, string name, decimal qty = 0, decimal price = 0, decimal actualQty = 0, decimal actualPrice = 0,
        string unit = "", bool hier = false, bool subtotal = false, bool expense = false, string? estimateId = null)
    {
        var n = new EstimateNode
        {
            ParentId = parent?.Id, Level = (parent?.Level ?? 0) + 1, Name = name, Quantity = qty, EstimateUnitPrice = price,
            ActualQuantity = actualQty, ActualUnitPrice = actualPrice, Unit = unit, ActualUnit = unit, IsHierarchy = hier,
            IsSubtotal = subtotal, IsExpense = expense, EstimateId = estimateId,
            SortOrder = parent == null ? 0 : _repo.GetChildren(parent.Id).Count,
        };
        _repo.Insert(n);
        return n;
    }

    /// <summary>見積: 工種A(明細2行・リンク) と 工種B(明細1行)。</summary>
    private (EstimateNode Root, EstimateNode Source, EstimateNode Target) SmallEstimate(string name = "見積", string? estimateId = "E-1")
    {
        var root = Add(null, name, hier: true, estimateId: estimateId);
        var a = Add(root, "工種A", hier: true);
        var src = Add(a, "クロス", 10, 1000, 10, 700, "m2");
        var dst = Add(a, "クロス2", 5, 0, 5, 0);
        // The link copies only the estimate unit price and the unit from クロス to クロス2. クロス2 was
        // inserted with price 0, yet later tests expect it to carry 1000.
        _repo.SetLink(dst.Id, src.Id, LinkFields.EstimateUnitPrice | LinkFields.Unit);
        var b = Add(root, "工種B", hier: true);
        Add(b, "清掃", 1, 30000, 1, 20000, "式");
        // Six rows in all: the root, two work types and three details. The NodeCount and
        // AddedNodeCount checks count on this number.
        return (root, src, dst);
    }

    private EstimateNode ByName(List<EstimateNode> nodes, string name) => nodes.Single(n => n.Name == name);

    [Fact]
    public void Sample_ImportsIntoEmptyFile_WithItsTotals()
    {
        using var db = new TestDb();
        Assert.True(SampleEstimateSeeder.ImportIfEmpty());
        Assert.False(SampleEstimateSeeder.ImportIfEmpty()); // 見積があれば取り込まない

        var root = Assert.Single(_repo.GetRoots());
        Assert.Equal("SAMPLE-001", root.EstimateId);
        var nodes = _repo.GetSubtreeOf(root.Id);
        // A fixed total for the sample, so any change to the sample data or to the aggregation
        // rules changes this figure.
        Assert.Equal(873_653m, NodeAggregator.Compute(nodes)[root.Id].EstimateAmount);
        Assert.Equal(ByName(nodes, "クロス張り").Id, ByName(nodes, "クロス張り（トイレ）").LinkSourceId);
    }

    [Fact]
    public void Aggregate_SubtotalExpenseAndScaling()
    {
        using var db = new TestDb();
        // These nodes are built in memory with fixed IDs and passed straight to Compute, so
        // HasChildren is set here by hand.
        var root = new EstimateNode { Id = 1, Level = 1, IsHierarchy = true, HasChildren = true };
        var unit = new EstimateNode { Id = 2, ParentId = 1, Level = 2, SortOrder = 0, IsHierarchy = true, HasChildren = true, ScaleByQuantity = true, Unit = "箇所", Quantity = 3, ActualUnit = "箇所", ActualQuantity = 2 };
        var lump = new EstimateNode { Id = 3, ParentId = 1, Level = 2, SortOrder = 1, IsHierarchy = true, HasChildren = true, ScaleByQuantity = true, Unit = "式", Quantity = 4 };
        // Leaves get the same estimate and actual quantity. An expense leaf gets the unit "%", so
        // its quantity of 10 works as a percentage.
        EstimateNode Leaf(long id, long parent, int sort, decimal price, decimal actualPrice, bool subtotal = false, bool expense = false, decimal qty = 1)
            => new() { Id = id, ParentId = parent, Level = 3, SortOrder = sort, Quantity = qty, ActualQuantity = qty, EstimateUnitPrice = price, ActualUnitPrice = actualPrice, IsSubtotal = subtotal, IsExpense = expense, Unit = expense ? "%" : "" };
        var nodes = new List<EstimateNode>
        {
            root, unit, lump,
            Leaf(10, 2, 0, 100, 60), Leaf(11, 2, 1, 200, 140),
            Leaf(12, 2, 2, 0, 0, subtotal: true),
            Leaf(13, 2, 3, 0, 0, expense: true, qty: 10),
            Leaf(14, 2, 4, 0, 0, subtotal: true),
            Leaf(20, 3, 0, 500, 400),
        };

        var aggs = NodeAggregator.Compute(nodes);

        // Leaves 10 and 11 give 100 + 200 = 300 on the estimate side and 60 + 140 = 200 on the
        // actual side.
        Assert.Equal(300m, aggs[12].EstimateAmount);             // 小計: 直前の小計までの 2 行
        Assert.Equal(200m, aggs[12].ActualAmount);
        Assert.Equal(300m, nodes[6].ExpenseBaseEstimate);        // 経費の計算元: 上の行（小計は除く）
        // 10 % of 300 gives 30, and on the actual side 10 % of 200 gives 20.
        Assert.Equal(30m, aggs[13].EstimateAmount);
        Assert.Equal(20m, aggs[13].ActualAmount);
        Assert.Equal(30m, aggs[14].EstimateAmount);               // 2 つ目の小計: 経費行だけ
        // The rows under node 2 sum to 100 + 200 + 30 = 330 on the estimate side and 220 on the
        // actual side. These sums are multiplied by Quantity 3 and ActualQuantity 2.
        Assert.Equal(330m * 3, aggs[2].EstimateAmount);          // 数量合わせ: 小計を数えず × 数量
        Assert.Equal(220m * 2, aggs[2].ActualAmount);            // 実行側は × 実行数量
        Assert.Equal(500m, aggs[3].EstimateAmount);               // 「式」は数量合わせしない
        // The root totals 990 + 500 = 1490 against an actual 440 + 400 = 840, so the profit is 650
        // and the rate 650 / 1490 = 43.624…, which gives 43.62.
        Assert.Equal(1490m, aggs[1].EstimateAmount);
        Assert.Equal(1490m - 840m, aggs[1].GrossProfit);
        Assert.Equal(43.62m, aggs[1].GrossProfitRate);
        // Compute also attaches each aggregate to its node, and it is the same instance as the one
        // in the result.
        Assert.Same(aggs[10], nodes[3].Aggregate);
    }

    [Fact]
    public void Package_WriteReadImport_KeepsTreeAndLinks()
    {
        using var db = new TestDb();
        var (root, _, _) = SmallEstimate();
        new CustomerRepository().Insert(new Customer { Name = "山田工務店" });
        root.CustomerId = new CustomerRepository().GetAll()[0].Id;
        root.ProjectLocation = "横浜市";
        _repo.Update(root);
        var path = Path.Combine(db.Folder, "a.u1est");

        // The package is imported into the same file it came from. The estimate ID E-1 therefore
        // already exists there, so the copy gets E-1-2.
        EstimatePackageService.Write(EstimatePackageService.BuildPackage(root.Id), path);
        var result = EstimatePackageService.Import(path);

        Assert.Equal(6, result.NodeCount);
        Assert.True(result.EstimateIdChanged);
        Assert.Equal("E-1-2", result.EstimateId);
        Assert.True(result.CustomerAttached);
        Assert.True(result.PageSettingsRestored);
        // The customer is matched by name instead of being added a second time.
        Assert.Single(new CustomerRepository().GetAll());          // 同名の得意先を使う
        var copy = _repo.GetSubtreeOf(result.RootId);
        Assert.Equal("横浜市", ByName(copy, "見積").ProjectLocation);
        Assert.Equal(3, ByName(copy, "クロス2").Level);
        Assert.Equal(ByName(copy, "クロス").Id, ByName(copy, "クロス2").LinkSourceId);
        Assert.Equal(LinkFields.EstimateUnitPrice | LinkFields.Unit, ByName(copy, "クロス2").LinkFields);
        // クロス2 was inserted with price 0, so the linked 1000 has to travel with the copy.
        Assert.Equal(1000m, ByName(copy, "クロス2").EstimateUnitPrice);
        Assert.Equal(NodeAggregator.Compute(_repo.GetSubtreeOf(root.Id))[root.Id].EstimateAmount,
                     NodeAggregator.Compute(copy)[result.RootId].EstimateAmount);
    }

    [Fact]
    public void Package_Read_RefusesForeignFormatAndNewerVersion()
    {
        using var db = new TestDb();
        var path = Path.Combine(db.Folder, "x.u1est");
        // Three cases are rejected: an unknown Format, a Version above CurrentVersion (whose
        // message must mention a newer version), and text that is not JSON.
        EstimatePackageService.Write(new EstimatePackage { Format = "Other" }, path);
        Assert.Throws<InvalidDataException>(() => EstimatePackageService.Read(path));
        EstimatePackageService.Write(new EstimatePackage { Version = EstimatePackage.CurrentVersion + 1 }, path);
        var ex = Assert.Throws<InvalidDataException>(() => EstimatePackageService.Read(path));
        Assert.Contains("新しい版", ex.Message);
        File.WriteAllText(path, "not json");
        Assert.Throws<InvalidDataException>(() => EstimatePackageService.Read(path));
    }

    [Fact]
    public void Integrity_CheckAndRepair()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        var a = Add(root, "工種", hier: true);
        var wrong = Add(a, "ずれ");
        wrong.Level = 5;
        _repo.Update(wrong);
        var parent = a;
        // Builds 段3 to 段7 at depths 3 to 7, one per step; only 段7 is not a hierarchy row.
        for (int i = 3; i <= 7; i++) parent = Add(parent, "段" + i, hier: i < 7); // 段7 は 7 段目（深すぎる）

        var issues = EstimateIntegrity.Check(_repo.GetSubtreeOf(root.Id), root.Id);
        Assert.Contains(issues, i => i.Id == wrong.Id && i.Kind == IntegrityKind.LevelMismatch && i.StoredLevel == 5 && i.ActualDepth == 3);
        Assert.Contains(issues, i => i.Name == "段7" && i.Kind == IntegrityKind.TooDeep);

        // After Repair, ずれ takes its real depth of 3, and 段7 moves up beside 段6 under 段5.
        Assert.True(EstimateIntegrity.Repair(_repo, _repo.GetSubtreeOf(root.Id), root.Id) > 0);
        var fixedNodes = _repo.GetSubtreeOf(root.Id);
        Assert.Empty(EstimateIntegrity.Check(fixedNodes, root.Id));
        Assert.Equal(3, ByName(fixedNodes, "ずれ").Level);
        Assert.Equal(ByName(fixedNodes, "段6").ParentId, ByName(fixedNodes, "段7").ParentId);
    }

    [Fact]
    public void Lock_TakenRefusedAndStale()
    {
        using var db = new TestDb();
        Assert.True(LockService.TryAcquireEstimate(1, out _));
        Assert.True(LockService.GetEstimate(1)!.IsMine);
        LockService.ReleaseEstimate(1);
        Assert.Null(LockService.GetEstimate(1));

        // Records a lock on estimate 2 held by another session at the current time, so this
        // session cannot take it and learns who holds it.
        TestDb.OtherSession(LockService.EstimateResource(2), DateTime.UtcNow);
        Assert.False(LockService.TryAcquireEstimate(2, out var heldBy));
        Assert.Equal("other (PC-2)", heldBy!.Owner);
        Assert.Contains(2L, LockService.GetEstimateLocks().Keys);

        // A time stamp one minute past StaleAfter makes the lock expired. GetEstimate then reports
        // no lock, and TryAcquireEstimate can take it over.
        TestDb.OtherSession(LockService.EstimateResource(3), DateTime.UtcNow - LockService.StaleAfter - TimeSpan.FromMinutes(1));
        Assert.Null(LockService.GetEstimate(3));
        Assert.True(LockService.TryAcquireEstimate(3, out _));    // 失効したロックは奪える
        Assert.True(LockService.GetEstimate(3)!.IsMine);
        LockService.ReleaseAll();
    }

    [Fact]
    public void SwitchTo_OtherDataFile_ReleasesLocksAndRefusesForeignFile()
    {
        using var db = new TestDb();
        var (root, _, _) = SmallEstimate();
        Assert.True(LockService.TryAcquireEstimate(root.Id, out _));
        var other = Path.Combine(db.Folder, "other.db");
        Database.CreateNew(other);
        // WithDatabase runs the callback on the other file and returns its result, which is why
        // the callback returns 0.
        Database.WithDatabase(other, () => { SmallEstimate("別ファイルの見積"); return 0; });
        try
        {
            Database.SwitchTo(other);
            Assert.Equal("別ファイルの見積", Assert.Single(_repo.GetRoots()).Name);
            Assert.Contains(DatabaseRegistry.GetKnown(), p => DatabaseRegistry.IsSame(p, other));
            // This reads the first file without switching to it, as the CurrentPath check below
            // confirms.
            Assert.Null(Database.WithDatabase(db.Path, () => LockService.PeekEstimate(root.Id)));   // 元のファイルの印は外れた

            var text = Path.Combine(db.Folder, "memo.db");
            File.WriteAllText(text, "見積データではない");
            // A file that is not a data file is refused, and the file switched to stays current.
            Assert.Throws<InvalidDataException>(() => Database.SwitchTo(text));
            Assert.True(DatabaseRegistry.IsSame(other, Database.CurrentPath));
        }
        finally
        {
            // Takes the extra file off the known list so that it does not stay there after the
            // test.
            DatabaseRegistry.Remove(other);
        }
    }

    [Fact]
    public void CopyTo_OtherDataFile_AddsEstimateWithNewIdAndLinks()
    {
        using var db = new TestDb();
        var (root, _, _) = SmallEstimate();
        var target = Path.Combine(db.Folder, "other.db");
        Database.CreateNew(target);
        // The target already has an estimate with ID E-1, so the copy has to take a new ID.
        Database.WithDatabase(target, () => { SmallEstimate("先にある見積"); return 0; });

        var outcome = EstimateCopyService.CopyTo(root.Id, target);

        Assert.Equal(6, outcome.NodeCount);
        Assert.True(outcome.EstimateIdChanged);
        Assert.Equal(db.Path, Database.CurrentPath);              // 元のファイルに戻っている
        var copied = Database.WithDatabase(target, () => _repo.GetAll());
        Assert.Equal(2, copied.Count(n => n.ParentId == null));
        var newRoot = copied.Single(n => n.EstimateId == outcome.EstimateId);
        var sub = Database.WithDatabase(target, () => _repo.GetSubtreeOf(newRoot.Id));
        Assert.Equal(ByName(sub, "クロス").Id, ByName(sub, "クロス2").LinkSourceId);
        Assert.Equal(2, BackupService.Inspect(target).EstimateCount);

        // Copying an estimate into the file it already lives in is refused.
        Assert.Throws<InvalidOperationException>(() => EstimateCopyService.CopyTo(root.Id, db.Path));
    }

    [Fact]
    public void Inspect_RefusesForeignFiles()
    {
        using var db = new TestDb();
        var text = Path.Combine(db.Folder, "memo.db");
        File.WriteAllText(text, "これは見積データではありません。これは見積データではありません。");
        var ex = Assert.Throws<InvalidDataException>(() => BackupService.Inspect(text));
        Assert.Contains("見積データ", ex.Message);

        // 表の無い SQLite ファイルへは写さない
        var otherDb = Path.Combine(db.Folder, "other.sqlite");
        // With Pooling=False, disposing the connection closes the file instead of keeping it open
        // in the pool.
        using (var con = new SqliteConnection($"Data Source={otherDb};Pooling=False"))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "CREATE TABLE t (x)";
            cmd.ExecuteNonQuery();
        }
        var (root, _, _) = SmallEstimate();
        // A SQLite file without the estimate tables is refused as a copy target.
        Assert.Throws<InvalidDataException>(() => EstimateCopyService.CopyTo(root.Id, otherDb));
    }

    [Fact]
    public void Merge_WithAndWithoutWrappingLevel()
    {
        using var db = new TestDb();
        var (source, _, _) = SmallEstimate("結合元", "M-1");
        var target = Add(null, "結合先", hier: true);
        Add(target, "既存工種", hier: true);
        var src = EstimateMergeService.FromEstimate(_repo, source.Id);

        // Wrapping puts the five rows below the source root under one new level-2 row, so 1 + 5 =
        // 6 rows are added. 工種A moves from level 2 to 3, and the link is rebuilt between the new
        // rows.
        var wrapped = EstimateMergeService.Merge(_repo, src, target.Id, new EstimateMergeOptions { WrapInHierarchy = true, WrapName = "追加工事" });
        Assert.Equal(6, wrapped.AddedNodeCount);                  // 包み 1 + 5 行
        var nodes = _repo.GetSubtreeOf(target.Id);
        var wrap = ByName(nodes, "追加工事");
        Assert.Equal(2, wrap.Level);
        Assert.Equal(3, nodes.Single(n => n.Name == "工種A").Level);
        Assert.Equal(nodes.Single(n => n.Name == "クロス").Id, nodes.Single(n => n.Name == "クロス2").LinkSourceId);

        // Without wrapping, the source's two work types join the target's top level after the rows
        // already there.
        var flat = EstimateMergeService.Merge(_repo, src, target.Id, new EstimateMergeOptions { WrapInHierarchy = false });
        Assert.Equal(2, flat.AddedTopCount);
        var tops = _repo.GetChildren(target.Id);
        Assert.Equal(["既存工種", "追加工事", "工種A", "工種B"], tops.Select(n => n.Name));
        Assert.False(flat.Trimmed);

        // 6 段ある結合元を包むと、最下層が削れる
        var deep = Add(null, "深い", hier: true);
        var p = deep;
        for (int i = 2; i <= 6; i++) p = Add(p, "深" + i, hier: i < 6);
        var deepSrc = EstimateMergeService.FromEstimate(_repo, deep.Id);
        // The default options wrap, as Trimmed shows. 深k lands at level k + 1, so 深5 reaches level
        // 6 and 深6, which would sit at level 7, is dropped.
        var trimmed = EstimateMergeService.Merge(_repo, deepSrc, target.Id, new EstimateMergeOptions());
        Assert.True(trimmed.Trimmed);
        Assert.DoesNotContain(_repo.GetSubtreeOf(target.Id), n => n.Name == "深6");
        Assert.Contains(_repo.GetSubtreeOf(target.Id), n => n.Name == "深5" && n.Level == 6);
    }

    [Fact]
    public void BackupThenRestore_BringsDataBack()
    {
        using var db = new TestDb();
        Database.Open(Path.Combine(db.Folder, "現場C.sqlite")); // .db で終わらないデータファイルも戻せる
        var (root, _, _) = SmallEstimate();
        var zip = BackupService.Backup(Path.Combine(db.Folder, "backups"));
        Assert.Matches(@"見積データ_\d{8}_\d{6}\.zip$", zip);
        var info = BackupService.Inspect(zip);
        Assert.Equal(1, info.EstimateCount);
        Assert.Equal(6, info.NodeCount);

        // Deletes the original and adds a different estimate, so that the restore has to replace
        // the whole file.
        _repo.Delete(root.Id);
        Add(null, "後から作った見積", hier: true);
        // After the restore only the original root remains, under its old ID. The data it replaced
        // is kept first in 復元前の退避.
        BackupService.Restore(zip);

        var roots = _repo.GetRoots();
        Assert.Equal("見積", Assert.Single(roots).Name);
        Assert.Equal(6, _repo.GetSubtreeOf(root.Id).Count);
        var safety = Assert.Single(Directory.GetFiles(Path.Combine(db.Folder, "復元前の退避")));
        Assert.Equal(1, BackupService.Inspect(safety).EstimateCount); // 置き換え前のデータ
    }

    [Fact]
    public void DeleteAndUndo_RestoresRowAndLinks()
    {
        using var db = new TestDb();
        var (root, source, target) = SmallEstimate();
        var before = _repo.GetSubtreeOf(root.Id);
        // Undo puts back what these snapshots hold: the deleted row and the rows linked to it,
        // both taken before the delete.
        var deleted = new List<EstimateNode> { DeleteUndoService.Copy(ByName(before, "クロス")) };
        var changed = LinkService.TargetsOf(source.Id, before).Select(DeleteUndoService.Copy).ToList();

        _repo.Delete(source.Id);
        var after = _repo.GetSubtreeOf(root.Id);
        Assert.Null(ByName(after, "クロス2").LinkSourceId);          // リンク元が消えるとリンクが外れる
        Assert.Equal(1000m, ByName(after, "クロス2").EstimateUnitPrice);

        // Undo inserts クロス again under its old ID and restores the link on クロス2 from its snapshot.
        DeleteUndoService.Undo(_repo, new DeleteUndoEntry("行の削除", deleted, changed, source.Id));
        var restored = _repo.GetSubtreeOf(root.Id);
        Assert.Equal(source.Id, ByName(restored, "クロス").Id);
        Assert.Equal(source.Id, ByName(restored, "クロス2").LinkSourceId);

        // リンク元を保存すると、リンクした列だけリンク先へ写る
        var src = ByName(restored, "クロス");
        src.EstimateUnitPrice = 1200;
        src.Name = "クロス改";
        // The price of 1200 reaches クロス2 because the link covers the estimate unit price; the new
        // name does not reach it.
        _repo.Update(src);
        var dst = _repo.GetSubtreeOf(root.Id).Single(n => n.Id == target.Id);
        Assert.Equal(1200m, dst.EstimateUnitPrice);
        Assert.Equal("クロス2", dst.Name);

        // リンクの解除を元に戻すと、解除の間に変わったリンク元の値を写し直す
        var linked = DeleteUndoService.Copy(dst);
        // While the link is off, the source changes to 1300. Undoing the unlink has to pick up
        // 1300, not the 1200 held in the snapshot.
        _repo.SetLink(target.Id, null, 0);
        src.EstimateUnitPrice = 1300;
        _repo.Update(src);
        DeleteUndoService.Undo(_repo, new DeleteUndoEntry("リンクの解除", [], [linked], target.Id));
        Assert.Equal(1300m, _repo.GetSubtreeOf(root.Id).Single(n => n.Id == target.Id).EstimateUnitPrice);
    }

    [Fact]
    public void DuplicateNode_UnderDeepParent_TrimsAndKeepsInnerLinks()
    {
        using var db = new TestDb();
        var (root, _, _) = SmallEstimate();
        var pool = _repo.GetSubtreeOf(root.Id);
        var a = ByName(pool, "工種A");
        var p = root;
        for (int i = 2; i <= 5; i++) p = Add(p, "L" + i, hier: true);   // L5 は 5 段目

        // 工種A and its leaves span two levels. Under L3 they land at levels 4 and 5, but under L5
        // they would land at 6 and 7.
        Assert.False(EstimateService.WouldTrimDescendants(pool, a, ByName(_repo.GetSubtreeOf(root.Id), "L3")));
        Assert.True(EstimateService.WouldTrimDescendants(pool, a, p));
        long copyId = EstimateService.DuplicateNodeUnderTrimmed(_repo, pool, a, p);
        var copy = _repo.GetSubtreeOf(copyId);
        Assert.Equal(6, Assert.Single(copy).Level);                 // 配下は 6 段を超えるので写さない

        // Duplicates the whole estimate under a new name and ID, and the link is rebuilt inside
        // the copy.
        long dupRoot = EstimateService.DuplicateEstimate(_repo, root.Id, "複製", "E-2");
        var dup = _repo.GetSubtreeOf(dupRoot);
        Assert.Equal("E-2", dup.Single(n => n.Id == dupRoot).EstimateId);
        Assert.Equal(ByName(dup, "クロス").Id, ByName(dup, "クロス2").LinkSourceId);
        // The path leaves out the root and joins the ancestors with " > ".
        Assert.Equal("工種A > クロス2", NodePathFormatter.PathOf(ByName(dup, "クロス2"), dup));
    }

    [Fact]
    public void CsvReader_QuotedCellsAndTrailingNewline()
    {
        // Tab-separated input: the second row's first cell is quoted, spans a newline and doubles
        // its quotes, and the trailing CRLF adds no third row.
        var rows = CsvReader.ReadClipboardTable("名称\t数量\r\n\"2行\n\"\"名\"\"\"\t3\r\n");
        Assert.Equal(2, rows.Count);
        Assert.Equal(["2行\n\"名\"", "3"], rows[1]);
        // A trailing comma yields a final empty cell.
        Assert.Equal(["a", "b,c", ""], CsvReader.ReadCsv("a,\"b,c\",")[0]);
    }

    [Fact]
    public void Options_SavedAndReadBack()
    {
        using var db = new TestDb();
        // A fresh file starts with a default tax rate of 10.
        Assert.Equal(10m, OptionsSettings.GetDefaultTaxRate());
        var s = OptionsSettings.GetSnapshot();
        s.AmountRoundMode = RoundMode.Floor;
        s.AutoConvert.Name = new TextConvertRule(TextConvertMode.Narrow, true);
        OptionsSettings.Save(s);
        // With Floor saved as the amount rounding mode, 99.9 rounds down to 99.
        Assert.Equal(99m, Rounding.RoundAmount(99.9m));
        Assert.Equal(TextConvertMode.Narrow, OptionsSettings.GetSnapshot().AutoConvert.Name.Mode);
    }
}
