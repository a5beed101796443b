namespace EstimationHelper.Tests;

/// <summary>マスタ管理の取込 (CSV / Excel の表) と並べ替え。</summary>
public class MasterTests
{
    private static List<List<string>> Csv(string text) => CsvReader.ReadCsv(text);

    [Fact]
    public void CsvImport_AddsThenUpdatesByCode_AndReportsErrors()
    {
        using var db = new TestDb();
        var table = MasterTable.Materials();

        var first = MasterCsvImporter.Preview(table, Csv("品番,名称,単位,単価\nA1,鉄筋,t,\"98,000\"\nA2,型枠,m2,4500\n"));
        Assert.All(first, r => Assert.Equal(MasterCsvAction.Add, r.Action));
        var added = MasterCsvImporter.Apply(table, first);
        Assert.Equal(2, added.Added);

        var second = MasterCsvImporter.Preview(table, Csv("コード,名称,単価\nA1,鉄筋 SD345,99000\nA3,,100\nA4,生コン,abc\n"));
        Assert.Equal(new[] { MasterCsvAction.Update, MasterCsvAction.Error, MasterCsvAction.Error }, second.Select(r => r.Action).ToArray());
        var result = MasterCsvImporter.Apply(table, second);
        Assert.Equal((0, 1, 2), (result.Added, result.Updated, result.Skipped));

        var all = new MaterialRepository().GetAll();
        Assert.Equal(2, all.Count);
        var a1 = all.Single(m => m.Code == "A1");
        Assert.Equal(("鉄筋 SD345", 99000m), (a1.Name, a1.UnitPrice));
    }

    [Fact]
    public void ClipboardImport_WithoutNameColumn_IsRefused()
    {
        using var db = new TestDb();
        var ex = Assert.Throws<InvalidDataException>(() =>
            MasterCsvImporter.Preview(MasterTable.Units(), CsvReader.ReadClipboardTable("記号\t備考\nm\tメートル")));
        Assert.Contains("名称", ex.Message);
    }

    [Fact]
    public void Customers_ImportByName_ThenReorder()
    {
        using var db = new TestDb();
        var table = MasterTable.Customers();
        MasterCsvImporter.Apply(table, MasterCsvImporter.Preview(table, CsvReader.ReadClipboardTable("宛名\t敬称\n山田工務店\t様\n佐藤建設\t御中")));
        var before = new CustomerRepository().GetAll();
        Assert.Equal(new[] { "山田工務店", "佐藤建設" }, before.Select(c => c.Name));

        table.SaveOrder(new[] { (before[1].Id, 1), (before[0].Id, 2) });
        Assert.Equal(new[] { "佐藤建設", "山田工務店" }, new CustomerRepository().GetAll().Select(c => c.Name));
    }
}
