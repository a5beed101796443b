/*
 * Renders a parseable date as year, month and day with kanji suffixes and no zero padding; blank
 * input gives empty, and unparseable text is returned unchanged.
 */
using System;

namespace EstimationHelper.Reports;

/// <summary>
/// yyyy-MM-dd 形式の日付文字列を日本語表記「yyyy年M月d日」に整形する(PDF/Excel両出力で共用)。
/// </summary>
public static class JapaneseDate
{
    public static string Format(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return string.Empty;
        return DateTime.TryParse(iso, out var d) ? $"{d.Year}年{d.Month}月{d.Day}日" : iso;
    }
}
