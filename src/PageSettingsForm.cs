using System.Drawing.Text;
using System.Reflection;
using EstimationHelper.Data;
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>
/// 見積ごとのページ設定（行数・余白・列見出し・ヘッダー/フッター・番号・印刷しない項目・文言・色・書体）の編集ダイアログ。
/// </summary>
public sealed class PageSettingsForm : Form
{
    /// <summary>
    /// The order must match the enum's numeric values, because Bind looks labels up with
    /// (int)value. A value past the end throws.
    /// </summary>
    private static readonly string[] HeaderFooterLabels =
    {
        "なし", "区分の題", "件名", "見積ID", "発行日", "会社名", "階層の経路", "ページ番号", "ページ / 総ページ", "総ページ数", "工事場所", "御客様名",
    };

    /// <summary>
    /// Indexed by (int)NumberingFormat, so the order must follow the enum values.
    /// </summary>
    private static readonly string[] NumberingLabels =
    {
        "全角英字（Ａ, Ｂ, Ｃ）", "全角数字（１, ２, ３）", "半角数字（1, 2, 3）", "数字＋右かっこ（1), 2)）", "かっこ付き数字（(1), (2)）", "番号なし",
    };

    /// <summary>
    /// The keys are PrintFontSet property names. A property without an entry shows its raw name.
    /// </summary>
    private static readonly Dictionary<string, string> FontLabels = new()
    {
        ["Header"] = "列見出し", ["Number"] = "番号", ["Name"] = "名称", ["Spec"] = "摘要", ["Qty"] = "数量", ["Unit"] = "単位",
        ["UnitPrice"] = "単価", ["Amount"] = "金額", ["Remarks"] = "備考", ["Subtotal"] = "小計", ["Total"] = "合計",
    };

    /// <summary>
    /// Each row registers one load/save pair. LoadAll and SaveAll run them in registration order.
    /// </summary>
    private readonly List<(Action<PageSettings> Load, Action<PageSettings> Save)> _binds = new();
    private readonly string[] _families;

    /// <summary>編集したページ設定（OK のときに値が入る）。</summary>
    public PageSettings Result { get; }

    /// <summary>「既定に戻す」を押した。保存した既定は OK で閉じたときに消す。</summary>
    private bool _clearDefault;

    public PageSettingsForm(PageSettings settings)
    {
        DialogKit.Prepare(this, "ページ設定", 560, 560);
        AppIcon.Apply(this);
        // Result is the instance passed in, and SaveAll writes into it directly. "Save as default"
        // also writes into it, even if the dialog is later cancelled.
        Result = settings;
        // Font names are read once. The using block disposes the collection straight after.
        using (var fonts = new InstalledFontCollection()) _families = fonts.Families.Select(f => f.Name).ToArray();
        var tabs = new TabControl { Dock = DockStyle.Fill };

        var t = DialogKit.Tab(tabs, "用紙・行");
        Bind(t, "1ページの行数", nameof(PageSettings.RowsPerPage), 1, 100);
        Bind(t, "行の高さ(pt)", nameof(PageSettings.RowHeightPt), 10, 100);
        Bind(t, "上の余白(mm)", nameof(PageSettings.MarginTopMm), 0, 60);
        Bind(t, "下の余白(mm)", nameof(PageSettings.MarginBottomMm), 0, 60);
        Bind(t, "左の余白(mm)", nameof(PageSettings.MarginLeftMm), 0, 60);
        Bind(t, "右の余白(mm)", nameof(PageSettings.MarginRightMm), 0, 60);
        // The upper bound follows PageSettings.MaxLevel.
        Bind(t, "印刷する階層（まで）", nameof(PageSettings.MaxPrintLevel), 1, PageSettings.MaxLevel);
        Bind(t, "数量を印刷しない（単価・金額も）", nameof(PageSettings.HideQuantity));
        Bind(t, "単価を印刷しない", nameof(PageSettings.HideUnitPrice));
        Bind(t, "金額を印刷しない", nameof(PageSettings.HideAmount));
        Bind(t, "一式の行は単価を印刷しない", nameof(PageSettings.HideUnitPriceForLumpSum));

        t = DialogKit.Tab(tabs, "列見出し・文言");
        // These names must match PageSettings properties exactly. An unknown name fails at the !
        // in Bind while the dialog is being built.
        foreach (var (label, prop) in new[]
        {
            ("番号の列", "HdrNumber"), ("名称の列", "HdrName"), ("摘要の列", "HdrSpec"), ("数量の列", "HdrQty"),
            ("単位の列", "HdrUnit"), ("単価の列", "HdrUnitPrice"), ("金額の列", "HdrAmount"), ("備考の列", "HdrRemarks"),
            ("総括表の題", "SummarySectionTitle"), ("内訳の題", "DetailSectionTitle"), ("総括表の合計行", "SummaryTotalLabel"),
            ("区分の小計行", "SectionSubtotalLabel"), ("下位区分の小計行", "InnerSubtotalLabel"),
        })
        {
            Bind(t, label, prop);
        }
        Bind(t, "区分の小計行に名称を入れる", nameof(PageSettings.SectionSubtotalInsertName));

        t = DialogKit.Tab(tabs, "ヘッダー・番号");
        foreach (var (label, prop) in new[]
        {
            ("ヘッダー左", "HeaderLeft"), ("ヘッダー中央", "HeaderCenter"), ("ヘッダー右", "HeaderRight"),
            ("フッター左", "FooterLeft"), ("フッター中央", "FooterCenter"), ("フッター右", "FooterRight"),
        })
        {
            Bind(t, label, prop);
        }
        // Builds the names NumFmtL1 up to NumFmtL{MaxLevel}. For example, if MaxLevel is 5, that
        // is NumFmtL1 to NumFmtL5.
        for (int level = 1; level <= PageSettings.MaxLevel; level++) Bind(t, $"第{level}階層の番号", $"NumFmtL{level}");

        t = DialogKit.Tab(tabs, "色");
        foreach (var (label, prop) in new[]
        {
            ("列見出しの行", "ColorHeader"), ("合計の行", "ColorTotal"), ("総括表の上位の行", "ColorParent"),
            ("区分の小計行", "ColorSectionSubtotal"), ("下位区分の小計行", "ColorInnerSubtotal"),
        })
        {
            BindColor(t, label, prop);
        }
        Bind(t, "実行予算書には色を付けない", nameof(PageSettings.BudgetNoColor));

        t = DialogKit.Tab(tabs, "書体");
        // Every PrintFontSpec property on PrintFontSet gets a row, so adding such a property adds
        // a row with no change here.
        foreach (var p in typeof(PrintFontSet).GetProperties().Where(p => p.PropertyType == typeof(PrintFontSpec)))
        {
            BindFont(t, FontLabels.TryGetValue(p.Name, out var label) ? label : p.Name, p);
        }

        Controls.Add(tabs);
        var ok = DialogKit.AddButtons(this,
            DialogKit.Button("既定として保存", () =>
            {
                // Saving as the default cancels any pending clear, so OK does not then erase the
                // default just stored.
                _clearDefault = false;
                SaveAll();
                SettingsDefaults.SavePageSettings(Result);
                CenteredMessage.Show("いまの設定を新しい見積の既定として保存しました。", "ページ設定");
            }),
            DialogKit.Button("既定に戻す", () =>
            {
                _clearDefault = true;
                // This only loads the defaults into the controls. Result and the stored default
                // change only when OK is pressed.
                LoadAll(PageSettings.CreateDefault(Result.EstimateRootId));
            }));
        ok.Click += (_, _) =>
        {
            SaveAll();
            if (_clearDefault) SettingsDefaults.ClearPageSettings();
        };
        // Values are loaded after every row is registered, so each control gets its value.
        LoadAll(settings);
    }

    private void LoadAll(PageSettings s)
    {
        foreach (var b in _binds) b.Load(s);
    }

    private void SaveAll()
    {
        foreach (var b in _binds) b.Save(Result);
    }

    /// <summary>プロパティの型に合った入力欄を1行足す（文字・真偽・列挙・数値）。</summary>
    private void Bind(TableLayoutPanel t, string label, string prop, decimal min = 0, decimal max = 0)
    {
        var p = typeof(PageSettings).GetProperty(prop)!;
        Control control;
        Action<PageSettings> load, save;
        if (p.PropertyType == typeof(string))
        {
            var box = new TextBox { Width = 240 };
            load = s => box.Text = (string)p.GetValue(s);
            save = s => p.SetValue(s, box.Text);
            control = box;
        }
        else if (p.PropertyType == typeof(bool))
        {
            var check = new CheckBox { Text = label, AutoSize = true };
            load = s => check.Checked = (bool)p.GetValue(s);
            save = s => p.SetValue(s, check.Checked);
            control = check;
            // The check box carries the text itself, so the row label is blanked to avoid showing
            // it twice.
            label = "";
        }
        else if (p.PropertyType.IsEnum)
        {
            // Any enum other than NumberingFormat uses the header/footer labels.
            var labels = p.PropertyType == typeof(NumberingFormat) ? NumberingLabels : HeaderFooterLabels;
            var combo = DialogKit.Combo(Enum.GetValues(p.PropertyType).Cast<object>(), v => labels[(int)v]);
            load = s => DialogKit.Set(combo, p.GetValue(s));
            save = s => p.SetValue(s, DialogKit.Get<object>(combo));
            control = combo;
        }
        else
        {
            // A float property shows one decimal place. Every other numeric type is edited as a
            // whole number.
            var num = new NumericUpDown { Minimum = min, Maximum = max, Width = 80, DecimalPlaces = p.PropertyType == typeof(float) ? 1 : 0 };
            // NumericUpDown throws when Value is set outside its Minimum and Maximum. For example,
            // a stored 120 rows is shown as 100.
            load = s => num.Value = Math.Clamp(Convert.ToDecimal(p.GetValue(s)), min, max);
            // Converted back to the property's own type. For example, the decimal 12.5 becomes a
            // float for RowHeightPt.
            save = s => p.SetValue(s, Convert.ChangeType(num.Value, p.PropertyType));
            control = num;
        }
        DialogKit.Row(t, label, control);
        _binds.Add((load, save));
    }

    /// <summary>塗りつぶしの有無（{prop}Enabled）と色（{prop}Argb）の1行。</summary>
    private void BindColor(TableLayoutPanel t, string label, string prop)
    {
        var enabled = typeof(PageSettings).GetProperty(prop + "Enabled")!;
        var argb = typeof(PageSettings).GetProperty(prop + "Argb")!;
        var check = new CheckBox { Text = "塗りつぶす", AutoSize = true };
        var button = DialogKit.ColorButton();
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        line.Controls.Add(check);
        line.Controls.Add(button);
        DialogKit.Row(t, label, line);
        _binds.Add((
            s => { check.Checked = (bool)enabled.GetValue(s); button.BackColor = Color.FromArgb((int)argb.GetValue(s)); },
            s => { enabled.SetValue(s, check.Checked); argb.SetValue(s, button.BackColor.ToArgb()); }));
    }

    /// <summary>欄の書体（書体名と大きさ）の1行。</summary>
    private void BindFont(TableLayoutPanel t, string label, PropertyInfo p)
    {
        var family = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDown };
        family.Items.AddRange(_families);
        var size = new NumericUpDown
        {
            Minimum = (decimal)PrintFontSpec.MinSize, Maximum = (decimal)PrintFontSpec.MaxSize, DecimalPlaces = 1, Increment = 0.5M, Width = 70,
        };
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        line.Controls.Add(family);
        line.Controls.Add(size);
        line.Controls.Add(new Label { Text = "pt", AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
        DialogKit.Row(t, label, line);
        _binds.Add((
            s =>
            {
                // Load shows the effective family and size. Save writes Family and Size into the
                // same spec object inside s.Fonts.
                var spec = (PrintFontSpec)p.GetValue(s.Fonts);
                family.Text = spec.EffectiveFamily;
                // EffectiveSize must lie between MinSize and MaxSize, because Value is not clamped
                // here.
                size.Value = (decimal)spec.EffectiveSize;
            },
            s =>
            {
                var spec = (PrintFontSpec)p.GetValue(s.Fonts);
                // The name is trimmed, so whitespace-only input is stored as an empty string.
                spec.Family = family.Text.Trim();
                spec.Size = (float)size.Value;
            }));
    }
}
