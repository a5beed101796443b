/*
 * Tests master-table maintenance, each against its own temporary database. Cells read from CSV
 * text or a clipboard table go through MasterCsvImporter.Preview, which gives each data row an
 * action of Add, Update or Error. Apply then writes those previewed rows, taking the header row so
 * that only the named columns are written. The tests also cover reordering with SaveOrder,
 * inserting, updating and deleting directly through a MasterTable, and reading CSV files in either
 * of two encodings.
 */
namespace EstimationHelper.Tests;

/// <summary>マスタ管理の追加・編集・削除、取込 (CSV / Excel の表) と並べ替え。</summary>
public class MasterTests
{
    /// <summary>
    /// Returns rows of cells; row 0 is the header, and both Preview and Apply are given it.
    /// </summary>
    private static List<List<string>> Csv(string text) => CsvReader.ReadCsv(text);

    [Fact]
    public void CsvImport_AddsThenUpdatesByCode_AndReportsErrors()
    {
        using var db = new TestDb();
        var table = MasterTable.Materials();

        // The quoted "98,000" must stay one cell despite its comma, and the price must still parse
        // with the thousands separator.
        var firstCells = Csv("品番,名称,単位,単価\nA1,鉄筋,t,\"98,000\"\nA2,型枠,m2,4500\n");
        var first = MasterCsvImporter.Preview(table, firstCells);
        Assert.All(first, r => Assert.Equal(MasterCsvAction.Add, r.Action));
        var added = MasterCsvImporter.Apply(table, firstCells[0], first);
        Assert.Equal(2, added.Added);

        // This header uses コード for the code column and has no 単位 column. A1 already exists, so it
        // becomes an Update. A3 has an empty name and A4 has the price "abc", and the test expects
        // both of them to be Error rows.
        var secondCells = Csv("コード,名称,単価\nA1,鉄筋 SD345,99000\nA3,,100\nA4,生コン,abc\n");
        var second = MasterCsvImporter.Preview(table, secondCells);
        Assert.Equal(new[] { MasterCsvAction.Update, MasterCsvAction.Error, MasterCsvAction.Error }, second.Select(r => r.Action).ToArray());
        var result = MasterCsvImporter.Apply(table, secondCells[0], second);
        // The two Error rows are counted as Skipped, and no row is added.
        Assert.Equal((0, 1, 2), (result.Added, result.Updated, result.Skipped));

        var all = new MaterialRepository().GetAll();
        // The error rows left nothing behind, so only A1 and A2 exist.
        Assert.Equal(2, all.Count);
        var a1 = all.Single(m => m.Code == "A1");
        Assert.Equal(("鉄筋 SD345", 99000m, "t"), (a1.Name, a1.UnitPrice, a1.Unit)); // 単位の列が無いので単位は残る
    }

    [Fact]
    public void ClipboardImport_WithoutNameColumn_IsRefused()
    {
        using var db = new TestDb();
        // The Units table gets a tab-separated table with no 名称 column, and Preview must throw an
        // error that names that column.
        var ex = Assert.Throws<InvalidDataException>(() =>
            MasterCsvImporter.Preview(MasterTable.Units(), CsvReader.ReadClipboardTable("記号\t備考\nm\tメートル")));
        Assert.Contains("名称", ex.Message);
    }

    [Fact]
    public void Customers_ImportByName_ThenReorder()
    {
        using var db = new TestDb();
        var table = MasterTable.Customers();
        // 宛名 is read as the customer name, and rows are added in the order they are pasted.
        var cells = CsvReader.ReadClipboardTable("宛名\t敬称\n山田工務店\t様\n佐藤建設\t御中");
        MasterCsvImporter.Apply(table, cells[0], MasterCsvImporter.Preview(table, cells));
        var before = new CustomerRepository().GetAll();
        Assert.Equal(new[] { "山田工務店", "佐藤建設" }, before.Select(c => c.Name));

        // SaveOrder takes (Id, position) pairs, and swapping positions 1 and 2 must reverse the
        // order GetAll returns.
        table.SaveOrder(new[] { (before[1].Id, 1), (before[0].Id, 2) });
        Assert.Equal(new[] { "佐藤建設", "山田工務店" }, new CustomerRepository().GetAll().Select(c => c.Name));
    }

    [Fact]
    public void UnitPrices_AddEditDelete_ThroughTable()
    {
        using var db = new TestDb();
        var table = MasterTable.UnitPrices();
        var kept = new UnitPriceMaster { Name = "足場", UnitPrice = 1200, SortOrder = 1 };
        var dropped = new UnitPriceMaster { Name = "養生", UnitPrice = 300, SortOrder = 2 };
        // dropped.Id is used later, so Insert is expected to fill in the Id on the passed object.
        table.Insert(kept);
        table.Insert(dropped);

        kept.Name = "枠組足場";
        kept.UnitPrice = 1500;
        table.Update(kept);
        table.DeleteMany(new[] { dropped.Id });

        var left = Assert.Single(table.Load().Cast<UnitPriceMaster>());
        Assert.Equal((kept.Id, "枠組足場", 1500m), (left.Id, left.Name, left.UnitPrice));
    }

    [Fact]
    public void CsvFile_ReadsShiftJisAndUtf8WithBom()
    {
        using var db = new TestDb();
        const string text = "名称,単位\n鉄筋,ｔ\n";
        var sjis = Path.Combine(db.Folder, "sjis.csv");
        var bom = Path.Combine(db.Folder, "bom.csv");
        // One file gets Shift_JIS bytes with no BOM and the other gets UTF-8 with a BOM.
        // ReadFileText is not told which is which, yet must return the same text for both.
        File.WriteAllBytes(sjis, Encoding.GetEncoding(932).GetBytes(text));
        File.WriteAllText(bom, text, new UTF8Encoding(true));

        Assert.Equal(text, CsvReader.ReadFileText(sjis));
        Assert.Equal(text, CsvReader.ReadFileText(bom));
    }
}
