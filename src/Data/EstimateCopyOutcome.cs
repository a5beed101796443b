/*
 * Holds the result of copying an estimate into a separate .db file. EstimateIdChanged is true only
 * when a source ID exists and differs, compared ordinally, from the ID in the copy.
 */
namespace EstimationHelper.Data;

/// <summary>
/// 別ファイル(.db)へのコピー結果。
/// </summary>
public sealed class EstimateCopyOutcome
{
    public int NodeCount { get; init; }

    /// <summary>コピー元の見積IDがあり、コピー先で別の見積IDになったか。</summary>
    public bool EstimateIdChanged
        => !string.IsNullOrEmpty(SourceEstimateId) && !string.Equals(SourceEstimateId, EstimateId, StringComparison.Ordinal);

    public bool CustomerAttached { get; init; }

    public bool PageSettingsRestored { get; init; }

    public string TargetPath { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to empty, and while it stays empty EstimateIdChanged reports false whatever
    /// EstimateId holds.
    /// </summary>
    public string SourceEstimateId { get; init; } = string.Empty;

    public string EstimateId { get; init; } = string.Empty;

    public string EstimateName { get; init; } = string.Empty;
}
