/*
 * Holds the data handed to estimate PDF/Excel output: header, issuer, customer, totals and
 * sections. Line values live in ReportSectionRow, which pairs each estimate amount with an
 * execution amount and derives gross profit from them. Every value is init-only, so a snapshot
 * cannot change after it is built.
 */
using System.Collections.Generic;


namespace EstimationHelper.Reports;


/// <summary>
/// Amount is taken as given and is not recomputed from Quantity times UnitPrice, which may both be
/// null.
/// </summary>
public sealed record ReportSectionRow(
    string Number,
    string Name,
    string Specification,
    string Remarks,
    decimal? Quantity,
    string Unit,
    decimal? UnitPrice,
    decimal Amount,
    bool IsSubtotal = false,
    bool ShowAmount = true,
    // 実行側の欄。粗利益=見積金額 − 実行金額。
    string ActualUnit = "",
    decimal? ActualQuantity = null,
    decimal? ActualUnitPrice = null,
    decimal ActualAmount = 0m,
    string ExecutionRemarks = "")
{
    // 式(数量==1 かつ 単位が「式」)。
    public bool IsLumpSum => Quantity == 1 && string.Equals((Unit ?? string.Empty).Trim(), "式", System.StringComparison.Ordinal);

    /// <summary>
    /// For example, Amount 120000 and ActualAmount 90000 give a profit of 30000 and a rate of 30000
    /// / 120000 × 100 = 25.00. An ActualAmount left at its default of 0 makes the whole amount
    /// count as profit.
    /// </summary>
    public decimal GrossProfit => Amount - ActualAmount;

    // 見積金額が0の行は 0m を返す。
    public decimal GrossProfitRate => Amount == 0m ? 0m : decimal.Round(GrossProfit / Amount * 100m, 2, System.MidpointRounding.AwayFromZero);
}

/// <summary>現在の見積を見積書PDF/Excel出力へ渡すためのスナップショットです。</summary>
public sealed class EstimateReportData
{
    public string EstimateId { get; init; } = string.Empty;
    public string EstimateName { get; init; } = string.Empty;
    public string IssueDate { get; init; } = string.Empty;
    public string ProjectLocation { get; init; } = string.Empty;
    public string CoverRemarks { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so the list can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<ReportSection> Sections { get; init; } = System.Array.Empty<ReportSection>();

    // 条件書の本文。
    public string? ConditionsText { get; init; }
    public bool SkipConditionsPrint { get; init; }

    /// <summary>
    /// Unlike IssueDate, this is nullable, so null can mean the date was not set.
    /// </summary>
    public string? SubmissionDate { get; init; }

    public string? DeliveryDate { get; init; }

    // ページ設定と表紙レイアウト。
    public EstimationHelper.Models.PageSettings PageSettings { get; init; } = new();
    /// <summary>
    /// CreateDefault runs for each new instance.
    /// </summary>
    public EstimationHelper.Models.CoverLayout CoverLayout { get; init; } = EstimationHelper.Models.CoverLayout.CreateDefault();

    public string IssuerName { get; init; } = string.Empty;
    public string IssuerPostalCode { get; init; } = string.Empty;
    public string IssuerAddress { get; init; } = string.Empty;
    public string IssuerTel { get; init; } = string.Empty;
    public string IssuerFax { get; init; } = string.Empty;
    public string IssuerContactPerson { get; init; } = string.Empty;

    public string CustomerName { get; init; } = string.Empty;

    /// <summary>
    /// 宛名の敬称(御中/様)。
    /// </summary>
    public string CustomerHonorific { get; init; } = "御中";
    public string CustomerPostalCode { get; init; } = string.Empty;
    public string CustomerAddress { get; init; } = string.Empty;
    public string CustomerTel { get; init; } = string.Empty;
    /// <summary>
    /// TaxAmount and GrandTotal are stored separately and are not derived from this rate in this
    /// class.
    /// </summary>
    public decimal TaxRate { get; init; } = 10m;

    public string ValidityText { get; init; } = "発行日より30日間";
    /// <summary>
    /// These totals are stored as supplied and are not summed from Sections here.
    /// </summary>
    public decimal TotalAmount { get; init; }
    public decimal ActualTotalAmount { get; init; }
    public decimal TaxAmount { get; init; }
    public decimal GrandTotal { get; init; }
}
