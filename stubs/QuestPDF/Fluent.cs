// QuestPDF の代用品（stand-in）。本プロジェクトの呼び出し側（src/Reports）から書き起こした自前のコードで、
// QuestPDF ライブラリのコードではない。呼び出し側が使う流れるような API だけを持つ。
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>ページの設定。本文が入りきらなければ同じ設定のページが続く。</summary>
public sealed class PageDescriptor
{
    internal readonly PageBox Box = new();

    /// <summary>用紙の寸法（pt）。</summary>
    public void Size(float width, float height) => (Box.Width, Box.Height) = (width, height);

    public void MarginLeft(float value) => Box.Left = value;
    public void MarginTop(float value) => Box.Top = value;
    public void MarginRight(float value) => Box.Right = value;
    public void MarginBottom(float value) => Box.Bottom = value;

    public IContainer Header() => Box.Header;
    public IContainer Content() => Box.Content;
    public IContainer Footer() => Box.Footer;
}

public sealed class RowDescriptor
{
    internal readonly RowBox Row = new();

    public IContainer ConstantItem(float size) => Add(size, 0);

    public IContainer RelativeItem(float size = 1) => Add(null, size);

    private IContainer Add(float? constant, float relative)
    {
        var box = new Box();
        Row.Items.Add((constant, relative, box));
        return box;
    }
}

public sealed class ColumnDescriptor
{
    internal readonly ColumnBox Column = new();

    public IContainer Item()
    {
        var box = new Box();
        Column.Items.Add(box);
        return box;
    }
}

public sealed class LayersDescriptor
{
    internal readonly LayersBox Layers = new();

    public IContainer Layer()
    {
        var box = new Box();
        Layers.Items.Add(box);
        return box;
    }

    public IContainer PrimaryLayer() => Layers.Primary = (Box)Layer();
}

public sealed class TextDescriptor
{
    internal readonly TextBox Text = new();

    /// <summary>行数を制限し、あふれた分を省略記号にする。</summary>
    public void ClampLines(int maxLines, string ellipsis = "…") => (Text.MaxLines, Text.Ellipsis) = (Math.Max(1, maxLines), ellipsis);

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text ?? string.Empty });

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { Kind = 1 });

    public TextSpanDescriptor TotalPages() => Add(new TextSpan { Kind = 2 });

    private TextSpanDescriptor Add(TextSpan span)
    {
        Text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

/// <summary>文字の書式。書体名は問わず日本語フォントで描く。</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextSpan span) => _span = span;

    /// <summary>
    /// The family name is ignored in this stub, while QuestPDF sets the span's font family; every
    /// span here is drawn with the Japanese font.
    /// </summary>
    public TextSpanDescriptor FontFamily(string family) => this;

    public TextSpanDescriptor FontSize(float size)
    {
        _span.Size = size;
        return this;
    }

    public TextSpanDescriptor FontColor(Color color)
    {
        _span.Color = color;
        return this;
    }

    public TextSpanDescriptor Bold()
    {
        _span.Bold = true;
        return this;
    }
}

public static class ContainerExtensions
{
    private static T Set<T>(IContainer container, T child) where T : Box
    {
        ((Box)container).Child = child;
        return child;
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Padding(this IContainer c, float value) => Set(c, new PaddingBox { L = value, T = value, R = value, B = value });
    public static IContainer PaddingLeft(this IContainer c, float value) => Set(c, new PaddingBox { L = value });
    public static IContainer PaddingTop(this IContainer c, float value) => Set(c, new PaddingBox { T = value });
    public static IContainer PaddingHorizontal(this IContainer c, float value) => Set(c, new PaddingBox { L = value, R = value });

    public static IContainer Width(this IContainer c, float value) => Set(c, new SizeBox { W = value });
    public static IContainer Height(this IContainer c, float value) => Set(c, new SizeBox { H = value });
    public static IContainer Extend(this IContainer c) => Set(c, new ExtendBox());
    public static IContainer TranslateX(this IContainer c, float value) => Set(c, new TranslateBox { X = value });
    public static IContainer TranslateY(this IContainer c, float value) => Set(c, new TranslateBox { Y = value });

    public static IContainer AlignLeft(this IContainer c) => Set(c, new AlignBox { Horizontal = 0 });
    public static IContainer AlignCenter(this IContainer c) => Set(c, new AlignBox { Horizontal = 1 });
    public static IContainer AlignRight(this IContainer c) => Set(c, new AlignBox { Horizontal = 2 });
    public static IContainer AlignTop(this IContainer c) => Set(c, new AlignBox { Vertical = 0 });
    public static IContainer AlignMiddle(this IContainer c) => Set(c, new AlignBox { Vertical = 1 });
    public static IContainer AlignBottom(this IContainer c) => Set(c, new AlignBox { Vertical = 2 });

    public static IContainer Background(this IContainer c, Color color) => Set(c, new BackgroundBox { Color = color });
    public static IContainer Border(this IContainer c, float value) => Set(c, new BorderBox { L = value, T = value, R = value, B = value });
    public static IContainer BorderBottom(this IContainer c, float value) => Set(c, new BorderBox { B = value });

    /// <summary>直前の Border の色を変える。</summary>
    public static IContainer BorderColor(this IContainer c, Color color)
    {
        if (c is BorderBox b) b.Color = color;
        return c;
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Set(c, d.Row);
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Set(c, d.Column);
    }

    public static void Layers(this IContainer c, Action<LayersDescriptor> handler)
    {
        var d = new LayersDescriptor();
        handler(d);
        Set(c, d.Layers);
    }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var d = new TextDescriptor();
        Set(c, d.Text);
        return d.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var d = new TextDescriptor();
        handler(d);
        Set(c, d.Text);
    }
}

public static class GenerateExtensions
{
    private sealed class DocumentContainer : IDocumentContainer
    {
        public readonly List<PageBox> Pages = new();

        public void Page(Action<PageDescriptor> handler)
        {
            var d = new PageDescriptor();
            handler(d);
            Pages.Add(d.Box);
        }
    }

    /// <summary>文書を PDF ファイルに書き出す。</summary>
    public static void GeneratePdf(this IDocument document, string filePath)
    {
        JapaneseFontResolver.Install();
        // 続きのページも数えるため、一度描いて総ページ数を知ってから描き直す。
        int total;
        using (var draft = Render(document, 0)) total = draft.PageCount;
        using var pdf = Render(document, total);
        pdf.Save(filePath);
    }

    private static PdfDocument Render(IDocument document, int total)
    {
        var container = new DocumentContainer();
        document.Compose(container);
        var pdf = new PdfDocument();
        foreach (var box in container.Pages)
        {
            bool more;
            do
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(box.Width);
                page.Height = XUnit.FromPoint(box.Height);
                using var g = XGraphics.FromPdfPage(page);
                more = box.Draw(new DrawContext(g, pdf.PageCount, total));
            } while (more);
        }

        return pdf;
    }
}
