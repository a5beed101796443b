namespace EstimationHelper;

using System;
using System.Windows.Forms;

/// <summary>
/// Keeps pane grids readable when the window is narrow. Fill columns otherwise collapse toward
/// zero width; setting a small MinimumWidth lets them still stretch on wide windows but keep a
/// usable slice of the pane on narrow ones.
/// </summary>
public static class PaneGrid
{
    private const int ReadableWidth = 160;

    public static void KeepColumnsReadable(DataGridView grid)
    {
        foreach (DataGridViewColumn col in grid.Columns)
            if (col.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                col.MinimumWidth = Math.Max(2, Math.Min(col.Width, ReadableWidth));
    }
}
