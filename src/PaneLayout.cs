namespace EstimationHelper;

using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Shared sizing/styling for the form panes. Every pane has a "Paste" + "Close" row along its
/// bottom; docking them in a dedicated panel with padding gives them room at any realistic size
/// and resizes with the pane.
/// </summary>
public static class PaneLayout
{
    public const int PasteWidth = 110;
    public const int CloseWidth = 100;
    public const int ButtonHeight = 32;

    private const int SideMargin = 16;
    private const int VerticalMargin = 8;
    private const int Gap = 12;

    /// <summary>
    /// A bottom docked, right aligned row for a standard pane's Paste + Close pair, with Close at
    /// the right edge and Paste to its left. The row is 52px high. Add the returned panel to the tab.
    /// </summary>
    public static Control BottomButtons(Button paste, Button close)
    {
        paste.Size = new Size(PasteWidth, ButtonHeight);
        close.Size = new Size(CloseWidth, ButtonHeight);

        close.Margin = new Padding(0);
        paste.Margin = new Padding(0, 0, Gap, 0);

        return new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 52,
            Padding = new Padding(SideMargin, VerticalMargin, SideMargin, VerticalMargin),
            Controls = { close, paste },
        };
    }

    private static readonly Point TabPadding = new(12, 6);

    /// <summary>
    /// Applies the shared tab header padding so every tab strip looks the same.
    /// </summary>
    public static void StyleTabs(TabControl tabs)
    {
        tabs.Padding = TabPadding;
    }
}
