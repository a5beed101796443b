// QuestPDF の代用品（stand-in）。本プロジェクトの呼び出し側（src/Reports）から書き起こした自前のコードで、
// QuestPDF ライブラリのコードではない。要素ツリーを組み、ページごとに測定・描画して PDFsharp で出力する。
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace QuestPDF.Infrastructure;

/// <summary>要素を1つ入れる入れ物。</summary>
public interface IContainer { }

/// <summary>文書。<c>GeneratePdf</c> で PDF にする。</summary>
public interface IDocument
{
    void Compose(IDocumentContainer container);
}

/// <summary>ページを並べる入れ物。</summary>
public interface IDocumentContainer
{
    void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
}

/// <summary>色（ARGB）。</summary>
public readonly struct Color
{
    internal readonly uint Argb;

    private Color(uint argb) => Argb = argb;

    /// <summary>"#RRGGBB" または "#AARRGGBB"。</summary>
    public static Color FromHex(string hex)
    {
        var s = (hex ?? string.Empty).TrimStart('#');
        var v = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // A three-digit "#FFF" is not expanded here and gives 0xFF000FFF, unlike QuestPDF, which
        // reads it as #FFFFFF.
        return new Color(s.Length <= 6 ? 0xFF000000 | v : v);
    }

    internal XColor ToX() => XColor.FromArgb((int)(Argb >> 24), (int)(Argb >> 16) & 255, (int)(Argb >> 8) & 255, (int)Argb & 255);
}

/// <summary>描画中のページの状態（ページ番号・フォントの使い回し）。</summary>
internal sealed class DrawContext
{
    private readonly Dictionary<(float, bool), XFont> _fonts = new();
    private readonly Dictionary<(XFont, char), double> _widths = new();

    public DrawContext(XGraphics g, int page, int total)
    {
        G = g;
        PageNumber = page;
        TotalPages = total;
    }

    public XGraphics G { get; }
    public int PageNumber { get; }
    public int TotalPages { get; }

    public XFont Font(float size, bool bold)
    {
        if (!_fonts.TryGetValue((size, bold), out var f))
            _fonts[(size, bold)] = f = new XFont(JapaneseFontResolver.Family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        return f;
    }

    public double CharWidth(XFont f, char c)
    {
        if (!_widths.TryGetValue((f, c), out var w))
            _widths[(f, c)] = w = G.MeasureString(c.ToString(), f).Width;
        return w;
    }
}

/// <summary>
/// どの書体名でも、インストール済みの日本語 TrueType フォント（IPA ゴシック等）で描く。
/// 太字は PDFsharp の太字シミュレーション。
/// </summary>
internal sealed class JapaneseFontResolver : IFontResolver
{
    public const string Family = "JapaneseGothic";

    private static readonly string[] Candidates =
    {
        "/usr/share/fonts/opentype/ipafont-gothic/ipag.ttf",
        "/usr/share/fonts/truetype/fonts-japanese-gothic.ttf",
        "/usr/share/fonts/opentype/ipafont-mincho/ipam.ttf",
        "/usr/share/fonts/truetype/fonts-japanese-mincho.ttf",
    };

    private static byte[]? _data;

    public static void Install()
    {
        if (GlobalFontSettings.FontResolver is not JapaneseFontResolver)
            GlobalFontSettings.FontResolver = new JapaneseFontResolver();
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) => new("JP", bold, italic);

    public byte[]? GetFont(string faceName)
    {
        var path = Candidates.FirstOrDefault(File.Exists)
                   ?? throw new FileNotFoundException("日本語の TrueType フォント（IPA ゴシック: fonts-ipafont-gothic）が見つかりません。");
        return _data ??= File.ReadAllBytes(path);
    }
}
