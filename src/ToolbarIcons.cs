/*
 * Builds toolbar buttons with the icon above the text, and sizes every button in a strip to the
 * widest one. Each icon is a blank bitmap of the requested size, whatever name is asked for.
 */
namespace EstimationHelper;

/// <summary>
/// リボン・ツールバーのアイコン。アイコンの画像は持たないので、透明の空白画像を返す。
/// </summary>
public static class ToolbarIcons
{
    /// <summary>名前のアイコン。画像を持たないので、指定の大きさの空白画像を返す。</summary>
    public static Image LoadRibbon(string name, int size) => BlankRibbon(size);

    /// <summary>透明の空白画像（アイコンの無いボタンの幅合わせ用）。</summary>
    public static Image BlankRibbon(int size) => new Bitmap(size, size);

    /// <summary>アイコンを文字の上に置いたツールバーのボタン。</summary>
    public static ToolStripButton MakeButton(string text, string png, Action action)
    {
        // Icons are 24 pixels square, and the click handler ignores its sender and arguments.
        return new ToolStripButton(text, LoadRibbon(png, 24), (_, _) => action())
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            TextImageRelation = TextImageRelation.ImageAboveText,
            ImageScaling = ToolStripItemImageScaling.None,
        };
    }

    /// <summary>ツールバーのボタンを、いちばん広いボタンの幅にそろえる。</summary>
    public static void EqualizeButtonWidths(ToolStrip strip)
    {
        var buttons = strip.Items.OfType<ToolStripButton>().ToList();
        if (buttons.Count == 0) return;
        // Widest preferred width among the buttons; an empty strip has already returned above.
        int width = buttons.Max(b => b.GetPreferredSize(Size.Empty).Width);
        foreach (var b in buttons)
        {
            // AutoSize has to be off, or the button would replace the Size set on the next line
            // with its own.
            b.AutoSize = false;
            // Mono は配置前の高さを 0 と答えるので、アイコンと文字の高さを下限にする。
            b.Size = new Size(width, Math.Max(b.GetPreferredSize(Size.Empty).Height, (b.Image?.Height ?? 0) + b.Font.Height + 8));
        }
    }
}
