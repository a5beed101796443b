// Microsoft.VisualBasic の代替 (stand-in)。Debian の Mono には Microsoft.VisualBasic.dll が無いため、
// TextConvert が呼ぶ Strings.StrConv の Narrow / Wide / Lowercase / Uppercase だけを自前で実装する。
// 呼び出し側から書き起こした独自コード。
namespace Microsoft.VisualBasic;

/// <summary>StrConv の変換種別 (呼ばれるものだけ)。</summary>
[Flags]
public enum VbStrConv
{
    Uppercase = 1,
    Lowercase = 2,
    Wide = 4,
    Narrow = 8,
}

public static class Strings
{
    // 半角カナ U+FF61..U+FF9F に対応する全角文字
    private const string FullKana = "。「」、・ヲァィゥェォャュョッーアイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワン゛゜";
    private const string Voiceable = "カキクケコサシスセソタチツテトハヒフヘホ";
    private const string SemiVoiceable = "ハヒフヘホ";
    private const char HalfVoiced = 'ﾞ';
    private const char HalfSemiVoiced = 'ﾟ';

    /// <summary>
    /// The localeId is ignored and casing uses the invariant culture; flags are applied in turn
    /// instead of being rejected as in Microsoft.VisualBasic, which throws ArgumentException when
    /// Wide and Narrow, or Uppercase and Lowercase, are combined.
    /// </summary>
    public static string? StrConv(string? str, VbStrConv conversion, int localeId = 0)
    {
        if (str is null) return null;
        var s = str;
        if ((conversion & VbStrConv.Wide) != 0) s = ToWide(s);
        if ((conversion & VbStrConv.Narrow) != 0) s = ToNarrow(s);
        if ((conversion & VbStrConv.Lowercase) != 0) s = s.ToLowerInvariant();
        if ((conversion & VbStrConv.Uppercase) != 0) s = s.ToUpperInvariant();
        return s;
    }

    private static string ToWide(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == ' ') { sb.Append('\u3000'); continue; }
            if (c >= '!' && c <= '~') { sb.Append((char)(c + 0xFEE0)); continue; }
            if (c < '\uFF61' || c > '\uFF9F') { sb.Append(c); continue; }
            var full = FullKana[c - 0xFF61];
            var next = i + 1 < s.Length ? s[i + 1] : '\0';
            if (next == HalfVoiced && full == 'ウ') { sb.Append('ヴ'); i++; }
            else if (next == HalfVoiced && Voiceable.IndexOf(full) >= 0) { sb.Append((char)(full + 1)); i++; }
            else if (next == HalfSemiVoiced && SemiVoiceable.IndexOf(full) >= 0) { sb.Append((char)(full + 2)); i++; }
            else sb.Append(full);
        }
        return sb.ToString();
    }

    private static string ToNarrow(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (c == '\u3000') { sb.Append(' '); continue; }
            if (c >= '！' && c <= '～') { sb.Append((char)(c - 0xFEE0)); continue; }
            var k = FullKana.IndexOf(c);
            if (k >= 0) { sb.Append((char)(0xFF61 + k)); continue; }
            if (c == 'ヴ') { sb.Append('ｳ').Append(HalfVoiced); continue; }
            if (Voiceable.IndexOf((char)(c - 1)) >= 0) { sb.Append((char)(0xFF61 + FullKana.IndexOf((char)(c - 1)))).Append(HalfVoiced); continue; }
            if (SemiVoiceable.IndexOf((char)(c - 2)) >= 0) { sb.Append((char)(0xFF61 + FullKana.IndexOf((char)(c - 2)))).Append(HalfSemiVoiced); continue; }
            sb.Append(c);
        }
        return sb.ToString();
    }
}
