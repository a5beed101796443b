/*
 * Defines customer master rows and estimate tree nodes. An EstimateNode is one row of a tree
 * linked by ParentId and Level. Leaf rows compute amounts as quantity × unit price. Expense rows
 * compute them as a base amount × quantity read as a percent. Non-leaf rows display values from an
 * attached NodeAggregate. Amounts pass through Rounding.RoundAmount, and gross profit and its rate
 * are derived from the estimate and actual amounts. The Display*Amount and DisplayGrossProfit*
 * members read Aggregate without a null check, so it must be set before they are read on a
 * non-leaf node.
 */
using EstimationHelper.Data;

namespace EstimationHelper.Models;

/// <summary>
/// Implements IMasterSortable so customer display order can be stored through SortOrder.
/// </summary>
public class Customer : IMasterSortable
{
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string PostalCode { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string Tel { get; set; } = string.Empty;

    /// <summary>
    /// Initialised to "御中".
    /// </summary>
    public string Honorific { get; set; } = "御中";

    public string Remarks { get; set; } = string.Empty;

    public int SortOrder { get; set; }
}

public class EstimateNode
{
    public const string DefaultCoverValidityText = "発行日より30日間";
    public const string PercentUnit = "%";
    /// <summary>
    /// The lump-sum unit. IsScalingUnit treats it, like an empty unit, as not scalable.
    /// </summary>
    public const string LumpSumUnit = "式";

    public long Id { get; set; }

    public long? ParentId { get; set; }

    /// <summary>
    /// A node at EstimateIntegrity.MaxLevel counts as a leaf even when HasChildren or IsHierarchy
    /// is set.
    /// </summary>
    public int Level { get; set; }

    public int SortOrder { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Unit { get; set; } = string.Empty;

    /// <summary>
    /// On expense rows this is read as a percentage of ExpenseBaseEstimate rather than as a count.
    /// </summary>
    public decimal Quantity { get; set; }

    public decimal EstimateUnitPrice { get; set; }

    /// <summary>実行単位。</summary>
    public string ActualUnit { get; set; } = string.Empty;

    public string Specification { get; set; } = string.Empty;

    public string Remarks { get; set; } = string.Empty;

    public string ExecutionRemarks { get; set; } = string.Empty;

    /// <summary>消費税率（%）。</summary>
    public decimal TaxRate { get; set; } = 10m;

    public decimal ActualQuantity { get; set; }

    public decimal ActualUnitPrice { get; set; }

    /// <summary>見積ID。</summary>
    public string? EstimateId { get; set; }

    public long? CustomerId { get; set; }

    public string? IssueDate { get; set; }

    public string? DeliveryDate { get; set; }

    public string? SubmissionDate { get; set; }

    /// <summary>請求日。</summary>
    public string? BillingDate { get; set; }

    public string ProjectLocation { get; set; } = string.Empty;

    public string Memo { get; set; } = string.Empty;

    public string? CoverValidityDate { get; set; }

    /// <summary>見積書表紙の備考欄に印字するテキスト。</summary>
    public string CoverRemarks { get; set; } = string.Empty;

    /// <summary>有効期限の入力モード（true=日付入力・false=自由テキスト入力）。</summary>
    public bool CoverValidityIsDate { get; set; }

    /// <summary>有効期限の自由テキスト（CoverValidityIsDate が false のとき使う）。</summary>
    public string CoverValidityText { get; set; } = string.Empty;

    /// <summary>御見積条件。</summary>
    public string? ConditionsText { get; set; }

    /// <summary>見積条件を印字対象外にする。</summary>
    public bool SkipConditionsPrint { get; set; }

    public long? LinkSourceId { get; set; }

    public LinkFields LinkFields { get; set; }

    public bool IsLinkTarget => LinkSourceId.HasValue;

    /// <summary>
    /// Set by the caller; IsLeaf and IsExpenseRow read this flag and do not look at child nodes
    /// themselves.
    /// </summary>
    public bool HasChildren { get; set; }

    /// <summary>子がなくても階層ノードとして扱う（葉扱いにしない）。</summary>
    public bool IsHierarchy { get; set; }

    /// <summary>
    /// For example, a node below MaxLevel with no children and IsHierarchy false is a leaf, while
    /// the same node with IsHierarchy true is not.
    /// </summary>
    public bool IsLeaf => Level == EstimateIntegrity.MaxLevel || (!HasChildren && !IsHierarchy);

    public bool IsSubtotal { get; set; }

    /// <summary>
    /// 経費行。金額 = 計算元金額 × 行の「数量」(%) ÷ 100 を丸めた値になる。
    /// </summary>
    public bool IsExpense { get; set; }

    /// <summary>経費行の見積側の計算元金額。</summary>
    public decimal ExpenseBaseEstimate { get; set; }

    /// <summary>経費行の実行側の計算元金額。</summary>
    public decimal ExpenseBaseActual { get; set; }

    /// <summary>数量合わせを行うか（<see cref="ScalesEstimate"/>・<see cref="ScalesActual"/> で使う）。</summary>
    public bool ScaleByQuantity { get; set; }

    /// <summary>
    /// 数量合わせの対象になる単位の判定。「式」と空欄だけを対象外とし、それ以外は計量単位として扱う。
    /// トリム後の比較で判定する。
    /// </summary>
    public static bool IsScalingUnit(string? unit)
    {
        string trimmed = (unit ?? string.Empty).Trim();
        // Examples: null or "  " gives false, " 式 " gives false after trimming, and "m" gives
        // true.
        return trimmed.Length > 0 && !string.Equals(trimmed, LumpSumUnit, StringComparison.Ordinal);
    }

    /// <summary>
    /// 数量合わせが見積側を対象にするか。葉行・小計行は対象外。
    /// </summary>
    public bool ScalesEstimate => !IsLeaf && !IsSubtotal && ScaleByQuantity && IsScalingUnit(Unit);

    /// <summary>数量合わせが実行側を対象にするか（根拠は <see cref="ScalesEstimate"/> に同じ・実行単位）。</summary>
    public bool ScalesActual => !IsLeaf && !IsSubtotal && ScaleByQuantity && IsScalingUnit(ActualUnit);

    /// <summary>
    /// Must be non-null whenever IsLeaf is false and any Display*Amount or DisplayGrossProfit*
    /// member is read; otherwise those members throw NullReferenceException.
    /// </summary>
    public NodeAggregate? Aggregate { get; set; }

    /// <summary>画面/帳票表示用の見積単価。経費行は計算元金額を返す。</summary>
    public decimal DisplayEstimateUnitPrice { get => IsExpenseRow ? ExpenseBaseEstimate : EstimateUnitPrice; }

    /// <summary>画面/帳票表示用の実行単価。経費行は計算元金額を返す。</summary>
    public decimal DisplayActualUnitPrice { get => IsExpenseRow ? ExpenseBaseActual : ActualUnitPrice; }

    /// <summary>
    /// 金額を「基準額 × 率(%) ÷ 100」で算出し、丸める。
    /// </summary>
    public static decimal AmountFromRate(decimal baseAmount, decimal ratePercent)
    {
        // For example, a base of 1,000,000 at 3.5 % gives 35,000 before RoundAmount is applied;
        // both EstimateAmount and ActualAmount use this for expense rows.
        return Rounding.RoundAmount(baseAmount * ratePercent / 100m);
    }

    /// <summary>金額 = 数量 × 単価。経費行は計算元金額 × 数量(%) で算出する。</summary>
    public decimal EstimateAmount => IsExpenseRow
        ? AmountFromRate(ExpenseBaseEstimate, Quantity)
        : Rounding.RoundAmount(Quantity * EstimateUnitPrice);

    /// <summary>経費行（子なし・小計行でも階層ノードでもない IsExpense）かどうか。</summary>
    public bool IsExpenseRow => IsExpense && !IsSubtotal && !HasChildren && !IsHierarchy;

    /// <summary>実行金額。経費行は見積側と同じ率計算の金額を返す。</summary>
    public decimal ActualAmount => IsExpenseRow ? AmountFromRate(ExpenseBaseActual, ActualQuantity) : Rounding.RoundAmount(ActualQuantity * ActualUnitPrice);

    /// <summary>粗利 = 金額 - 実行金額</summary>
    public decimal GrossProfit => EstimateAmount - ActualAmount;

    /// <summary>粗利率(%) = 粗利 / 金額 × 100</summary>
    public decimal GrossProfitRate => EstimateAmount == 0 ? 0m : decimal.Round(GrossProfit / EstimateAmount * 100m, 2, MidpointRounding.AwayFromZero);

    /// <summary>ツリー表示用の金額。子を持つノードは集計値、葉行はローカル計算値。</summary>
    public decimal DisplayEstimateAmount => IsLeaf ? EstimateAmount : Aggregate!.EstimateAmount;

    /// <summary>
    /// As with DisplayEstimateAmount, leaves use their own computed value and other nodes use the
    /// aggregate.
    /// </summary>
    public decimal DisplayActualAmount => IsLeaf ? ActualAmount : Aggregate!.ActualAmount;

    public decimal DisplayGrossProfit => IsLeaf ? GrossProfit : Aggregate!.GrossProfit;

    /// <summary>
    /// For a leaf with estimate 200 and actual 150, GrossProfit is 50 and the rate is 50/200 × 100
    /// = 25.00, rounded to 2 places; an estimate of 0 gives 0 rather than dividing by zero.
    /// </summary>
    public decimal DisplayGrossProfitRate => IsLeaf ? GrossProfitRate : Aggregate!.GrossProfitRate;
}

/// <summary>表示順を保存できるマスタ行。</summary>
public interface IMasterSortable
{
    long Id { get; }
    int SortOrder { get; set; }
}
