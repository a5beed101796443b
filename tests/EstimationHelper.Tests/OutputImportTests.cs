/*
 * Seeds a small estimate and checks every output path built on it. EstimateReportBuilder data
 * feeds the Excel and template exporters. Subtrees totalled by NodeAggregator feed CsvExporter and
 * the clipboard text. BCS CSV is written and read back as a new root. A package file is merged
 * into another estimate, and CSV and Excel imports are driven through the main form's dialogs.
 * Output files get Guid names and are deleted by the test that made them.
 */
using System.Windows.Forms;
using ClosedXML.Excel;
using EstimationHelper.Reports;

namespace EstimationHelper.Tests;

/// <summary>出力(Excel・ひな型・CSV・BCS CSV・全体をコピー)と BCS CSV 取込。</summary>
public class OutputImportTests
{
    /// <summary>
    /// Output files go in the system temp folder, not TestDb.Folder, so the sheet-name test can run
    /// without a TestDb.
    /// </summary>
    private static readonly string Dir = Path.GetTempPath();

    /// <summary>見積「テスト見積」: 仮設工事(足場 10m2×1,500 / 養生 1式×20,000)、解体工事 > 内装(撤去 2人工×25,000)</summary>
    private static long Seed(NodeRepository repo)
    {
        // SortOrder is the parent's current child count, so siblings get 0, 1, 2… in insertion
        // order; the ternary means parent!.Value is read only below level 1. The actual price is
        // 80% of the estimate price, for example 1,500 becomes 1,200. Only the level-1 node gets
        // an EstimateId and conditions text.
        long Add(long? parent, int level, string name, bool hierarchy = false, decimal qty = 0, string unit = "", decimal price = 0) =>
            repo.Insert(new EstimateNode
            {
                ParentId = parent, Level = level, Name = name, IsHierarchy = hierarchy,
                Quantity = qty, Unit = unit, EstimateUnitPrice = price, ActualQuantity = qty, ActualUnit = unit, ActualUnitPrice = price * 0.8m,
                SortOrder = level == 1 ? 0 : repo.GetChildren(parent!.Value).Count,
                EstimateId = level == 1 ? "T-1" : null, ConditionsText = level == 1 ? "支払: 月末締め" : null,
            });
        // The totals the asserts expect are 仮設工事 10×1,500 + 20,000 = 35,000 and 解体工事 2×25,000 =
        // 50,000, so the pre-tax total is 85,000.
        long root = Add(null, 1, "テスト見積");
        long kasetsu = Add(root, 2, "仮設工事", true);
        Add(kasetsu, 3, "足場", qty: 10, unit: "m2", price: 1500);
        Add(kasetsu, 3, "養生", qty: 1, unit: "式", price: 20000);
        long kaitai = Add(root, 2, "解体工事", true);
        long naisou = Add(kaitai, 3, "内装", true);
        Add(naisou, 4, "撤去", qty: 2, unit: "人工", price: 25000);
        return root;
    }

    private static List<EstimateNode> Nodes(NodeRepository repo, long root)
    {
        var nodes = repo.GetSubtreeOf(root);
        // The hierarchy rows have no amount until Compute fills in their totals, and the CSV
        // asserts rely on them, for example 35,000 for 仮設工事.
        NodeAggregator.Compute(nodes);
        return nodes;
    }

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens.
    /// </summary>
    private static string TempFile(string ext) => Path.Combine(Dir, $"eh_out_{Guid.NewGuid():N}{ext}");

    [Fact]
    public void Excel出力は区分ごとのシートに行を書き合計は数値になる()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var data = EstimateReportBuilder.Build(repo, Seed(repo));
        var path = TempFile(".xlsx");

        ExcelExporter.Export(data, new ExcelExportOptions(), path);

        using (var wb = new XLWorkbook(path))
        {
            Assert.Equal(data.Sections.Count, wb.Worksheets.Count);
            var summary = wb.Worksheet(1);
            // This finds the cell holding the first section's subtotal label, then reads the cell
            // five columns to its right. That cell must hold a real number, not text, with the
            // value 35,000 + 50,000.
            var total = summary.CellsUsed().Single(c => c.GetString() == data.Sections[0].SubtotalLabel).CellRight(5);
            Assert.True(total.Value.IsNumber);
            Assert.Equal(85000d, total.GetDouble());
            Assert.Equal((double)data.GrandTotal, summary.CellsUsed().Single(c => c.GetString() == "税込合計").CellRight(5).GetDouble());
            Assert.Contains(wb.Worksheets, ws => ws.CellsUsed().Any(c => c.GetString() == "足場"));
        }

        // On one combined sheet, each section's subtotal label appears once. With IncludeHeaders
        // off, the page-header name is left out.
        ExcelExporter.Export(data, new ExcelExportOptions { SplitSheetsByLevel = false, IncludeHeaders = false }, path);
        using (var wb = new XLWorkbook(path))
        {
            var ws = Assert.Single(wb.Worksheets);
            Assert.Equal(data.Sections.Count, ws.CellsUsed().Count(c => data.Sections.Any(s => s.SubtotalLabel == c.GetString())));
            Assert.DoesNotContain(ws.CellsUsed(), c => c.GetString() == data.PageSettings.HdrName);
        }
        File.Delete(path);
    }

    [Fact]
    public void Excelのシート名は31文字以内で使えない文字を除き重複しない()
    {
        // A 40-character title checks the 31-character limit on sheet names.
        var long40 = new string('工', 40);
        var data = new EstimateReportData
        {
            EstimateName = "x",
            Sections = new[] { "A/B:C*?[1]", "A/B:C*?[1]", long40, long40 }
                .Select(t => new ReportSection { Title = t }).ToList(),
        };
        var path = TempFile(".xlsx");

        ExcelExporter.Export(data, new ExcelExportOptions(), path);

        using var wb = new XLWorkbook(path);
        var names = wb.Worksheets.Select(w => w.Name).ToList();
        // Removing / : * ? [ ] turns "A/B:C*?[1]" into "ABC1", and the duplicate gets "(2)". The
        // long title is cut to 31 characters, and its duplicate is cut to 28 so that adding "(2)"
        // brings it back to exactly 31.
        Assert.Equal(new[] { "ABC1", "ABC1(2)", new string('工', 31), new string('工', 28) + "(2)" }, names);
        File.Delete(path);
    }

    private static string MakeTemplate(params string[] sheets)
    {
        var path = TempFile(".xlsx");
        using var wb = new XLWorkbook();
        // The mark in A20 lets the test check that sheets copied from the template keep the
        // template's own content.
        foreach (var s in sheets) wb.AddWorksheet(s).Cell("A20").Value = "ひな型の印";
        wb.SaveAs(path);
        return path;
    }

    [Fact]
    public void ひな型出力は表紙のセルと区分ごとのシートと条件書を埋める()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var data = EstimateReportBuilder.Build(repo, Seed(repo));
        var settings = ExcelTemplateSettings.CreateDefault();
        settings.TemplatePath = MakeTemplate("表紙", "内訳", "条件書");
        var path = TempFile(".xlsx");

        ExcelTemplateExporter.Export(data, settings, path);

        using var wb = new XLWorkbook(path);
        // With the default settings the cover gets the estimate name in C6 and the pre-tax total
        // of 85,000 in C12.
        Assert.Equal("テスト見積", wb.Worksheet("表紙").Cell("C6").GetString());
        Assert.Equal(85000d, wb.Worksheet("表紙").Cell("C12").GetDouble());
        // The 内訳 sheet serves as a pattern and is removed, leaving 表紙, 条件書 and one copy per
        // section.
        Assert.False(wb.Worksheets.Contains("内訳"));
        Assert.Equal(2 + data.Sections.Count, wb.Worksheets.Count);
        var first = wb.Worksheet(2);
        Assert.Equal(data.Sections[0].Title, first.Cell("A1").GetString());
        Assert.Equal("ひな型の印", first.Cell("A20").GetString());
        // With the default settings the detail rows start at B10.
        Assert.Equal(data.Sections[0].Rows[0].Name, first.Cell("B10").GetString());
        Assert.Equal("支払: 月末締め", wb.Worksheet("条件書").Cell("A3").GetString());
        File.Delete(path);
        File.Delete(settings.TemplatePath);
    }

    [Fact]
    public void ひな型にシートが無いとその名前を知らせる()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var data = EstimateReportBuilder.Build(repo, Seed(repo));
        var settings = ExcelTemplateSettings.CreateDefault();
        settings.TemplatePath = MakeTemplate("表紙", "内訳");
        var path = TempFile(".xlsx");

        // The template has no 条件書 sheet, so the export must throw an error that names it and must
        // not leave an output file.
        var ex = Assert.Throws<InvalidOperationException>(() => ExcelTemplateExporter.Export(data, settings, path));

        Assert.Contains("条件書", ex.Message);
        Assert.False(File.Exists(path));
        File.Delete(settings.TemplatePath);
    }

    [Fact]
    public void CSVは明細行のみと全行で行が変わりShiftJISで書く()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var nodes = Nodes(repo, Seed(repo));
        var path = TempFile(".csv");
        var sjis = Encoding.GetEncoding(932);

        CsvExporter.Export(nodes, new CsvExportOptions { Layout = CsvLayout.LeafOnly, Encoding = CsvTextEncoding.ShiftJis }, path);
        var bytes = File.ReadAllBytes(path);
        // The CSV is decoded as Shift_JIS and split on CRLF after trailing whitespace is trimmed.
        var leaf = sjis.GetString(bytes).TrimEnd().Split(new[] { "\r\n" }, StringSplitOptions.None);

        // Comparing raw bytes shows that the Shift_JIS file starts directly with the header, with
        // nothing before it.
        Assert.Equal(sjis.GetBytes("階層,上位階層,名称"), bytes.Take(sjis.GetByteCount("階層,上位階層,名称")));
        Assert.Equal(4, leaf.Length);
        // Exported levels are one less than the stored Level, and the parent path leaves out the
        // root. 撤去 is stored at Level 4, so it shows as 3 under "解体工事 > 内装", with an amount of
        // 2×25,000 = 50,000. LeafOnly gives the header plus the three leaf rows.
        Assert.Contains("3,解体工事 > 内装,撤去,,2,人工,25000,50000,", leaf);

        CsvExporter.Export(nodes, new CsvExportOptions
        {
            Layout = CsvLayout.AllRows, Encoding = CsvTextEncoding.Utf8Bom, IncludeExecution = true, IncludeHeaderRow = false,
        }, path);
        bytes = File.ReadAllBytes(path);
        // Decoding starts after the 3-byte BOM, which is checked separately just below.
        var all = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).TrimEnd().Split(new[] { "\r\n" }, StringSplitOptions.None);

        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        Assert.Equal(6, all.Length);
        // All six non-root nodes appear with no header. With the execution columns on, 仮設工事 shows
        // 35,000, then the actual amount 28,000 (80%) and the difference 7,000.
        Assert.Equal("1,,仮設工事,,,,,35000,,,,,28000,7000,", all[0]);
        File.Delete(path);
    }

    [Fact]
    public void BCSCSVを書いて読むと同じ木の新しい見積になる()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        long root = Seed(repo);
        var path = TempFile(".csv");

        BcsCsv.Write(repo.GetSubtreeOf(root), root, path);
        // Read inserts a new tree and returns its new root id, so two roots exist afterwards.
        long copy = BcsCsv.Read(path);

        Assert.NotEqual(root, copy);
        Assert.Equal(2, repo.GetRoots().Count);
        Assert.Equal(Shape(repo, root), Shape(repo, copy));
        File.Delete(path);
    }

    /// <summary>
    /// The 0.## format keeps differences in trailing zeros from making the two trees compare as
    /// different.
    /// </summary>
    private static List<string> Shape(NodeRepository repo, long root) =>
        CsvExporterOrder(repo.GetSubtreeOf(root))
            .Select(n => $"{n.Level}|{n.Name}|{n.Quantity:0.##}|{n.Unit}|{n.EstimateUnitPrice:0.##}|{n.ActualUnitPrice:0.##}|{n.IsHierarchy}")
            .ToList();

    private static IEnumerable<EstimateNode> CsvExporterOrder(List<EstimateNode> nodes)
    {
        // The walk is pre-order, with children sorted by SortOrder. Single requires exactly one
        // node with a null parent in the list.
        IEnumerable<EstimateNode> Walk(EstimateNode n) =>
            new[] { n }.Concat(nodes.Where(c => c.ParentId == n.Id).OrderBy(c => c.SortOrder).SelectMany(Walk));
        return Walk(nodes.Single(n => n.ParentId == null));
    }

    [Fact]
    public void BCSCSVでないファイルや階層の飛びは何も追加せず知らせる()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var path = TempFile(".csv");

        // A plain CSV without the BCS header is rejected.
        File.WriteAllText(path, "名称,数量\r\n足場,1\r\n");
        Assert.Throws<InvalidDataException>(() => BcsCsv.Read(path));

        long root = Seed(repo);
        BcsCsv.Write(repo.GetSubtreeOf(root), root, path);
        var lines = File.ReadAllLines(path, Encoding.GetEncoding(932)).ToList();
        // A file with only the header and a blank row must also be rejected.
        File.WriteAllLines(path, [lines[0], " "], Encoding.GetEncoding(932)); // 見出しと空白だけの行
        Assert.Throws<InvalidDataException>(() => BcsCsv.Read(path));
        // A level-6 row after the last level-4 row skips a level. The error must give its line
        // number, and nothing may be added, so one root is still the only root.
        lines.Add("6,深すぎる行");
        File.WriteAllLines(path, lines, Encoding.GetEncoding(932));
        var ex = Assert.Throws<InvalidDataException>(() => BcsCsv.Read(path));

        Assert.Contains("9 行目", ex.Message);
        Assert.Single(repo.GetRoots());
        File.Delete(path);
    }

    [Fact]
    public void 全体をコピーの文字列は行をタブ区切りで並べる()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        // The clipboard text is tab-separated, and its level and parent-path columns follow the
        // same rules as the CSV.
        var text = CsvExporter.ClipboardText(Nodes(repo, Seed(repo)));
        var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);

        Assert.Equal("階層\t上位階層\t名称\t摘要\t数量\t単位\t単価\t金額\t備考", lines[0]);
        // Seven elements means the header plus six rows, with no line break after the last row.
        Assert.Equal(7, lines.Length);
        Assert.Contains("2\t仮設工事\t足場\t\t10\tm2\t1500\t15000\t", lines);
        // The hierarchy row 内装 has empty quantity, unit and price columns but still carries its
        // computed amount of 50,000.
        Assert.Contains("2\t解体工事\t内装\t\t\t\t\t50000\t", lines);
    }

    [Fact]
    public void ファイルと結合は見積ファイルの行を開いている見積の末尾に足す()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        long source = Seed(repo);
        var path = Path.Combine(db.Folder, "結合元.u1est");
        EstimatePackageService.Write(EstimatePackageService.BuildPackage(source), path);
        long target = repo.Insert(new EstimateNode { Level = 1, Name = "結合先", IsHierarchy = true });

        // With WrapInHierarchy off, the source's six non-root nodes go straight under the target.
        // Skipping the root lets the two shapes be compared.
        var outcome = EstimateMergeService.Merge(repo, EstimateMergeService.FromFile(path), target, new EstimateMergeOptions { WrapInHierarchy = false });

        Assert.Equal(6, outcome.AddedNodeCount);
        Assert.Equal(Shape(repo, source).Skip(1), Shape(repo, target).Skip(1));
    }

    /// <summary>次に開くファイル選択の画面で path を開き、続く貼り付けの画面で「追加」を押す。</summary>
    private static void OpenThenAdd(string path) => Ui.OnNextDialog(open =>
    {
        // The paste dialog opens after the file dialog closes, so its handler must be registered
        // before the file is accepted.
        Ui.OnNextDialog(paste => Ui.Click(paste, "追加"));
        var name = Ui.All<ComboBox>(open).Single(c => c.DropDownStyle == ComboBoxStyle.DropDown); // ファイル名の欄
        name.Text = Path.GetDirectoryName(path); // 先にそのフォルダへ移る (前回のフォルダが消えていても開けるように)
        open.AcceptButton.PerformClick();
        name.Text = path;
        open.AcceptButton.PerformClick();
    });

    [Fact]
    public void CSV取込とExcel取込は表の行を金額つきで開いている階層に足す()
    {
        using var db = new TestDb();
        using var form = Ui.ShowMain();
        var csv = Path.Combine(db.Folder, "取込.csv");
        File.WriteAllText(csv, "名称,数量,単位,単価\r\n型枠,2,m2,\"1,500\"\r\n", Encoding.GetEncoding(932));
        var xlsx = Path.Combine(db.Folder, "取込.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("内訳");
            ws.Cell("A1").InsertData(new[] { new object[] { "名称", "数量", "単位", "単価" }, ["鉄筋", 2.5, "t", 90000] });
            wb.SaveAs(xlsx);
        }

        // Each OpenThenAdd registers its handlers before the Ui.Call that opens the dialogs.
        OpenThenAdd(csv);
        Ui.Call(form, "ImportGenericCsv");
        OpenThenAdd(xlsx);
        Ui.Call(form, "ImportExcel");

        var grid = MainFormTests.FindGrid(form, "colName");
        // 後の取込は、前の取込で選ばれた先頭の行の上に入る
        Assert.Equal(["鉄筋 225,000", "型枠 3,000"], Enumerable.Range(0, 2).Select(i => $"{grid["colName", i].FormattedValue} {grid["colEstA", i].FormattedValue}"));
        form.Close();
    }
}
