/*
 * Reports the result of merging into a target root: its id and label, counts of added nodes and
 * top rows, and a trim flag.
 */
namespace EstimationHelper.Data;

/// <summary>他見積の結合結果</summary>
public sealed class EstimateMergeOutcome
{
    public long TargetRootId { get; set; }
    public string TargetLabel { get; set; } = string.Empty;
    public int AddedNodeCount { get; set; }
    public int AddedTopCount { get; set; }
    /// <summary>階層が 6 段に収まらず、取り込んだ分の最下層の段落が削れたか</summary>
    public bool Trimmed { get; set; }
}
