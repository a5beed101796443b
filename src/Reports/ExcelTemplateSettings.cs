/*
 * Describes where estimate data goes in an Excel template: sheet names, single cells keyed by item
 * name, detail column letters and the first detail row. The whole object is stored as one JSON
 * string under a single settings key, so Load and Save round-trip every public property together.
 * The static item arrays supply the keys and labels for the mapping screen. The dictionaries hold
 * only the keys that have a mapping.
 */
using System.Collections.Generic;
using System.Text.Json;
using EstimationHelper.Data;

namespace EstimationHelper.Reports;

/// <summary>
/// Excel出力マッピング設定。
/// 列はExcelの列文字、座標は A1 形式で保存する。
/// </summary>
public sealed class ExcelTemplateSettings
{
    private const string Key = "excel.template_settings";

    public string TemplatePath { get; set; } = string.Empty;

    // 表紙
    public bool CoverEnabled { get; set; } = true;
    public string CoverSheet { get; set; } = "表紙";
    public Dictionary<string, string> CoverCells { get; set; } = new();

    // 内訳
    public bool SectionEnabled { get; set; } = true;
    public string SectionSheet { get; set; } = "内訳";

    /// <summary>
    /// 工種ごとにシートを分けて内訳を出力する。
    /// </summary>
    public bool SplitSheetsBySection { get; set; } = true;

    /// <summary>
    /// This is a plain row number, unlike the other positions, which are A1 addresses or column
    /// letters.
    /// </summary>
    public int DetailStartRow { get; set; } = 10;

    public Dictionary<string, string> SectionCells { get; set; } = new();

    public Dictionary<string, string> DetailColumns { get; set; } = new();

    // 条件書
    public bool ConditionsEnabled { get; set; } = true;
    public string ConditionsSheet { get; set; } = "条件書";
    public string ConditionsCell { get; set; } = "A3";

    /// <summary>
    /// The default mapping covers only some of the listed keys; for example, SubmissionDate and
    /// CustomerName get no default cell.
    /// </summary>
    public static ExcelTemplateSettings CreateDefault() => new()
    {
        CoverCells = new Dictionary<string, string>
        {
            ["EstimateId"] = "C3",
            ["IssueDate"] = "C4",
            ["EstimateName"] = "C6",
            ["ProjectLocation"] = "C7",
            ["CustomerNameWithHonorific"] = "C9",
            ["TotalAmount"] = "C12",
            ["TaxAmount"] = "C13",
            ["GrandTotal"] = "C14",
            ["IssuerName"] = "F16",
        },
        SectionCells = new Dictionary<string, string>
        {
            ["Title"] = "A1",
            ["Breadcrumb"] = "A2",
            ["EstimateName"] = "E1",
        },
        DetailColumns = new Dictionary<string, string>
        {
            ["Number"] = "A",
            ["Name"] = "B",
            ["Specification"] = "C",
            ["Quantity"] = "D",
            ["Unit"] = "E",
            ["UnitPrice"] = "F",
            ["Amount"] = "G",
            ["Remarks"] = "H",
        },
    };

    public static ExcelTemplateSettings Load()
    {
        var raw = AppSettings.GetString(Key);
        // A blank value means nothing usable was saved, so the built-in mapping is returned.
        if (string.IsNullOrWhiteSpace(raw)) return CreateDefault();
        try
        {
            // If the JSON omits a dictionary, that dictionary keeps its empty initializer value
            // rather than the default mapping. Only an explicit null is replaced below.
            var parsed = JsonSerializer.Deserialize<ExcelTemplateSettings>(raw);
            if (parsed == null) return CreateDefault();
            // Callers can index these dictionaries without null checks, because a JSON null is
            // turned back into an empty dictionary here.
            if (parsed.CoverCells == null) parsed.CoverCells = new();
            if (parsed.SectionCells == null) parsed.SectionCells = new();
            if (parsed.DetailColumns == null) parsed.DetailColumns = new();
            return parsed;
        }
        catch
        {
            // Malformed JSON or a type mismatch falls back to the defaults instead of failing the
            // load. The stored text remains until the next Save.
            return CreateDefault();
        }
    }

    /// <summary>
    /// Serializes every public property, including TemplatePath and the enabled flags, into the one
    /// settings key.
    /// </summary>
    public void Save() => AppSettings.SetString(Key, JsonSerializer.Serialize(this));

    // マッピング画面の一覧。
    // (キー, 見出し)
    public static readonly (string Key, string Label)[] CoverItems =
    {
        ("EstimateId", "見積ID"),
        ("IssueDate", "発行日"),
        ("SubmissionDate", "提出日"),
        ("DeliveryDate", "納期"),
        ("EstimateName", "件名 (見積名)"),
        ("ProjectLocation", "工事場所"),
        ("CustomerName", "宛名"),
        ("CustomerHonorific", "敬称"),
        ("CustomerNameWithHonorific", "宛名+敬称"),
        ("CustomerPostalCode", "宛先 郵便番号"),
        ("CustomerAddress", "宛先 住所"),
        ("CustomerTel", "宛先 TEL"),
        ("TotalAmount", "税抜合計"),
        ("TaxRate", "消費税率(%)"),
        ("TaxAmount", "消費税額"),
        ("GrandTotal", "税込合計"),
        ("IssuerName", "自社名"),
        ("IssuerPostalCode", "自社 郵便番号"),
        ("IssuerAddress", "自社 住所"),
        ("IssuerTel", "自社 TEL"),
        ("IssuerFax", "自社 FAX"),
        ("IssuerContactPerson", "自社 担当者"),
    };

    /// <summary>
    /// Keys here match the SectionCells keys. TaxAmount and GrandTotal are labelled as applying
    /// only to the summary sheet.
    /// </summary>
    public static readonly (string Key, string Label)[] SectionItems =
    {
        ("Title", "セクション名 (総括表/内訳)"),
        ("Breadcrumb", "階層パス"),
        ("ParentNumber", "親の番号"),
        ("ParentName", "親の名称"),
        ("SubtotalLabel", "小計ラベル"),
        ("Subtotal", "小計/合計 金額"),
        ("TaxAmount", "消費税額 (総括表のみ)"),
        ("GrandTotal", "総合計 (総括表のみ)"),
        ("EstimateName", "件名 (見積名)"),
        ("EstimateId", "見積ID"),
    };

    /// <summary>
    /// Keys match DetailColumns, whose values are column letters rather than full cell addresses.
    /// </summary>
    public static readonly (string Key, string Label)[] DetailItems =
    {
        ("Number", "番号"),
        ("Name", "名称"),
        ("Specification", "摘要"),
        ("Quantity", "数量"),
        ("Unit", "単位"),
        ("UnitPrice", "単価"),
        ("Amount", "金額"),
        ("Remarks", "備考"),
    };
}
