/*
 * Computes amounts for an estimate tree. Compute groups the rows by parent in display order and
 * walks each top row depth-first. It stores every result both on the row and in the returned
 * dictionary keyed by id.
 */
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>行の集計値（見積金額・実行金額・粗利・粗利率）。</summary>
public sealed class NodeAggregate
{
    public decimal EstimateAmount { get; set; }
    public decimal ActualAmount { get; set; }
    public decimal GrossProfit { get; set; }

    /// <summary>粗利率(%)。見積金額が 0 なら 0。</summary>
    public decimal GrossProfitRate { get; set; }

    /// <summary>
    /// Example: estimate 300 and actual 200 give a gross profit of 100 and a rate of 33.33, rounded
    /// to two places away from zero.
    /// </summary>
    internal static NodeAggregate Of(decimal estimate, decimal actual) => new()
    {
        EstimateAmount = estimate,
        ActualAmount = actual,
        GrossProfit = estimate - actual,
        GrossProfitRate = estimate == 0 ? 0m : decimal.Round((estimate - actual) / estimate * 100m, 2, MidpointRounding.AwayFromZero),
    };
}

/// <summary>
/// 見積の金額の集計。
/// <para>• 明細行はその行の金額。階層行は子の合計（小計行は数えない）。</para>
/// <para>• 数量合わせの階層行は、子の合計 × 数量（実行側は × 実行数量）。</para>
/// <para>• 経費行の計算元は、同じ親の中でその行より上の行の合計（小計行・経費行を除く）。金額は計算元 × 数量(%)。</para>
/// <para>• 小計行は、直前の小計行の次からその行の手前までの合計。</para>
/// </summary>
public static class NodeAggregator
{
    /// <summary>全行の集計値を計算し、各行の <see cref="EstimateNode.Aggregate"/> にも入れる。</summary>
    public static Dictionary<long, NodeAggregate> Compute(IEnumerable<EstimateNode> nodes)
    {
        var list = nodes.ToList();
        var ids = list.Select(n => n.Id).ToHashSet();
        // Only rows whose parent is in the input are grouped; rows whose parent is missing become
        // top rows below, so a partial list is still summed.
        var children = list.Where(n => n.ParentId is { } p && ids.Contains(p))
            .GroupBy(n => n.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(n => n.SortOrder).ThenBy(n => n.Id).ToList());
        var result = new Dictionary<long, NodeAggregate>();

        NodeAggregate Set(EstimateNode n, NodeAggregate a)
        {
            n.Aggregate = a;
            result[n.Id] = a;
            return a;
        }

        NodeAggregate Visit(EstimateNode n)
        {
            if (n.IsLeaf) return Set(n, NodeAggregate.Of(n.EstimateAmount, n.ActualAmount));

            decimal est = 0, act = 0;         // 親の合計
            decimal runEst = 0, runAct = 0;   // 直前の小計行からの合計
            decimal baseEst = 0, baseAct = 0; // 経費の計算元
            foreach (EstimateNode k in children.GetValueOrDefault(n.Id) ?? [])
            {
                // A subtotal row takes the running sum since the previous subtotal and restarts
                // it; it is not added to the parent total.
                if (k.IsSubtotal)
                {
                    Set(k, NodeAggregate.Of(runEst, runAct));
                    runEst = runAct = 0;
                    continue;
                }
                NodeAggregate a;
                if (k.IsExpenseRow)
                {
                    // The base is the sum of earlier ordinary siblings, leaving out expense rows,
                    // and is stored before the row's amounts are read. Example: with A 1000,
                    // expense E, B 500 and subtotal S, E's base is 1000 and S covers A, E and B.
                    k.ExpenseBaseEstimate = baseEst;
                    k.ExpenseBaseActual = baseAct;
                    a = Set(k, NodeAggregate.Of(k.EstimateAmount, k.ActualAmount));
                }
                else
                {
                    a = Visit(k);
                    baseEst += a.EstimateAmount;
                    baseAct += a.ActualAmount;
                }
                est += a.EstimateAmount;
                act += a.ActualAmount;
                runEst += a.EstimateAmount;
                runAct += a.ActualAmount;
            }
            // Example: children summing to 1200 under a row with Quantity 3 give 3600, rounded by
            // RoundAmount.
            if (n.ScalesEstimate) est = Rounding.RoundAmount(est * n.Quantity);
            if (n.ScalesActual) act = Rounding.RoundAmount(act * n.ActualQuantity);
            return Set(n, NodeAggregate.Of(est, act));
        }

        foreach (EstimateNode top in list.Where(n => n.ParentId is not { } p || !ids.Contains(p)))
            Visit(top);
        return result;
    }
}
