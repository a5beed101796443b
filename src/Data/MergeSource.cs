/*
 * Describes an estimate to be merged in: its name, an optional id, its root and a pool of rows
 * that includes the root. TopNodes, NodeCount and Label are recomputed from these on each access.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// 他の見積に取り込まれる側(= 結合元)。候補一覧の 1 行と、実際の
/// 差し込み処理の双方が、同じ結合元の定義(自見積 / .u1est を共有)に依存する。
/// </summary>
public sealed class MergeSource
{
    public string Name { get; init; } = string.Empty;
    public string? EstimateId { get; init; }
    public EstimateNode Root { get; init; } = new();

    /// <summary>結合元の <b>見積行集合</b> (親子順)。ルート行も含まれる。</summary>
    public IReadOnlyList<EstimateNode> Pool { get; init; } = Array.Empty<EstimateNode>();

    /// <summary>
    /// 結合先へ取り込まれる「最上段」の行。
    /// 自見積版も .u1est 版もルート行の子に当たる行。
    /// </summary>
    public List<EstimateNode> TopNodes =>
        Pool.Where(n => n.ParentId == Root.Id)
            .OrderBy(n => n.SortOrder)
            .ThenBy(n => n.Id)
            .ToList();

    /// <summary>
    /// Pool counts the root too, so 4 rows give 3; Max keeps an empty pool at 0.
    /// </summary>
    public int NodeCount => Math.Max(0, Pool.Count - 1);

    /// <summary>
    /// Id "A1" with name "X" gives "A1  X", with two spaces; a blank id gives just the name.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(EstimateId)
        ? Name
        : $"{EstimateId}  {Name}";
}
