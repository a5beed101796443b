/*
 * Builds report data and PDFs from a seeded estimate that has nested hierarchies, a subtotal row
 * and a 10% expense row. The tests check sections, numbering, totals and tax, trial-license
 * limits, the cover layout and cover fields, hidden amounts, page counts and bookmarks. Page
 * settings saved with PageSettingsRepository before Build are picked up by the builder. PDF text
 * checks call the external pdftotext tool, which separates pages with form feeds.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using EstimationHelper.Licensing;
using EstimationHelper.Reports;
using PdfSharp.Pdf.IO;
using QuestPDF.Fluent;

namespace EstimationHelper.Tests;

/// <summary>見積書・実行予算書の帳票データと PDF。</summary>
public class ReportTests
{
    /// <summary>
    /// テスト工事
    ///   仮設工事 ─ 足場 ─ 足場材 100m2×1,200 / 養生 1式 50,000
    ///           └ 清掃 1式 30,000
    ///   基礎工事 ─ 根切り 20m3×3,000 / 小計 / 諸経費 10%
    /// </summary>
    private static long Seed(NodeRepository repo)
    {
        // The counter is shared across all inserts, so SortOrder rises through the whole tree
        // rather than per parent, while siblings still keep insertion order.
        var sort = 0;
        // Every node gets a 10% tax rate, and its actual price is 80% of its estimate price.
        long add(long? parent, int level, string name, decimal qty = 0, string unit = "", decimal price = 0, bool hier = false, bool subtotal = false, bool expense = false)
            => repo.Insert(new EstimateNode
            {
                ParentId = parent, Level = level, SortOrder = ++sort, Name = name, Quantity = qty, Unit = unit, EstimateUnitPrice = price,
                ActualQuantity = qty, ActualUnit = unit, ActualUnitPrice = price * 0.8m, IsHierarchy = hier, IsSubtotal = subtotal, IsExpense = expense,
                TaxRate = 10m, ConditionsText = level == 1 ? "支払条件: 月末締め翌月末払い" : null,
            });

        var root = add(null, 1, "テスト工事", hier: true);
        // 仮設工事 comes to 100×1,200 + 50,000 + 30,000 = 200,000.
        var temporaryWorks = add(root, 2, "仮設工事", 1, "式", hier: true);
        var scaffold = add(temporaryWorks, 3, "足場", 1, "式", hier: true);
        add(scaffold, 4, "足場材", 100, "m2", 1200);
        add(scaffold, 4, "養生", 1, "式", 50000);
        add(temporaryWorks, 3, "清掃", 1, "式", 30000);
        var foundation = add(root, 2, "基礎工事", 1, "式", hier: true);
        add(foundation, 3, "根切り", 20, "m3", 3000);
        // The subtotal row is added with no name, and the builder labels it 小計.
        add(foundation, 3, "", subtotal: true);
        // The expense row of 10 "%" applies to the 60,000 above it, giving 6,000, so 基礎工事 totals
        // 66,000.
        add(foundation, 3, "諸経費", 10, "%", expense: true);
        return root;
    }

    private static void SavePageSettings(long root, Action<PageSettings> edit)
    {
        var repo = new PageSettingsRepository();
        // GetOrDefault returns this root's saved settings or defaults, which are edited and then
        // saved.
        var ps = repo.GetOrDefault(root);
        edit(ps);
        repo.Save(ps);
    }

    /// <summary>見積書の PDF を書き出し、ページごとの文字 (pdftotext) を返す。</summary>
    private static string[] PdfPages(EstimateReportData data, string path)
    {
        new EstimatePdfDocument(data).GeneratePdf(path);
        // "-" sends the text to standard output. Splitting on form feeds gives one element per
        // page, so element 0 is the cover.
        using var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", $"\"{path}\" -") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 })!;
        return pdftotext.StandardOutput.ReadToEnd().Split('\f');
    }

    [Fact]
    public void Build_SummaryAndDetails_MatchTheRows()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var root = Seed(repo);
        // The subtotal label gets the section name, as 基礎工事 小計, and rows are numbered (1), (2).
        SavePageSettings(root, ps => { ps.SectionSubtotalInsertName = true; ps.NumFmtL2 = NumberingFormat.DigitParens; });

        var data = EstimateReportBuilder.Build(repo, root);

        var summary = data.Sections[0];
        Assert.True(summary.IsSummary);
        Assert.Equal("総括表", summary.Title);
        // The summary numbers use full-width letters.
        Assert.Equal(new[] { ("Ａ", "仮設工事", 200000m), ("Ｂ", "基礎工事", 66000m) }, summary.Rows.Select(r => (r.Number, r.Name, r.Amount)));
        Assert.Equal(("合計", 266000m), (summary.SubtotalLabel, summary.Subtotal));
        // 200,000 + 66,000 = 266,000, 10% tax is 26,600, and the grand total is 292,600. The
        // actual total is 80% of 266,000, which is 212,800.
        Assert.Equal((266000m, 26600m, 292600m), (data.TotalAmount, data.TaxAmount, data.GrandTotal));
        Assert.Equal(212800m, data.ActualTotalAmount);

        var foundation = data.Sections.Single(s => s.ParentName == "基礎工事");
        Assert.Equal((2, "Ｂ", "テスト工事 > 基礎工事"), (foundation.DbLevel, foundation.ParentNumber, foundation.Breadcrumb));
        Assert.Equal("Ｂ 基礎工事 内訳", foundation.Title);
        var rows = foundation.Rows;
        // The subtotal row has no number, so the expense row is numbered (2).
        Assert.Equal(new[] { "(1)", "", "(2)" }, rows.Select(r => r.Number));
        Assert.Equal((20m, "m3", 3000m, 60000m), (rows[0].Quantity, rows[0].Unit, rows[0].UnitPrice, rows[0].Amount));
        Assert.Equal((true, "小計", 60000m), (rows[1].IsSubtotal, rows[1].Name, rows[1].Amount));
        Assert.Equal((10m, "%", 60000m, 6000m), (rows[2].Quantity, rows[2].Unit, rows[2].UnitPrice, rows[2].Amount));
        Assert.Equal(("基礎工事 小計", 66000m), (foundation.SubtotalLabel, foundation.Subtotal));
        Assert.Equal(52800m, foundation.ActualSubtotal);
        // This is the validity text when none is set.
        Assert.Equal("発行日より30日間", data.ValidityText);
    }

    [Fact]
    public void Trial_StopsAtLevel2_AndMaxPrintLevelStopsEarlier()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var root = Seed(repo);
        LicenseService.Initialize(Array.Empty<string>()); // ライセンスキーが無いので無料版
        Assert.True(LicenseService.IsTrial);

        var data = EstimateReportBuilder.Build(repo, root);
        Assert.Equal(new[] { "テスト工事", "仮設工事", "基礎工事" }, data.Sections.Select(s => s.ParentName));
        // The trial limits the depth of sections, so the level-3 hierarchy 足場 gets no section of
        // its own.
        Assert.DoesNotContain(data.Sections, s => s.DbLevel > LicenseService.TrialMaxPrintLevel);

        SavePageSettings(root, ps => ps.MaxPrintLevel = 1);
        // With MaxPrintLevel 1 only the summary section is left.
        Assert.Single(EstimateReportBuilder.Build(repo, root).Sections);
    }

    [Fact]
    public void CoverLayout_SavedInSettings_ReachesTheCover_AndBrokenJsonFallsBackToDefault()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var root = Seed(repo);
        var layout = CoverLayout.CreateDefault();
        layout.Find(CoverLayout.Keys.Title)!.Label = "御見積書（控）";
        layout.Find(CoverLayout.Keys.EstimateName)!.Visible = false;
        // The builder reads the cover layout as JSON stored under CoverLayoutKey.
        AppSettings.SetString(EstimateReportBuilder.CoverLayoutKey, System.Text.Json.JsonSerializer.Serialize(layout));
        var cover = PdfPages(EstimateReportBuilder.Build(repo, root), Path.Combine(db.Folder, "cover.pdf"))[0];
        Assert.Contains("御見積書（控）", cover);
        Assert.DoesNotContain("テスト工事", cover); // 件名を隠した

        // Unreadable JSON must fall back to the default layout rather than throw.
        AppSettings.SetString(EstimateReportBuilder.CoverLayoutKey, "{壊れた");
        Assert.Equal(CoverLayout.CreateDefault().Find(CoverLayout.Keys.Title)!.Label, EstimateReportBuilder.Build(repo, root).CoverLayout.Find(CoverLayout.Keys.Title)!.Label);
    }

    [Fact]
    public void CoverInfo_SavedOnTheRoot_ReachesTheCover()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        Seed(repo);
        var root = repo.GetRoots().Single();
        root.CustomerId = new CustomerRepository().Insert(new Customer { Name = "山田建設株式会社" });
        (root.EstimateId, root.ProjectLocation, root.IssueDate, root.CoverValidityText, root.CoverRemarks) = ("MH-0042", "横浜市中区本町1-2", "2026-04-01", "発行日より60日間", "足場の運搬費を含む");
        repo.Update(root); // EstimateCoverForm の保存と同じく見積の最上位へ
        var cover = PdfPages(EstimateReportBuilder.Build(repo, root.Id), Path.Combine(db.Folder, "cover.pdf"))[0];
        // The ISO issue date must come out in Japanese year-month-day form, and the grand total as
        // "¥ 292,600-".
        foreach (var s in new[] { "山田建設株式会社", "MH-0042", "横浜市中区本町1-2", "2026年4月1日", "発行日より60日間", "足場の運搬費を含む", "¥ 292,600-" })
            Assert.Contains(s, cover);
    }

    [Fact]
    public void PageSettings_HideAmount_TakesTheAmountsOffThePdf()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var root = Seed(repo);
        var path = Path.Combine(db.Folder, "estimate.pdf");
        // Checking first that the total appears shows that its later absence comes from
        // HideAmount.
        Assert.Contains("292,600", string.Concat(PdfPages(EstimateReportBuilder.Build(repo, root), path)));

        SavePageSettings(root, ps => ps.HideAmount = true); // ページ設定の「金額を印刷しない」
        var text = string.Concat(PdfPages(EstimateReportBuilder.Build(repo, root), path));
        foreach (var amount in new[] { "292,600", "266,000", "26,600" }) Assert.DoesNotContain(amount, text); // 合計・消費税・表紙の金額
        Assert.Contains("3,000", text); // 単価は残る
    }

    [Fact]
    public void License_WrongOrEmptyKey_IsRefused_AndNoLicenseFileIsWritten()
    {
        using var db = new TestDb();
        var store = new KeyLicenseStore(); // LicenseKeyDialog の OK が呼ぶ保存先
        Assert.False(store.Apply("EH01-0001-0000-0000")); // 形は合うが検査の桁が違う
        Assert.False(store.Apply(""));
        Assert.False(store.IsPurchased);
        // A refused key must not create a license file.
        Assert.False(File.Exists(KeyLicenseStore.FilePath));
    }

    [Fact]
    public void License_FullArgument_StaysFree()
    {
        using var db = new TestDb();
        // The --full argument unlocks nothing, and the edition stays the free one.
        LicenseService.Initialize(new[] { "--full" });
        Assert.Equal((true, "無料版"), (LicenseService.IsTrial, LicenseService.EditionName));
    }

    [Fact]
    public void Pdf_PageCountsMatchTheFile_AndBookmarksAreAdded()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        var root = Seed(repo);
        SavePageSettings(root, ps => ps.RowsPerPage = 2);
        var data = EstimateReportBuilder.Build(repo, root);

        var counts = EstimatePdfDocument.SectionPageCounts(data);
        // With two rows per page, a section's page count is max(1, (rows+1)/2). The 基礎工事 section's
        // three rows give (3+1)/2 = 2 pages, and a section with no rows still gets one.
        Assert.Equal(data.Sections.Select(s => Math.Max(1, (s.Rows.Count + 1) / 2)), counts);
        Assert.Contains(counts, c => c > 1);

        var path = Path.Combine(db.Folder, "estimate.pdf");
        new EstimatePdfDocument(data).GeneratePdf(path);
        using (var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            Assert.Equal(2 + counts.Sum(), pdf.PageCount); // 表紙・条件書・区分

        // TryAddBookmarks changes the file in place. The top level must hold only the three titles
        // checked.
        Assert.True(PdfBookmarkWriter.TryAddBookmarks(path, data));
        using (var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            Assert.Equal(new[] { "表紙", "見積条件書", "総括表" }, pdf.Outlines.Select(o => o.Title));

        var budget = Path.Combine(db.Folder, "budget.pdf");
        new BudgetPdfDocument(data).GeneratePdf(budget);
        using (var pdf = PdfReader.Open(budget, PdfDocumentOpenMode.Import))
            Assert.Equal(BudgetPdfDocument.SectionPageCounts(data).Sum(), pdf.PageCount);
    }

    [Fact]
    public void Pdf_LongConditions_ContinueOnNextPages_AndBookmarksStayRight()
    {
        using var db = new TestDb();
        var repo = new NodeRepository();
        Seed(repo);
        var root = repo.GetRoots().Single();
        // 140 lines make the conditions run over several pages.
        root.ConditionsText = string.Join("\n", Enumerable.Range(1, 140).Select(i => $"第{i}条 本工事の条件"));
        repo.Update(root);
        var data = EstimateReportBuilder.Build(repo, root.Id);

        var path = Path.Combine(db.Folder, "estimate.pdf");
        var text = string.Concat(PdfPages(data, path));
        Assert.True(PdfBookmarkWriter.TryAddBookmarks(path, data));
        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // The front pages are whatever is left after the section pages are taken away.
        var frontPages = pdf.PageCount - EstimatePdfDocument.SectionPageCounts(data).Sum();
        Assert.True(frontPages > 3); // 表紙の後に条件書が複数ページ
        // The clauses must appear in order and exactly once each, with none lost or repeated at
        // page breaks.
        var clauses = Regex.Matches(text, @"第(\d+)条").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value));
        Assert.Equal(Enumerable.Range(1, 140), clauses); // 最後の条まで、各条1回ずつ
        // Each bookmark's destination page is turned into a page index: 0 for the cover, 1 for the
        // conditions, and the first page after the front pages for the summary.
        Assert.Equal(new[] { ("表紙", 0), ("見積条件書", 1), ("総括表", frontPages) }, pdf.Outlines.Select(o => (o.Title, pdf.Pages.Cast<object>().ToList().IndexOf(o.DestinationPage))));
    }
}
