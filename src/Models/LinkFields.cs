/*
 * Defines the ten fields that can be synchronised from a source row to a linked row, one bit each,
 * and a catalog that ties every bit to its label, grid column, SQL column, side, copy delegate and
 * SQL value getter. Lookups by grid column go through a dictionary built from the catalog at type
 * initialisation. A column counts as linked only when the row has a LinkSourceId and its
 * LinkFields holds that column's bit. Describe turns a bit set into labels in catalog order.
 */
namespace EstimationHelper.Models;

/// <summary>行同士をつなぐ同期対象の項目。</summary>
[System.Flags]
public enum LinkFields
{
    /// <summary>
    /// Zero means no field is linked: Describe checks for it first, and a bit test against it is
    /// never true.
    /// </summary>
    None = 0,
    Name = 1,
    Specification = 2,
    Quantity = 4,
    Unit = 8,
    EstimateUnitPrice = 16,
    Remarks = 32,
    ActualQuantity = 64,
    ActualUnit = 128,
    ActualUnitPrice = 256,
    ExecutionRemarks = 512,
    /// <summary>
    /// Composite masks: EstimateSide is 1+2+4+8+16+32 = 63, ActualSide is 64+128+256+512 = 960 and
    /// All is 1023. A new field needs the next free bit, 1024, added here and to the catalog.
    /// </summary>
    EstimateSide = Name | Specification | Quantity | Unit | EstimateUnitPrice | Remarks,
    ActualSide = ActualQuantity | ActualUnit | ActualUnitPrice | ExecutionRemarks,
    All = EstimateSide | ActualSide,
}

/// <summary>
/// リンク元の 1 フィールド分の定義。フラグ・表示名・グリッド列・SQL 列・見積側か実行側か、
/// 値のコピーと SQL へ渡す値の取得をひとまとめにしたレコード。
/// </summary>
public sealed record LinkFieldInfo(
    LinkFields Flag,
    string Label,
    string GridColumn,
    string SqlColumn,
    bool IsActualSide,
    Action<EstimateNode, EstimateNode> Copy,
    Func<EstimateNode, object> SqlValue);

/// <summary>
/// リンク対象フィールドの静的カタログ。行のある列がリンク済みかどうかを
/// 「<c>LinkSourceId</c> があり、かつ <c>LinkFields</c> に該当フラグが立っている」で判定する。
/// </summary>
public static class LinkFieldCatalog
{
    // 見積側の 6 種を先に、実行側の 4 種を後に置く。
    public static readonly IReadOnlyList<LinkFieldInfo> All =
    [
        new LinkFieldInfo(LinkFields.Name,              "名称",     "colName",        "name",                false, (s, d) => d.Name = s.Name,                           n => n.Name ?? string.Empty),
        new LinkFieldInfo(LinkFields.Specification,     "摘要",     "colSpec",        "specification",       false, (s, d) => d.Specification = s.Specification,         n => n.Specification ?? string.Empty),
        new LinkFieldInfo(LinkFields.Quantity,          "数量",     "colQty",         "quantity",            false, (s, d) => d.Quantity = s.Quantity,                   n => (double)n.Quantity),
        new LinkFieldInfo(LinkFields.Unit,              "単位",     "colUnit",        "unit",                false, (s, d) => d.Unit = s.Unit,                           n => n.Unit ?? string.Empty),
        new LinkFieldInfo(LinkFields.EstimateUnitPrice, "単価",     "colEstU",        "estimate_unit_price", false, (s, d) => d.EstimateUnitPrice = s.EstimateUnitPrice, n => (double)n.EstimateUnitPrice),
        new LinkFieldInfo(LinkFields.Remarks,           "備考",     "colRemarks",     "remarks",             false, (s, d) => d.Remarks = s.Remarks,                     n => n.Remarks ?? string.Empty),
        new LinkFieldInfo(LinkFields.ActualQuantity,    "実行数量", "colActQty",      "actual_quantity",     true,  (s, d) => d.ActualQuantity = s.ActualQuantity,       n => (double)n.ActualQuantity),
        new LinkFieldInfo(LinkFields.ActualUnit,        "実行単位", "colActUnit",     "actual_unit",         true,  (s, d) => d.ActualUnit = s.ActualUnit,               n => n.ActualUnit ?? string.Empty),
        new LinkFieldInfo(LinkFields.ActualUnitPrice,   "実行単価", "colActU",        "actual_unit_price",   true,  (s, d) => d.ActualUnitPrice = s.ActualUnitPrice,     n => (double)n.ActualUnitPrice),
        new LinkFieldInfo(LinkFields.ExecutionRemarks,  "実行備考", "colExecRemarks", "execution_remarks",   true,  (s, d) => d.ExecutionRemarks = s.ExecutionRemarks,   n => n.ExecutionRemarks ?? string.Empty),
    ];

    /// <summary>
    /// Must stay below All, because static initializers run in text order and moving this up would
    /// read a null list. ToDictionary throws on a repeated GridColumn, so every catalog entry needs
    /// a distinct grid column name, matched case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, LinkFields> ByGridColumn =
        All.ToDictionary(f => f.GridColumn, f => f.Flag, StringComparer.Ordinal);

    /// <summary>グリッド列名に対応するフラグ。対象外の列なら <c>null</c>。</summary>
    public static LinkFields? FlagForGridColumn(string gridColumn)
        => ByGridColumn.TryGetValue(gridColumn, out var flag) ? flag : null;

    /// <summary>
    /// リンク元の情報を持たない行（<c>LinkSourceId</c> が <c>null</c>）であれば、
    /// どんなフィールドもリンク状態ではないので <c>LinkFields</c> の値に関わらず常に偽。
    /// 列が対象のフィールドでない場合も偽。
    /// </summary>
    public static bool IsLinkedColumn(EstimateNode node, string gridColumn)
        => node.LinkSourceId is not null
           && ByGridColumn.TryGetValue(gridColumn, out var flag)
           && (node.LinkFields & flag) != 0;

    /// <summary>
    /// 立っているフラグのラベルを「・」で連結した文字列（例: "摘要・数量・単位"）。
    /// 全てのフラグが立っていれば「全て」、一つも立っていなければ「(なし)」。
    /// </summary>
    public static string Describe(LinkFields fields)
    {
        if (fields == LinkFields.None) return "(なし)";
        // Bits outside All are masked off, so any value whose ten field bits are all set, such as
        // 1023, prints as the single word 全て.
        if ((fields & LinkFields.All) == LinkFields.All) return "全て";
        // Labels follow catalog order, not the order the bits were given: Name | ActualUnitPrice
        // (1 + 256 = 257) yields 名称・実行単価.
        return string.Join("・", All.Where(f => (fields & f.Flag) != 0).Select(f => f.Label));
    }
}
