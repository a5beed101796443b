/*
 * Plain data holders for importing master data from CSV or pasted Excel text: column definitions
 * with aliases for matching headers, raw source rows with their cells and any parse error,
 * prepared rows for preview and import, and a result tally.
 */
using System;
using System.Collections.Generic;
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// マスタの CSV 取込・Excel 貼付で、列の対応付けに使う列定義。
/// </summary>
public sealed class MasterCsvField
{
    public int Index { get; init; }
    public string Title { get; init; } = string.Empty;
    /// <summary>列の別名。</summary>
    public string[] Aliases { get; init; } = Array.Empty<string>();
}

/// <summary>取込元テキストの1行分 (行番号とセル値)。</summary>
public sealed class MasterCsvSourceRow
{
    public int LineNumber { get; init; }
    public List<string> Cells { get; init; } = new();
    /// <summary>この行を解釈できなかったときのエラー内容。</summary>
    public string? Error { get; init; }
}

/// <summary>プレビュー／実取込に渡す整形済み行。</summary>
public sealed class MasterCsvRow
{
    public int LineNumber { get; init; }
    /// <summary>
    /// Action and Message can be set after creation, unlike the other members, so a row's outcome
    /// can change once it has been built.
    /// </summary>
    public MasterCsvAction Action { get; set; }
    /// <summary>行に対応するモデル。</summary>
    public object? Item { get; init; }
    /// <summary>プレビュー表示用の値。</summary>
    public string[] Values { get; init; } = Array.Empty<string>();
    /// <summary>行のキー値。</summary>
    public string Key { get; init; } = string.Empty;
    /// <summary>行に付けるメッセージ（補足 / エラー理由）。</summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>実取込／貼付の結果。</summary>
public sealed class MasterCsvResult
{
    public int Added { get; set; }
    /// <summary>上書きした行数。</summary>
    public int Updated { get; set; }
    /// <summary>取り込まなかった行数。</summary>
    public int Skipped { get; set; }
    /// <summary>
    /// Errors is read-only and starts empty, so callers add messages to it instead of replacing the
    /// list.
    /// </summary>
    public List<string> Errors { get; } = new();
}
