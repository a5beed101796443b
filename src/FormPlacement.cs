using EstimationHelper.Data;

namespace EstimationHelper;

// Restores and saves window bounds + splitter positions so windows and
// panes reopen where the user left them. Bounds are checked against the
// connected screens and reset to a centered default if off-screen.
public static class FormPlacement
{
    // Restore a saved bounds rectangle onto form. Returns false if nothing
    // is saved for the given name (caller should apply a default instead).
    public static bool RestoreWindow(Form form, string? name = null)
    {
        if (OptionsSettings.GetWindowBounds(name) is not { } r)
            return false;

        Rectangle bounds = new(r.X, r.Y, r.Width, r.Height);
        Rectangle work = Screen.FromRectangle(bounds).WorkingArea;
        // Shrink to the work area first so centering below uses the clamped size.
        bounds.Width = Math.Min(bounds.Width, work.Width);
        bounds.Height = Math.Min(bounds.Height, work.Height);
        if (!IsVisibleOnAnyScreen(bounds))
        {
            bounds.X = work.Left + Math.Max(0, (work.Width - bounds.Width) / 2);
            bounds.Y = work.Top + Math.Max(0, (work.Height - bounds.Height) / 2);
        }

        // Without Manual, the start position would override the assigned Bounds.
        form.StartPosition = FormStartPosition.Manual;
        form.Bounds = bounds;
        // Maximize after Bounds so the saved rectangle becomes the restore size.
        if (r.Maximized)
            form.WindowState = FormWindowState.Maximized;
        return true;
    }

    public static void SaveWindow(Form form, string? name = null)
    {
        // While maximized or minimized, Bounds is not the normal-size rectangle, so RestoreBounds
        // is saved to keep the size the window returns to.
        Rectangle bounds = form.WindowState == FormWindowState.Normal
            ? form.Bounds
            : form.RestoreBounds;
        // A degenerate rectangle is never written, so earlier saved bounds survive.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;
        OptionsSettings.SetWindowBounds(new OptionsSettings.WindowBounds(
            bounds.X, bounds.Y, bounds.Width, bounds.Height,
            form.WindowState == FormWindowState.Maximized), name);
    }

    // Splitter restore: clamped to what the current pane size allows, so
    // saving absolute pixels can neither lock a control nor push the
    // splitter off screen. SplitterDistance must only be set once the
    // form is laid out (e.g. inside Shown), hence the caller applying.
    public static void RestoreSplitter(SplitContainer split, string name)
        => RestoreSplitter(name,
            split.Orientation == Orientation.Vertical ? split.Width : split.Height,
            split.Panel1MinSize, split.Panel2MinSize, split.SplitterWidth,
            d => split.SplitterDistance = d);

    public static void RestoreSplitter(Krypton.Toolkit.KryptonSplitContainer split, string name)
        => RestoreSplitter(name,
            split.Orientation == Orientation.Vertical ? split.Width : split.Height,
            split.Panel1MinSize, split.Panel2MinSize, split.SplitterWidth,
            d => split.SplitterDistance = d);

    private static void RestoreSplitter(string name, int total, int min1, int min2,
        int splitterWidth, Action<int> apply)
    {
        if (OptionsSettings.GetSplitterDistance(name) is not { } d)
            return;
        // Largest distance that still leaves Panel2 its minimum, e.g. 800 - 25 - 4 = 771.
        int max = total - min2 - splitterWidth;
        // Math.Clamp throws when min1 exceeds max, so a pane too small for both minimums leaves
        // the splitter unchanged.
        if (max < min1)
            return;
        apply(Math.Clamp(d, min1, max));
    }

    public static void SaveSplitter(SplitContainer split, string name)
        => OptionsSettings.SetSplitterDistance(name, split.SplitterDistance);

    public static void SaveSplitter(Krypton.Toolkit.KryptonSplitContainer split, string name)
        => OptionsSettings.SetSplitterDistance(name, split.SplitterDistance);

    // The top strip of the window must be reachable, or the user cannot
    // grab it again after the screen layout changed.
    private static bool IsVisibleOnAnyScreen(Rectangle bounds)
    {
        Rectangle titleStrip = new(bounds.X, bounds.Y, bounds.Width,
            Math.Min(40, bounds.Height));
        foreach (Screen s in Screen.AllScreens)
            if (s.WorkingArea.IntersectsWith(titleStrip))
                return true;
        return false;
    }

    public static void CenterOnOwner(Form form)
    {
        Form? owner = form.Owner;
        // A minimized owner's bounds do not show where it is, so the cursor's screen is used.
        Rectangle area = owner is { WindowState: not FormWindowState.Minimized }
            ? owner.Bounds
            : Screen.FromPoint(Cursor.Position).WorkingArea;
        int x = area.Left + (area.Width - form.Width) / 2;
        int y = area.Top + (area.Height - form.Height) / 2;
        Rectangle work = Screen.FromRectangle(area).WorkingArea;
        // Min then Max: a form wider than the work area keeps its left edge visible.
        x = Math.Max(work.Left, Math.Min(x, work.Right - form.Width));
        y = Math.Max(work.Top, Math.Min(y, work.Bottom - form.Height));
        form.Location = new Point(x, y);
    }
}
