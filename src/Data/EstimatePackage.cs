/*
 * Defines the portable estimate package: a header with format, version, export time and machine, a
 * NodeDto tree hung from Root, and an optional customer and page settings. Property initializers
 * fill the header on construction, so a new package already carries FormatId, CurrentVersion, the
 * current local time and the machine name. Nodes refer to each other through file-local Key values
 * rather than database ids, so link rows can be rewired to new ids on import.
 */
namespace EstimationHelper.Data;

/// <summary>
/// .u1est ファイルの全体構造。
/// 見積そのものと、選んだときだけ反映する印刷設定・得意先を同梱する。
/// </summary>
public sealed class EstimatePackage
{
    /// <summary>
    /// Format defaults to this constant, so a reader can compare the two and reject files of
    /// another kind.
    /// </summary>
    public const string FormatId = "EstimationHelper";
    /// <summary>
    /// Version defaults to this, so every newly built package states the current format version.
    /// </summary>
    public const int CurrentVersion = 2;

    /// <summary>固定値 "EstimationHelper"。読み込み側のチェック用。</summary>
    public string Format { get; set; } = FormatId;

    public int Version { get; set; } = CurrentVersion;

    /// <summary>書き出し日時(ISO 8601)</summary>
    public string ExportedAt { get; set; } = DateTime.Now.ToString("o");

    /// <summary>書き出したマシン名</summary>
    public string ExportedFrom { get; set; } = Environment.MachineName;

    /// <summary>見積のルート行。その子孫が見積本体</summary>
    public NodeDto Root { get; set; } = new();

    /// <summary>印刷設定。受取側の「印刷設定も反映する」が ON のときだけ適用される</summary>
    public PageSettingsDto? PageSettings { get; set; }

    /// <summary>得意先。受取側の「得意先も反映する」が ON のときだけ適用される</summary>
    public CustomerDto? Customer { get; set; }
}

/// <summary>見積の 1 行(estimate_nodes の 1 行に相当)</summary>
public sealed class NodeDto
{
    // ---- 構造 ----
    public int Level { get; set; }
    public int SortOrder { get; set; }

    // ---- 数値列 ----
    public decimal Quantity { get; set; }
    /// <summary>
    /// Quantities and prices use decimal, so base-ten amounts stay exact without binary rounding.
    /// </summary>
    public decimal EstimateUnitPrice { get; set; }
    public decimal ActualQuantity { get; set; }
    public decimal ActualUnitPrice { get; set; }
    public bool IsHierarchy { get; set; }
    public bool IsSubtotal { get; set; }

    // ---- 印刷用列 ----
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string ActualUnit { get; set; } = string.Empty;
    public string Specification { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public string ExecutionRemarks { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 10, so a node built without an explicit rate gets that value rather than zero.
    /// </summary>
    public decimal TaxRate { get; set; } = 10m;
    public bool ScaleByQuantity { get; set; }
    public bool IsExpense { get; set; }

    // ---- ファイル内参照 ----
    /// <summary>
    /// このファイル内でだけ通用する連番ID。DB の id とは無関係。
    /// リンク元・リンク先の対応づけに使い、読み込み時に新しい DB id に振り替える。
    /// </summary>
    public int Key { get; set; }

    /// <summary>リンク元行の Key。リンク行でなければ null</summary>
    public int? LinkSourceKey { get; set; }

    /// <summary>リンク行が参照する列のビット(LinkFields)</summary>
    public int LinkFields { get; set; }

    // ---- 子 ----
    public List<NodeDto> Children { get; set; } = new();

    // ---- 見積情報 ----
    public string? EstimateId { get; set; }
    /// <summary>
    /// These estimate fields are nullable strings, so an absent value stays distinct from an empty
    /// one, and dates keep whatever text form the writer used.
    /// </summary>
    public string? IssueDate { get; set; }
    public string? ProjectLocation { get; set; }
    public string? DeliveryDate { get; set; }
    public string? SubmissionDate { get; set; }
    public string? BillingDate { get; set; }
    public string? Memo { get; set; }
    public string? CoverRemarks { get; set; }
    /// <summary>
    /// Nullable, so true, false and not set can all be carried.
    /// </summary>
    public bool? CoverValidityIsDate { get; set; }
    public string? CoverValidityText { get; set; }
    public string? CoverValidityDate { get; set; }
    public string? ConditionsText { get; set; }
    /// <summary>
    /// Unlike the fields around it, this flag is not nullable and defaults to false.
    /// </summary>
    public bool SkipConditionsPrint { get; set; }
}

/// <summary>同梱する得意先(EstimatePackage.Customer)</summary>
public sealed class CustomerDto
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The only customer field with a non-empty default.
    /// </summary>
    public string Honorific { get; set; } = "御中";
    public string PostalCode { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Tel { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
}

/// <summary>
/// 同梱する印刷設定(EstimatePackage.PageSettings)。
/// </summary>
public sealed class PageSettingsDto
{
    // ---- レイアウト ----
    public int RowsPerPage { get; set; } = 15;
    /// <summary>
    /// Row height defaults to 30 points, alongside the default of 15 rows per page.
    /// </summary>
    public float RowHeightPt { get; set; } = 30f;

    // ---- 列見出し ----
    public string HdrNumber { get; set; } = "番号";
    public string HdrName { get; set; } = "名称";
    public string HdrSpec { get; set; } = "摘要";
    public string HdrQty { get; set; } = "数量";
    public string HdrUnit { get; set; } = "単位";
    public string HdrUnitPrice { get; set; } = "単価";
    public string HdrAmount { get; set; } = "金額";
    public string HdrRemarks { get; set; } = "備考";

    // ---- ヘッダー ----
    public int HeaderLeft { get; set; } = 1;
    public int HeaderCenter { get; set; } = 0;
    public int HeaderRight { get; set; } = 2;

    // ---- フッター ----
    public int FooterLeft { get; set; } = 6;
    public int FooterCenter { get; set; } = 8;
    public int FooterRight { get; set; } = 4;

    // ---- 余白 ----
    public float MarginTopMm { get; set; } = 15f;
    public float MarginBottomMm { get; set; } = 15f;
    public float MarginLeftMm { get; set; } = 15f;
    public float MarginRightMm { get; set; } = 15f;

    // ---- 数値書式既定 ----
    public int NumFmtL1 { get; set; } = 0;
    public int NumFmtL2 { get; set; } = 1;
    public int NumFmtL3 { get; set; } = 4;
    public int NumFmtL4 { get; set; } = 3;
    public int NumFmtL5 { get; set; } = 5;

    // ---- 印刷オプション ----
    public bool HideUnitPrice { get; set; }
    public bool HideAmount { get; set; }
    public bool HideQuantity { get; set; }
    public bool HideUnitPriceForLumpSum { get; set; }
}
