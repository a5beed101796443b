/*
 * Tests the bulk tools and several settings dialogs. BulkEditService multiplies prices and
 * TextConvert converts text on a small tree built with Add, and linked fields follow their source
 * whatever order the rows come in. Option, page-setting, company and palette dialogs are driven
 * through the Ui helper, and their effects are checked in the repository, in report data or on the
 * main form. xUnit makes a new instance for each test, so _repo is never shared between tests.
 */
using System.Windows.Forms;
using EstimationHelper.Reports;
using Krypton.Toolkit;

namespace EstimationHelper.Tests;

public class ToolsTests
{
    /// <summary>
    /// This is created with the class instance, before the test opens its TestDb.
    /// </summary>
    private readonly NodeRepository _repo = new();

    /// <summary>
    /// Level is the parent's level + 1, starting at 1 for the root, and quantity 1 makes each
    /// amount equal to its price. Later code uses n.Id, so Insert is relied on to fill it in.
    /// </summary>
    private EstimateNode Add(EstimateNode? parent, string name, decimal price = 0, decimal actualPrice = 0, bool hier = false,
        bool subtotal = false, string spec = "", string unit = "")
    {
        var n = new EstimateNode
        {
            ParentId = parent?.Id, Level = (parent?.Level ?? 0) + 1, Name = name, Quantity = 1, EstimateUnitPrice = price,
            ActualQuantity = 1, ActualUnitPrice = actualPrice, IsHierarchy = hier, IsSubtotal = subtotal, Specification = spec, Unit = unit,
        };
        _repo.Insert(n);
        return n;
    }

    /// <summary>
    /// Under leaves out the root.
    /// </summary>
    private List<EstimateNode> Under(EstimateNode root) => _repo.GetSubtreeOf(root.Id).Where(n => n.Id != root.Id).ToList();

    /// <summary>
    /// The result is keyed by Name, so names must be unique within the tree or ToDictionary throws.
    /// </summary>
    private Dictionary<string, EstimateNode> Saved(EstimateNode root) => _repo.GetSubtreeOf(root.Id).ToDictionary(n => n.Name);

    [Fact]
    public void MultiplyPrices_RoundsAndLeavesLinkedPriceToItsSource()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        var a = Add(root, "工種", hier: true);
        var src = Add(a, "クロス", 1001, 700);
        var dst = Add(a, "クロス2", 1001, 500);
        Add(a, "小計", 100, 100, subtotal: true);
        // After this link, クロス2's estimate price follows クロス, while its actual price stays its
        // own.
        _repo.SetLink(dst.Id, src.Id, LinkFields.EstimateUnitPrice);

        // リンク先を先に処理しても、リンク元の新しい単価が古い値で上書きされない
        var rows = Under(root).OrderByDescending(n => n.Id).ToList();
        // Both price columns are multiplied by 1.05 and rounded down. The subtotal row is left
        // out, so only the two クロス rows are counted.
        int count = BulkEditService.MultiplyPrices(_repo, rows, 1.05m, true, true, RoundMode.Floor);

        var after = Saved(root);
        Assert.Equal(2, count);
        Assert.Equal(1051m, after["クロス"].EstimateUnitPrice);     // 1051.05 切り捨て
        Assert.Equal(735m, after["クロス"].ActualUnitPrice);
        Assert.Equal(1051m, after["クロス2"].EstimateUnitPrice);    // リンク元から
        // The unlinked actual price is multiplied on its own, 500×1.05 = 525.
        Assert.Equal(525m, after["クロス2"].ActualUnitPrice);
        Assert.Equal(100m, after["小計"].EstimateUnitPrice);        // 小計行は対象外
    }

    [Fact]
    public void MultiplyPrices_OnlyChosenColumn_SkipsZero()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        Add(root, "塗装", 300, 200);
        Add(root, "ゼロ", 0, 0);

        // Only the estimate column is changed: 300×1.1 = 330. The zero row stays zero and is not
        // counted.
        int count = BulkEditService.MultiplyPrices(_repo, Under(root), 1.1m, true, false, RoundMode.Floor);

        var after = Saved(root);
        Assert.Equal(1, count);                                  // 0 円の行は変わらない
        Assert.Equal(330m, after["塗装"].EstimateUnitPrice);
        Assert.Equal(200m, after["塗装"].ActualUnitPrice);
    }

    [Fact]
    public void ConvertText_CountsChangedRows_AndSkipsLinkedColumn()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        var src = Add(root, "ＡＢＣ", spec: "ｔｙｐｅ １", unit: "ｍ");
        var dst = Add(root, "ＸＹＺ", spec: "ｔｙｐｅ ２");
        Add(root, "abc", spec: "plain");
        _repo.SetLink(dst.Id, src.Id, LinkFields.Specification);

        var rows = Under(root).OrderByDescending(n => n.Id).ToList();
        // Only the name and specification columns are converted. The src and dst rows change and
        // the "abc" row does not, which gives 2.
        int count = BulkEditService.ConvertText(_repo, rows, new[] { "colName", "colSpec" }, TextConvertMode.Narrow, false);

        var after = _repo.GetSubtreeOf(root.Id).ToDictionary(n => n.Id);
        Assert.Equal(2, count);
        Assert.Equal("ABC", after[src.Id].Name);
        Assert.Equal("type 1", after[src.Id].Specification);
        Assert.Equal("ｍ", after[src.Id].Unit);                  // 選んでいない列
        Assert.Equal("XYZ", after[dst.Id].Name);
        Assert.Equal("type 1", after[dst.Id].Specification);     // リンク元の値のまま
    }

    [Fact]
    public void TextConvert_SkipSpace_CaseAndNameTail()
    {
        // With NarrowUpper, full-width letters and digits become half-width upper case.
        Assert.Equal("VVF　2.0", TextConvert.Apply("ｖｖｆ　２．０", TextConvertMode.NarrowUpper, true));   // 空白は残す
        // The expected text shows the first line narrowed and the line after the break widened, so
        // ｻﾔ becomes サヤ.
        Assert.Equal("PF管\nサヤ管", TextConvert.ApplySplitByNewline("ＰＦ管\nｻﾔ管", TextConvertMode.Narrow, false, TextConvertMode.Wide, false));
    }

    [Fact]
    public void 既定に戻すは組み込みの値を見せ_保存した既定はOKで閉じたときに消す()
    {
        using var db = new TestDb();
        SettingsDefaults.SaveOptions(new OptionsSnapshot { DefaultTaxRate = 8m });
        SettingsDefaults.SavePageSettings(new PageSettings { RowsPerPage = 7 });
        // Both dialogs open with the saved defaults loaded.
        using (var options = new OptionsForm(SettingsDefaults.LoadOptions()))
        using (var page = new PageSettingsForm(SettingsDefaults.LoadPageSettings(0)))
        {
            options.Show();
            page.Show();
            Ui.Click(options, "既定に戻す");
            Ui.Click(page, "既定に戻す");
            Assert.True(SettingsDefaults.HasOptions && SettingsDefaults.HasPageSettings); // キャンセルなら残る
            Ui.Click(options, "OK");
            Ui.Click(page, "OK");
        }
        // Pressing OK after 既定に戻す removes both saved defaults.
        Assert.False(SettingsDefaults.HasOptions || SettingsDefaults.HasPageSettings);
    }

    [Fact]
    public void オプション設定の既定の税率で新規見積を作る()
    {
        using var db = new TestDb();
        using var form = Ui.ShowMain();
        Ui.OnNextDialog(options =>
        {
            // The tax rate box is found as the only NumericUpDown with one decimal place.
            Ui.All<NumericUpDown>(options).Single(n => n.DecimalPlaces == 1).Value = 8m;
            Ui.Click(options, "OK");
        });
        Ui.Call(form, "OpenOptionsForm");
        Ui.OnNextDialog(dialog =>
        {
            Ui.All<TextBox>(dialog).First().Text = "新築工事";
            Ui.Click(dialog, "作成");
        });

        // The handlers above are registered before each Call, so they answer the dialogs these
        // calls open.
        Ui.Call(form, "CreateNewEstimate");

        Assert.Equal(8m, new NodeRepository().GetRoots().Single(r => r.Name == "新築工事").TaxRate);
        form.Close();
    }

    [Fact]
    public void オプション設定で実行列を隠すと主画面の実行の列が消える()
    {
        using var db = new TestDb();
        using var form = Ui.ShowMain();
        var columns = MainFormTests.FindGrid(form, "colName").Columns;
        Ui.OnNextDialog(options =>
        {
            // Hiding the execution columns removes actual quantity, actual amount and gross
            // profit, while the estimate amount stays visible.
            Ui.All<CheckBox>(options).Single(c => c.Text.StartsWith("実行数量")).Checked = true;
            Ui.Click(options, "OK");
        });

        Ui.Call(form, "OpenOptionsForm");

        Assert.False(columns["colActQty"].Visible || columns["colActA"].Visible || columns["colGP"].Visible);
        Assert.True(columns["colEstA"].Visible);
        form.Close();
    }

    [Fact]
    public void 自社情報は帳票の発行元になる()
    {
        using var db = new TestDb();
        var root = Add(null, "見積", hier: true);
        string[] values = ["山田建設", "100-0001", "東京都千代田区1-1", "03-1111-2222", "03-1111-3333", "山田"];
        using var dlg = new CompanyInfoForm();
        Ui.OnNextDialog(f =>
        {
            // The values are padded with spaces, and the report must show them trimmed. The text
            // boxes are matched to values in the order Ui.All finds them.
            foreach (var (box, v) in Ui.All<TextBox>(f).Zip(values, (b, v) => (b, v))) box.Text = $" {v} ";
            Ui.Click(f, "保存");
        });
        // The handler above fills and saves the form once ShowDialog opens it.
        dlg.ShowDialog();

        var d = EstimateReportBuilder.Build(_repo, root.Id);
        Assert.Equal(values, [d.IssuerName, d.IssuerPostalCode, d.IssuerAddress, d.IssuerTel, d.IssuerFax, d.IssuerContactPerson]);
    }

    [Fact]
    public void リボンの配色は次の起動でも選んだものになる()
    {
        using var db = new TestDb();
        using (var form = Ui.ShowMain())
        {
            Ui.Call(form, "ApplyRibbonPalette", PaletteMode.Microsoft365White, true); // 配色メニューの「白」
            form.Close();
        }
        new KryptonManager().GlobalPaletteMode = PaletteMode.Microsoft365Silver;   // 次の起動は既定の配色から始まる

        using var next = Ui.ShowMain();

        // The palette saved on the first run must be applied when the main form is shown again.
        Assert.Equal(PaletteMode.Microsoft365White, KryptonManager.CurrentGlobalPaletteMode);
        next.Close();
    }
}
