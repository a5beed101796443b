namespace EstimationHelper.Data;

/// <summary>
/// 積算ヘルパー側の材料集計1行（material_total の1行）＝送り込みの単位。
/// 工種・分類・名称・規格・単位・数量・単価・備考はそのまま。
/// </summary>
public sealed record MeasureRow(
    string  Trade,      // 工種（電気設備工事 など）
    string  Category,   // 分類（パイプ類 など）
    string  Name,       // 名称
    string? Spec,       // 規格
    string? Unit,       // 単位
    decimal Quantity,   // 数量
    decimal? Price,     // 単価（無い行は null）
    string? Memo)       // 備考
{
    /// <summary>材料が未設定のまま焼き込まれた行（名称が仮表示）かどうか。</summary>
    public bool IsUnassigned => Name == UnassignedName;

    /// <summary>積算ヘルパーが仮名称だけを置いて焼く印。</summary>
    public const string UnassignedName = "（材料未設定）";

    /// <summary>
    /// Whitespace-only trade names collapse to an empty label, so "  " and "" display the same.
    /// </summary>
    public string TradeLabel => string.IsNullOrWhiteSpace(Trade) ? string.Empty : Trade;
}
