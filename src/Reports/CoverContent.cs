/*
 * Turns a cover field and the report data into display strings. Label fills in the tax-rate
 * placeholder, Value maps a field key to formatted report text, and Sample gives fixed designer
 * text for each key. ShouldRender combines Visible, the border, Value and Label to decide whether
 * a field is drawn. Unknown keys give an empty string in both Value and Sample, so such a field
 * appears only when it is bordered or has a label that can be shown.
 */
using System.Linq;
using EstimationHelper.Models;

namespace EstimationHelper.Reports;

/// <summary>
/// 表紙のセルに出す値・空行デフォルトラベルの導出（React 版 renderCoverValue / resolveCoverLabel の写し）。
/// CoverPdfRenderer と CoverLayoutForm から共用する。
/// </summary>
public static class CoverContent
{
    /// <summary>
    /// Token inside a label that is replaced by the tax rate, for example "{税率}%" becomes "10%".
    /// </summary>
    public const string TaxRatePlaceholder = "{税率}";

    /// <summary>ラベル文字列のプレースホルダを解決した実ラベル。</summary>
    public static string Label(CoverField field, EstimateReportData data)
    {
        // A null label is treated as empty, so labels without the token are returned unchanged
        // with no further work.
        var label = field.Label ?? string.Empty;
        if (!label.Contains(TaxRatePlaceholder)) return label;
        // Falls back to 10 when no rate can be read through data.
        var rate = data?.TaxRate ?? 10;
        // Format "0.#" drops a trailing ".0", so 10 becomes "10" and 8.5 becomes "8.5". The
        // invariant culture keeps "." as the decimal mark.
        return label.Replace(TaxRatePlaceholder, rate.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>指定キーの項目値。</summary>
    public static string Value(string key, EstimateReportData d) => key switch
    {
        "title" => string.Empty,
        "lead" => string.Empty,
        // {name}{敬称}（敬称は先頭全角スペースで区切られている前提）。敬称不明なら名前のみ。
        "customer" => Join(d.CustomerName, d.CustomerHonorific, "　"),
        "estimate_id" => d.EstimateId,
        "issue_date" => JapaneseDate.Format(d.IssueDate),
        "submission_date" => JapaneseDate.Format(d.SubmissionDate ?? string.Empty),
        "delivery_date" => JapaneseDate.Format(d.DeliveryDate ?? string.Empty),
        // 御見積書/請求書に金額を出さない設定（書類別 HideAmount）なら空欄にする
        "grand_total" => Amount(d, d.GrandTotal),
        "total_amount" => Amount(d, d.TotalAmount),
        "tax_amount" => Amount(d, d.TaxAmount),
        "estimate_name" => d.EstimateName,
        "project_location" => d.ProjectLocation,
        "validity" => d.ValidityText,
        "issuer_name" => d.IssuerName,
        "issuer_address" => Join(d.IssuerPostalCode, d.IssuerAddress, " "),
        "issuer_tel" => d.IssuerTel,
        "issuer_fax" => d.IssuerFax,
        "issuer_person" => d.IssuerContactPerson,
        "remarks" => d.CoverRemarks ?? string.Empty,
        _ => string.Empty,
    };

    /// <summary>罫線 none かつ値・ラベルの無いフィールドは非表示扱い。</summary>
    public static bool ShouldRender(CoverField field, EstimateReportData d)
    {
        // Checks run in order. A hidden field is never drawn, and any border forces drawing even
        // when the cell is empty.
        if (!field.Visible) return false;
        if (field.Border != CoverBorder.None) return true;
        if (Value(field.Key, d).Length > 0) return true;
        // A label alone counts only when there is no label column, because the renderer then shows
        // the label in place of an empty value. With a label column, a label without a value is
        // not drawn.
        if (field.LabelWidthMm <= 0 && Label(field, d).Length > 0) return true;
        return false;
    }

    /// <summary>デザイナー用サンプル値（プレースホルダー兼任の設計）。</summary>
    public static string Sample(string key) => key switch
    {
        "title" => string.Empty,
        "lead" => string.Empty,
        "customer" => "株式会社サンプル建設　御中",
        "estimate_id" => "MH202608-01",
        "issue_date" => "2026年8月10日",
        "submission_date" => "2026年8月12日",
        "delivery_date" => "2026年10月31日",
        "grand_total" => "¥ 41,221,400-",
        "total_amount" => "¥ 37,474,000-",
        "tax_amount" => "¥ 3,747,400-",
        "estimate_name" => "サンプル見積",
        "project_location" => "東京都〇〇区〇〇 1-100-2",
        "validity" => "発行日より30日間",
        "issuer_name" => "株式会社 〇〇工務店",
        "issuer_address" => "〒000-0000 東京都〇〇区〇〇 1-2-3",
        "issuer_tel" => "03-0000-0000",
        "issuer_fax" => "03-0000-0001",
        "issuer_person" => "〇〇 太郎",
        "remarks" => string.Empty,
        _ => string.Empty,
    };

    // 書類別に金額欄を隠す設定（御見積書/請求書の HideAmount）。
    private static string Amount(EstimateReportData d, decimal value)
        => d.PageSettings.HidesAmount ? string.Empty : $"¥ {value:N0}-";

    private static string Join(string a, string b, string sep)
        => string.Join(sep, new[] { a, b }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
