// QuestPDF の代用品（stand-in）。本プロジェクトの呼び出し側（src/Reports）から書き起こした自前のコードで、
// QuestPDF ライブラリのコードではない。各要素は「測定（欲しい大きさ）」と「矩形への描画」だけを持つ。
using PdfSharp.Drawing;

namespace QuestPDF.Infrastructure;

/// <summary>要素の基本形。子を1つ持ち、そのまま渡す。</summary>
internal class Box : IContainer
{
    public Box? Child;

    public virtual XSize Measure(DrawContext c, double w, double h) => Child?.Measure(c, w, h) ?? new XSize(0, 0);

    public virtual void Draw(DrawContext c, XRect r) => Child?.Draw(c, r);

    /// <summary>ページ送り: 領域に入る分だけ描き、続きが残れば true（次のページで続きから）。入れ物は子に任せ、分けられない要素は丸ごと描く。</summary>
    public virtual bool DrawPart(DrawContext c, XRect r)
    {
        if (GetType() == typeof(Box)) return Child?.DrawPart(c, r) ?? false;
        // An element that cannot split is drawn whole into whatever area is left, even past its
        // bottom; QuestPDF instead moves such an element to the next page and throws a layout
        // exception if it never fits.
        Draw(c, r);
        return false;
    }
}

internal sealed class PaddingBox : Box
{
    public double L, T, R, B;

    public override XSize Measure(DrawContext c, double w, double h)
    {
        var s = base.Measure(c, Math.Max(0, w - L - R), Math.Max(0, h - T - B));
        return new XSize(s.Width + L + R, s.Height + T + B);
    }

    private XRect Inner(XRect r) => new(r.X + L, r.Y + T, Math.Max(0, r.Width - L - R), Math.Max(0, r.Height - T - B));

    public override void Draw(DrawContext c, XRect r) => base.Draw(c, Inner(r));

    public override bool DrawPart(DrawContext c, XRect r) => Child?.DrawPart(c, Inner(r)) ?? false;
}

/// <summary>Width/Height: 固定寸法。</summary>
internal sealed class SizeBox : Box
{
    public double? W, H;

    public override XSize Measure(DrawContext c, double w, double h)
    {
        var s = base.Measure(c, W ?? w, H ?? h);
        return new XSize(W ?? s.Width, H ?? s.Height);
    }

    public override void Draw(DrawContext c, XRect r) => base.Draw(c, new XRect(r.X, r.Y, W ?? r.Width, H ?? r.Height));
}

/// <summary>Extend: 与えられた領域をすべて使う。</summary>
internal sealed class ExtendBox : Box
{
    public override XSize Measure(DrawContext c, double w, double h) => new(w, h);
}

internal sealed class TranslateBox : Box
{
    public double X, Y;

    public override void Draw(DrawContext c, XRect r) => base.Draw(c, new XRect(r.X + X, r.Y + Y, r.Width, r.Height));
}

/// <summary>配置。指定した軸だけ子を測った大きさに縮めて寄せる（0=始端 1=中央 2=終端）。</summary>
internal sealed class AlignBox : Box
{
    public int? Horizontal, Vertical;

    public override void Draw(DrawContext c, XRect r)
    {
        var s = base.Measure(c, r.Width, r.Height);
        var w = Horizontal.HasValue ? Math.Min(s.Width, r.Width) : r.Width;
        var h = Vertical.HasValue ? Math.Min(s.Height, r.Height) : r.Height;
        base.Draw(c, new XRect(r.X + (r.Width - w) * (Horizontal ?? 0) / 2, r.Y + (r.Height - h) * (Vertical ?? 0) / 2, w, h));
    }
}

internal sealed class BackgroundBox : Box
{
    public Color Color;

    public override void Draw(DrawContext c, XRect r)
    {
        c.G.DrawRectangle(new XSolidBrush(Color.ToX()), r);
        base.Draw(c, r);
    }
}

/// <summary>罫線（領域の内側の縁に引く。大きさは変えない）。</summary>
internal sealed class BorderBox : Box
{
    public double L, T, R, B;
    public Color Color = Color.FromHex("#000000");

    public override void Draw(DrawContext c, XRect r)
    {
        base.Draw(c, r);
        Edges(c, r);
    }

    /// <summary>ページをまたぐときはページごとの部分を囲む。</summary>
    public override bool DrawPart(DrawContext c, XRect r)
    {
        var more = Child?.DrawPart(c, r) ?? false;
        Edges(c, r);
        return more;
    }

    private void Edges(DrawContext c, XRect r)
    {
        void line(double w, double x1, double y1, double x2, double y2)
        {
            if (w > 0) c.G.DrawLine(new XPen(Color.ToX(), w), x1, y1, x2, y2);
        }

        line(T, r.Left, r.Top + T / 2, r.Right, r.Top + T / 2);
        line(B, r.Left, r.Bottom - B / 2, r.Right, r.Bottom - B / 2);
        line(L, r.Left + L / 2, r.Top, r.Left + L / 2, r.Bottom);
        line(R, r.Right - R / 2, r.Top, r.Right - R / 2, r.Bottom);
    }
}

/// <summary>重ね描き。大きさは主レイヤーで決め、全レイヤーを同じ矩形に描く。</summary>
internal sealed class LayersBox : Box
{
    public readonly List<Box> Items = new();
    public Box? Primary;

    public override XSize Measure(DrawContext c, double w, double h) => Primary?.Measure(c, w, h) ?? new XSize(0, 0);

    public override void Draw(DrawContext c, XRect r) => Items.ForEach(i => i.Draw(c, r));
}

/// <summary>横並び。固定幅の項目を先に取り、残りを相対比で分ける。</summary>
internal sealed class RowBox : Box
{
    public readonly List<(float? Constant, float Relative, Box Box)> Items = new();

    private double[] Widths(double w)
    {
        var rest = Math.Max(0, w - Items.Sum(i => i.Constant ?? 0));
        var rel = Items.Sum(i => i.Constant.HasValue ? 0 : i.Relative);
        return Items.Select(i => i.Constant ?? (rel > 0 ? rest * i.Relative / rel : 0)).ToArray();
    }

    public override XSize Measure(DrawContext c, double w, double h)
    {
        var ws = Widths(w);
        var height = Items.Select((i, k) => i.Box.Measure(c, ws[k], h).Height).DefaultIfEmpty(0).Max();
        return new XSize(Items.Any(i => !i.Constant.HasValue) ? w : ws.Sum(), height);
    }

    public override void Draw(DrawContext c, XRect r)
    {
        var ws = Widths(r.Width);
        var x = r.X;
        for (var k = 0; k < Items.Count; k++)
        {
            Items[k].Box.Draw(c, new XRect(x, r.Y, ws[k], r.Height));
            x += ws[k];
        }
    }
}

/// <summary>縦積み。各項目を測った高さで上から並べる。入らない項目は分けて続きを次のページへ送る。</summary>
internal sealed class ColumnBox : Box
{
    public readonly List<Box> Items = new();
    private int _next; // 前のページで描き終えた項目の数

    public override XSize Measure(DrawContext c, double w, double h)
    {
        var sizes = Items.Skip(_next).Select(i => i.Measure(c, w, h)).ToList();
        return new XSize(sizes.Select(s => s.Width).DefaultIfEmpty(0).Max(), sizes.Sum(s => s.Height));
    }

    public override bool DrawPart(DrawContext c, XRect r)
    {
        for (var y = r.Y; _next < Items.Count; _next++)
        {
            var i = Items[_next];
            var h = i.Measure(c, r.Width, r.Bottom - y).Height;
            if (y + h <= r.Bottom + 0.01) i.Draw(c, new XRect(r.X, y, r.Width, h));
            else if (i.DrawPart(c, new XRect(r.X, y, r.Width, r.Bottom - y))) return true;
            y += h;
        }

        return false;
    }

    public override void Draw(DrawContext c, XRect r)
    {
        var y = r.Y;
        foreach (var i in Items.Skip(_next))
        {
            var h = i.Measure(c, r.Width, r.Bottom - y).Height;
            i.Draw(c, new XRect(r.X, y, r.Width, h));
            y += h;
        }
    }
}

/// <summary>文字列の断片（本文・現在ページ番号・総ページ数）。</summary>
internal sealed class TextSpan
{
    public string Text = string.Empty;
    public int Kind; // 0=文字列 1=現在ページ 2=総ページ
    public float Size = 12f;
    public bool Bold;
    public Color Color = Color.FromHex("#000000");

    public string Resolve(DrawContext c) => Kind switch { 1 => c.PageNumber.ToString(), 2 => c.TotalPages.ToString(), _ => Text };
}

/// <summary>文字列。幅に収まらなければ1文字単位で折り返す（日本語向け）。</summary>
internal sealed class TextBox : Box
{
    public readonly List<TextSpan> Spans = new();
    public int MaxLines = int.MaxValue;
    public string Ellipsis = "…";
    private int _first; // 前のページで描いた行の数

    private sealed class Line
    {
        public readonly List<(string Text, TextSpan Span, XFont Font)> Runs = new();
        public double Width, Height;
    }

    private List<Line> Layout(DrawContext c, double maxWidth)
    {
        var lines = new List<Line> { new() };
        foreach (var span in Spans)
        {
            var font = c.Font(span.Size, span.Bold);
            var line = lines[^1];
            line.Height = Math.Max(line.Height, font.GetHeight());
            var sb = new StringBuilder();
            void flush()
            {
                if (sb.Length > 0) line.Runs.Add((sb.ToString(), span, font));
                sb.Clear();
            }

            foreach (var ch in span.Resolve(c))
            {
                if (ch == '\r') continue;
                var cw = ch == '\n' ? 0 : c.CharWidth(font, ch);
                if (ch == '\n' || (line.Width + cw > maxWidth + 0.01 && (line.Width > 0)))
                {
                    flush();
                    lines.Add(line = new Line { Height = font.GetHeight() });
                    if (ch == '\n') continue;
                }

                sb.Append(ch);
                line.Width += cw;
            }

            flush();
        }

        if (lines.Count > MaxLines)
        {
            lines.RemoveRange(MaxLines, lines.Count - MaxLines);
            var last = lines[^1];
            if (last.Runs.Count > 0)
            {
                var (text, span, font) = last.Runs[^1];
                var room = maxWidth - (last.Width - last.Runs[^1].Text.Sum(ch => c.CharWidth(font, ch))) - Ellipsis.Sum(ch => c.CharWidth(font, ch));
                var keep = 0;
                for (double used = 0; keep < text.Length && (used += c.CharWidth(font, text[keep])) <= room; keep++) { }
                last.Runs[^1] = (text.Substring(0, keep) + Ellipsis, span, font);
                last.Width = maxWidth;
            }
        }

        return lines;
    }

    public override XSize Measure(DrawContext c, double w, double h)
    {
        var lines = Layout(c, w).Skip(_first).ToList();
        return new XSize(Math.Min(w, lines.Max(l => l.Width)), lines.Sum(l => l.Height));
    }

    public override void Draw(DrawContext c, XRect r) => DrawLines(c, r, Layout(c, r.Width), int.MaxValue);

    /// <summary>入る行だけ描く（少なくとも1行）。</summary>
    public override bool DrawPart(DrawContext c, XRect r)
    {
        var lines = Layout(c, r.Width);
        // At least one line is drawn even when it is taller than the area, whereas QuestPDF would
        // move the text to the next page.
        var n = 1;
        for (var h = lines[_first].Height; _first + n < lines.Count && (h += lines[_first + n].Height) <= r.Height + 0.01; n++) { }
        DrawLines(c, r, lines, n);
        return (_first += n) < lines.Count;
    }

    private void DrawLines(DrawContext c, XRect r, List<Line> lines, int count)
    {
        var y = r.Y;
        foreach (var line in lines.Skip(_first).Take(count))
        {
            var x = r.X;
            foreach (var (text, span, font) in line.Runs)
            {
                c.G.DrawString(text, font, new XSolidBrush(span.Color.ToX()), x, y + line.Height - font.GetHeight(), XStringFormats.TopLeft);
                x += text.Sum(ch => c.CharWidth(font, ch));
            }

            y += line.Height;
        }
    }
}

/// <summary>1ページ分（寸法・余白・ヘッダー・本文・フッター）。本文が入りきらなければ Draw が true を返し、同じ設定の次のページに続きを描く。</summary>
internal sealed class PageBox
{
    public double Width = 595.28, Height = 841.89, Left, Top, Right, Bottom;
    public readonly Box Header = new(), Content = new(), Footer = new();

    public bool Draw(DrawContext c)
    {
        var area = new XRect(Left, Top, Math.Max(0, Width - Left - Right), Math.Max(0, Height - Top - Bottom));
        var hh = Header.Measure(c, area.Width, area.Height).Height;
        var fh = Footer.Measure(c, area.Width, area.Height).Height;
        Header.Draw(c, new XRect(area.X, area.Y, area.Width, hh));
        Footer.Draw(c, new XRect(area.X, area.Bottom - fh, area.Width, fh));
        return Content.DrawPart(c, new XRect(area.X, area.Y + hh, area.Width, Math.Max(0, area.Height - hh - fh)));
    }
}
