// Krypton.Workspace の代替 (stand-in)。ページをタブで切り替えるセルだけを持つ。
// 呼び出し側から書き起こした独自コードで、本物のライブラリの写しではない。
using Krypton.Docking;
using Krypton.Navigator;

namespace Krypton.Workspace;

/// <summary>ページをタブで並べるセル。上端にタブと、選んだページを隠す × を描く。</summary>
public class KryptonWorkspaceCell : Control
{
    private const int HeadHeight = 24;
    private KryptonPage? _selected;

    public KryptonWorkspaceCell()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Pages = new KryptonPageCollection((page, added) =>
        {
            if (added) Controls.Add(page);
            else Controls.Remove(page);
            Sync();
        });
    }

    public KryptonPageCollection Pages { get; }

    public KryptonPage? SelectedPage
    {
        get => _selected;
        set { _selected = value; Sync(); }
    }

    /// <summary>表示中のページだけをタブにし、選んだページを見せる。1 枚も無ければ置き場所ごと隠す。</summary>
    internal void Sync()
    {
        if (_selected is null || _selected.Parent != this || !_selected.Showing)
            _selected = Pages.FirstOrDefault(p => p.Showing);
        foreach (var page in Pages)
        {
            page.Bounds = new Rectangle(0, HeadHeight, Width, Math.Max(0, Height - HeadHeight));
            page.Visible = page == _selected;
        }
        if (Parent is KryptonDockspace space) space.Visible = _selected is not null;
        Invalidate();
    }

    private Rectangle CloseRect => new(Width - 22, 2, 20, HeadHeight - 4);

    private IEnumerable<(KryptonPage Page, Rectangle Rect)> Tabs()
    {
        var x = 2;
        foreach (var page in Pages.Where(p => p.Showing))
        {
            var w = TextRenderer.MeasureText(page.Text, Font).Width + 30;
            yield return (page, new Rectangle(x, 3, w, HeadHeight - 3));
            x += w + 1;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // The tab strip uses fixed colours and ignores KryptonManager's palette, unlike Krypton,
        // whose workspace cells are drawn from the global palette.
        using (var back = new SolidBrush(Color.FromArgb(222, 226, 232))) g.FillRectangle(back, 0, 0, Width, HeadHeight);
        foreach (var (page, r) in Tabs())
        {
            if (page == _selected)
            {
                g.FillRectangle(Brushes.White, r.X, r.Y, r.Width, r.Height + 1);
                g.DrawRectangle(Pens.Silver, r.X, r.Y, r.Width, r.Height + 1);
            }
            if (page.ImageSmall is not null) g.DrawImage(page.ImageSmall, r.X + 4, r.Y + (r.Height - 16) / 2, 16, 16);
            TextRenderer.DrawText(g, page.Text, Font, new Rectangle(r.X + 22, r.Y, r.Width - 22, r.Height), Color.Black,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        }
        TextRenderer.DrawText(g, "×", Font, CloseRect, Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (CloseRect.Contains(e.Location) && _selected is not null)
        {
            _selected.Showing = false;
            Sync();
            return;
        }
        foreach (var (page, r) in Tabs())
            if (r.Contains(e.Location)) SelectedPage = page;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Sync();
    }
}
