/*
 * Reformats text by character width (narrow or wide) and by letter case, using the Visual Basic
 * StrConv routine. A mode combines at most one width step and one case step, and Apply always runs
 * the width step before the case step. ApplySplitByNewline lets the first line and the rest use
 * different modes. The skipSpace option keeps runs of ASCII and ideographic spaces out of the
 * width conversion.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.VisualBasic;

namespace EstimationHelper.Data;

/// <summary>文字整形のモード（幅変換と大小文字変換の組合せ）。</summary>
public enum TextConvertMode
{
    None = 0,
    Narrow = 1,
    Wide = 2,
    Lower = 3,
    Upper = 4,
    NarrowLower = 5,
    NarrowUpper = 6,
    WideLower = 7,
    WideUpper = 8,
}

/// <summary>
/// 文字整形（半角化/全角化と小文字化/大文字化）。
/// TextConvertMode.None＝整形なし。skipSpace 指定時は全角・半角スペースを幅変換しない。
/// </summary>
public static class TextConvert
{
    /// <summary>UI に渡す全モード（列挙順表示）。</summary>
    public static IReadOnlyList<TextConvertMode> AllModes { get; } = new[]
    {
        TextConvertMode.None, TextConvertMode.Narrow, TextConvertMode.Wide, TextConvertMode.Lower,
        TextConvertMode.Upper, TextConvertMode.NarrowLower, TextConvertMode.NarrowUpper,
        TextConvertMode.WideLower, TextConvertMode.WideUpper
    };

    /// <summary>表示用ラベル。</summary>
    public static string Label(TextConvertMode m) => m switch
    {
        TextConvertMode.None => "変換しない",
        TextConvertMode.Narrow => "半角化",
        TextConvertMode.Wide => "全角化",
        TextConvertMode.Lower => "小文字化",
        TextConvertMode.Upper => "大文字化",
        TextConvertMode.NarrowLower => "半角化 + 小文字化",
        TextConvertMode.NarrowUpper => "半角化 + 大文字化",
        TextConvertMode.WideLower => "全角化 + 小文字化",
        TextConvertMode.WideUpper => "全角化 + 大文字化",
        _ => m.ToString()
    };

    /// <summary>
    /// These four predicates split a combined mode into its steps. No mode matches both Narrow and
    /// Wide, or both Lower and Upper.
    /// </summary>
    private static bool HasNarrow(TextConvertMode m) =>
        m == TextConvertMode.Narrow ||
        m == TextConvertMode.NarrowLower || m == TextConvertMode.NarrowUpper;

    private static bool HasWide(TextConvertMode m) =>
        m == TextConvertMode.Wide ||
        m == TextConvertMode.WideLower || m == TextConvertMode.WideUpper;

    private static bool HasLower(TextConvertMode m) =>
        m == TextConvertMode.Lower ||
        m == TextConvertMode.NarrowLower || m == TextConvertMode.WideLower;

    private static bool HasUpper(TextConvertMode m) =>
        m == TextConvertMode.Upper ||
        m == TextConvertMode.NarrowUpper || m == TextConvertMode.WideUpper;

    /// <summary>
    /// モードに従って文字列を整形する。skipSpace=true のとき、空白の連続（全角・半角）は
    /// 幅変換せず残す。
    /// </summary>
    public static string Apply(string? src, TextConvertMode mode, bool skipSpace)
    {
        // Null comes back as an empty string. Empty input, or the None mode, returns the text
        // unchanged.
        if (string.IsNullOrEmpty(src) || mode == TextConvertMode.None) return src ?? string.Empty;

        string s = src;
        // Width runs before case, so NarrowUpper turns a fullwidth 'ａ' into 'a' and then into 'A'.
        if (HasNarrow(mode)) s = ApplyWidth(s, VbStrConv.Narrow, skipSpace);
        else if (HasWide(mode)) s = ApplyWidth(s, VbStrConv.Wide, skipSpace);
        if (HasLower(mode)) s = StrConv(s, VbStrConv.Lowercase);
        else if (HasUpper(mode)) s = StrConv(s, VbStrConv.Uppercase);
        return s;
    }

    /// <summary>
    /// 最初の改行で1回だけ分割して整形し、同じ改行で再結合する。
    /// 改行が無ければ head の整形だけを掛ける。改行以降はすべて tail の整形を掛ける。
    /// </summary>
    public static string ApplySplitByNewline(string? src,
        TextConvertMode headMode, bool headSkipSpace,
        TextConvertMode tailMode, bool tailSkipSpace)
    {
        if (string.IsNullOrEmpty(src)) return src ?? string.Empty;

        // Either CR or LF ends the first line.
        int idx = src.IndexOfAny(new[] { '\r', '\n' });
        if (idx < 0) return Apply(src, headMode, headSkipSpace);

        // A CR directly followed by LF is kept as one two-character separator. For example,
        // "ab\r\ncd" gives head "ab", nl "\r\n" and tail "cd".
        int seg = src[idx] == '\r' && idx + 1 < src.Length && src[idx + 1] == '\n' ? 2 : 1;
        string head = src.Substring(0, idx);
        string nl = src.Substring(idx, seg);
        string tail = src.Substring(idx + seg);

        // The separator is reinserted verbatim, so line endings are not converted. All lines after
        // the first share tailMode.
        return Apply(head, headMode, headSkipSpace) + nl + Apply(tail, tailMode, tailSkipSpace);
    }

    /// <summary>半角/全角化。skipSpace 時、空白の連続と非空白の連続に分けて非空白のみ変換する。</summary>
    private static string ApplyWidth(string s, VbStrConv conv, bool skipSpace)
    {
        if (!skipSpace) return StrConv(s, conv);

        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            int start = i;
            while (i < s.Length && (s[i] == ' ' || s[i] == '　')) i++;
            if (i > start) sb.Append(s, start, i - start);

            int runStart = i;
            while (i < s.Length && s[i] != ' ' && s[i] != '　') i++;
            if (i > runStart) sb.Append(StrConv(s.Substring(runStart, i - runStart), conv));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Falls back to the input if StrConv returns null.
    /// </summary>
    private static string StrConv(string s, VbStrConv conv) => Strings.StrConv(s, conv) ?? s;
}
