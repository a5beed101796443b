/*
 * Edits a cover layout on a scaled drawing of the page, with a side panel of controls. Selecting a
 * field, from the list or by clicking the canvas, copies its values into the controls while
 * _loading is set. Any later control change runs ApplyEdits, which writes the values back into the
 * selected CoverField and the grid settings, then repaints. Mouse drags move or resize the
 * selected field in millimetres: pixel offsets are converted through PxPerMm and Origin, then
 * snapped through the grid. Fields and Grid are changed in place, and Result points to the passed
 * layout unless the reset button swaps in a default one.
 */
using EstimationHelper.Models;
using EstimationHelper.Reports;

namespace EstimationHelper;

/// <summary>
/// 表紙レイアウトの編集。用紙の上で項目をドラッグして動かし、右下の角をドラッグして大きさを変える。
/// 右側で選んだ項目のラベル・文字・配置・罫線・色・表示と、グリッドを設定する。
/// </summary>
public sealed class CoverLayoutForm : Form
{
    /// <summary>
    /// Converts points to millimetres: a point is 1/72 inch and an inch is 25.4 mm, so 12 pt is
    /// about 4.23 mm.
    /// </summary>
    private const float PtToMm = 25.4f / 72f;
    /// <summary>
    /// Side length in pixels of the square resize handle drawn on the selected field, and also the
    /// area OnHandle tests.
    /// </summary>
    private const int HandlePx = 8;
    /// <summary>
    /// Pixels kept free on each side of the page when it is fitted into the canvas.
    /// </summary>
    private const int CanvasMargin = 16;

    /// <summary>
    /// Indexed by the CoverAlign value cast to int, so the enum values must run 0..2 in this label
    /// order; BorderLabels works the same way for CoverBorder.
    /// </summary>
    private static readonly string[] AlignLabels = { "左寄せ", "中央", "右寄せ" };
    private static readonly string[] BorderLabels = { "なし", "下線", "囲み" };

    private readonly Canvas _canvas = new() { Dock = DockStyle.Fill, BackColor = Color.Gray };
    private readonly ListBox _list = new() { Width = 170, Height = 160, IntegralHeight = false };
    private readonly TextBox _txtLabel = new() { Width = 170 };
    private readonly NumericUpDown _numSize = new() { Minimum = 4, Maximum = 72, DecimalPlaces = 1, Increment = 0.5M, Width = 70 };
    private readonly CheckBox _chkBold = new() { Text = "太字", AutoSize = true };
    private readonly ComboBox _cboAlign = DialogKit.Combo((CoverAlign[])Enum.GetValues(typeof(CoverAlign)), a => AlignLabels[(int)a]);
    private readonly ComboBox _cboBorder = DialogKit.Combo((CoverBorder[])Enum.GetValues(typeof(CoverBorder)), b => BorderLabels[(int)b]);
    private readonly Button _btnText = DialogKit.ColorButton();
    private readonly CheckBox _chkBack = new() { Text = "塗る", AutoSize = true };
    private readonly Button _btnBack = DialogKit.ColorButton();
    private readonly CheckBox _chkVisible = new() { Text = "印刷する", AutoSize = true };
    private readonly CheckBox _chkGrid = new() { Text = "グリッドを表示", AutoSize = true };
    /// <summary>
    /// The spin box range comes from the grid settings' min and max spacing constants.
    /// </summary>
    private readonly NumericUpDown _numSpacing = new()
    {
        Minimum = (decimal)CoverGridSettings.MinSpacingMm, Maximum = (decimal)CoverGridSettings.MaxSpacingMm, DecimalPlaces = 1, Increment = 0.5M, Width = 70,
    };
    private readonly CheckBox _chkSnap = new() { Text = "グリッドに合わせる", AutoSize = true };

    /// <summary>
    /// The field the side controls show and edit; null until the first selection.
    /// </summary>
    private CoverField? _selected;
    /// <summary>
    /// Set while code fills the controls, so that the change events those writes raise neither run
    /// ApplyEdits nor re-select.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True from a mouse-down on a visible field until mouse-up; _resizing decides whether that
    /// drag resizes or moves.
    /// </summary>
    private bool _dragging;
    private bool _resizing;
    /// <summary>
    /// Mouse position and millimetre box at drag start; each move recomputes from these instead of
    /// adding steps, so snapping and rounding don't build up.
    /// </summary>
    private Point _dragStart;
    private RectangleF _dragOrigin;

    /// <summary>編集した表紙レイアウト。</summary>
    public CoverLayout Result { get; private set; }

    /// <summary>編集したグリッド設定。</summary>
    public CoverGridSettings Grid { get; }

    /// <summary>
    /// Builds the side panel, connects every edit control to ApplyEdits, then shows the layout and
    /// selects its first field.
    /// </summary>
    public CoverLayoutForm(CoverLayout layout, CoverGridSettings grid)
    {
        DialogKit.Prepare(this, "表紙レイアウト", 1120, 660);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        AppIcon.Apply(this);
        Result = layout;
        Grid = grid;

        var side = DialogKit.Table();
        DialogKit.Row(side, "項目", _list);
        DialogKit.Row(side, "ラベル", _txtLabel);
        DialogKit.Row(side, "文字(pt)", _numSize);
        DialogKit.Row(side, "", _chkBold);
        DialogKit.Row(side, "配置", _cboAlign);
        DialogKit.Row(side, "罫線", _cboBorder);
        DialogKit.Row(side, "文字色", _btnText);
        var back = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        back.Controls.Add(_chkBack);
        back.Controls.Add(_btnBack);
        DialogKit.Row(side, "背景色", back);
        DialogKit.Row(side, "", _chkVisible);
        DialogKit.Row(side, "", _chkGrid);
        DialogKit.Row(side, "間隔(mm)", _numSpacing);
        DialogKit.Row(side, "", _chkSnap);
        var sidePanel = new Panel { Dock = DockStyle.Right, Width = 290 };
        sidePanel.Controls.Add(side);

        // WinForms docks the Fill control last, so adding the canvas before the right-docked panel
        // lets the panel take its 290 px first.
        Controls.Add(_canvas);
        Controls.Add(sidePanel);
        // The reset button makes Result a fresh default layout, so the layout passed in is no
        // longer what Result returns.
        DialogKit.AddButtons(this, DialogKit.Button("既定に戻す", () => ShowLayout(CoverLayout.CreateDefault())));

        // Grid values are loaded before the change handlers below are attached, so these
        // assignments do not run ApplyEdits. NumericUpDown.Value must lie within Minimum..Maximum,
        // so a stored spacing has to stay inside the grid limits.
        _chkGrid.Checked = Grid.Show;
        _numSpacing.Value = (decimal)Grid.SpacingMm;
        _chkSnap.Checked = Grid.Snap;
        // The event depends on the control type: check boxes, combos and spin boxes use their own
        // change events, and the label text box uses TextChanged.
        foreach (var c in new Control[] { _txtLabel, _numSize, _chkBold, _cboAlign, _cboBorder, _chkBack, _chkVisible, _chkGrid, _numSpacing, _chkSnap })
        {
            switch (c)
            {
                case CheckBox chk: chk.CheckedChanged += (_, _) => ApplyEdits(); break;
                case ComboBox cbo: cbo.SelectedIndexChanged += (_, _) => ApplyEdits(); break;
                case NumericUpDown num: num.ValueChanged += (_, _) => ApplyEdits(); break;
                default: c.TextChanged += (_, _) => ApplyEdits(); break;
            }
        }
        // The color buttons report edits through BackColorChanged; SelectField's own color writes
        // are ignored because _loading is set.
        _btnText.BackColorChanged += (_, _) => ApplyEdits();
        _btnBack.BackColorChanged += (_, _) => ApplyEdits();
        _list.SelectedIndexChanged += (_, _) =>
        {
            // List positions match Result.Fields positions because ShowLayout fills the list in
            // field order.
            if (!_loading && _list.SelectedIndex >= 0) SelectField(Result.Fields[_list.SelectedIndex]);
        };
        _canvas.Paint += (_, e) => PaintPage(e.Graphics);
        _canvas.MouseDown += CanvasMouseDown;
        _canvas.MouseMove += CanvasMouseMove;
        // Only _dragging is cleared here; _resizing is set again on the next mouse-down.
        _canvas.MouseUp += (_, _) => _dragging = false;

        ShowLayout(layout);
    }

    /// <summary>
    /// Hidden fields get a suffix in the list, so they can still be selected there even though the
    /// canvas does not draw them.
    /// </summary>
    private static string ItemText(CoverField f) => CoverLayout.NameOf(f.Key) + (f.Visible ? "" : "（非表示）");

    /// <summary>レイアウトを表示し直し、先頭の項目を選ぶ。</summary>
    private void ShowLayout(CoverLayout layout)
    {
        // Result is replaced before the list is refilled, because the selection handler indexes
        // Result.Fields.
        Result = layout;
        _list.Items.Clear();
        foreach (var f in layout.Fields) _list.Items.Add(ItemText(f));
        // After Clear the index is -1, so setting it to 0 fires the list handler, which calls
        // SelectField.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        _canvas.Invalidate();
    }

    /// <summary>項目を選び、右側の欄へ値を写す。</summary>
    private void SelectField(CoverField f)
    {
        _selected = f;
        _loading = true;
        _txtLabel.Text = f.Label;
        // Clamped because NumericUpDown rejects values outside its range; a stored 100 pt shows as
        // 72, and the next edit writes 72 back.
        _numSize.Value = Math.Clamp((decimal)f.FontSize, _numSize.Minimum, _numSize.Maximum);
        _chkBold.Checked = f.Bold;
        DialogKit.Set(_cboAlign, f.ValueAlign);
        DialogKit.Set(_cboBorder, f.Border);
        // Empty or unreadable colors show as black text and a white background.
        _btnText.BackColor = ParseColor(f.TextColor, Color.Black);
        // An empty BackColor string means no fill, so the check box shows whether a fill is set.
        _chkBack.Checked = !string.IsNullOrEmpty(f.BackColor);
        _btnBack.BackColor = ParseColor(f.BackColor, Color.White);
        _chkVisible.Checked = f.Visible;
        // Keeps the list in step when the selection came from a canvas click; _loading stops the
        // list handler from calling SelectField again.
        _list.SelectedIndex = Result.Fields.IndexOf(f);
        _loading = false;
        _canvas.Invalidate();
    }

    /// <summary>右側の欄の値を選んでいる項目とグリッドへ書き戻す。</summary>
    private void ApplyEdits()
    {
        // Skips change events raised while SelectField or the relabel below fills the controls.
        if (_loading) return;
        // Grid settings are written on every edit, even when no field is selected.
        Grid.Show = _chkGrid.Checked;
        Grid.SpacingMm = (float)_numSpacing.Value;
        Grid.Snap = _chkSnap.Checked;
        if (_selected is { } f)
        {
            f.Label = _txtLabel.Text;
            f.FontSize = (float)_numSize.Value;
            f.Bold = _chkBold.Checked;
            f.ValueAlign = DialogKit.Get<CoverAlign>(_cboAlign);
            f.Border = DialogKit.Get<CoverBorder>(_cboBorder);
            // Colors are stored as #RRGGBB text, so any alpha in the button color is dropped.
            f.TextColor = Hex(_btnText.BackColor);
            // Unchecking the fill stores an empty string, which PaintPage reads as no background.
            f.BackColor = _chkBack.Checked ? Hex(_btnBack.BackColor) : string.Empty;
            // The list item is rewritten only when visibility changed; the index is saved and set
            // again with _loading on, because replacing an item can disturb the selection.
            if (f.Visible != _chkVisible.Checked)
            {
                f.Visible = _chkVisible.Checked;
                _loading = true;
                int i = _list.SelectedIndex;
                _list.Items[i] = ItemText(f);
                _list.SelectedIndex = i;
                _loading = false;
            }
        }
        _canvas.Invalidate();
    }

    /// <summary>
    /// Formats each channel as two uppercase hex digits, e.g. R 255, G 128, B 0 gives #FF8000.
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// FromHtml returns Color.Empty for an empty string and throws on bad text; both cases give the
    /// fallback.
    /// </summary>
    private static Color ParseColor(string hex, Color fallback)
    {
        try
        {
            var c = ColorTranslator.FromHtml(hex);
            return c.IsEmpty ? fallback : c;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    // ---------------------------------------------------------------------
    // 用紙の描画とドラッグ

    private float PxPerMm => Math.Max(0.1f, Math.Min(
        (_canvas.Width - 2 * CanvasMargin) / Result.PageWidthMm, (_canvas.Height - 2 * CanvasMargin) / Result.PageHeightMm));

    /// <summary>
    /// Centres the scaled page. PxPerMm takes the smaller of the width and height scales inside the
    /// margins, and never less than 0.1. For example, an 832×628 canvas and a 210×297 mm page give
    /// about 2.01 px/mm and an origin near (205, 16).
    /// </summary>
    private PointF Origin => new(
        (_canvas.Width - Result.PageWidthMm * PxPerMm) / 2, (_canvas.Height - Result.PageHeightMm * PxPerMm) / 2);

    /// <summary>
    /// Maps a field's millimetre box to canvas pixels: origin plus position times scale.
    /// </summary>
    private RectangleF ToScreen(CoverField f)
    {
        float s = PxPerMm;
        var o = Origin;
        return new RectangleF(o.X + f.XMm * s, o.Y + f.YMm * s, f.WidthMm * s, f.HeightMm * s);
    }

    private void PaintPage(Graphics g)
    {
        float s = PxPerMm;
        var o = Origin;
        float w = Result.PageWidthMm, h = Result.PageHeightMm;
        g.FillRectangle(Brushes.White, o.X, o.Y, w * s, h * s);
        // Grid lines are skipped when they would be under 3 px apart, e.g. 5 mm spacing at 0.5
        // px/mm is 2.5 px, so none are drawn.
        if (Grid.Show && Grid.SpacingMm * s >= 3)
        {
            using var pen = new Pen(Color.Gainsboro);
            // Lines start at the page's left and top edges and stop at the last multiple of the
            // spacing that fits on the page.
            for (float x = 0; x <= w; x += Grid.SpacingMm) g.DrawLine(pen, o.X + x * s, o.Y, o.X + x * s, o.Y + h * s);
            for (float y = 0; y <= h; y += Grid.SpacingMm) g.DrawLine(pen, o.X, o.Y + y * s, o.X + w * s, o.Y + y * s);
        }

        // A dotted outline marks borderless fields so their size can be seen while editing.
        using var guide = new Pen(Color.Silver) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
        // Hidden fields are neither drawn nor hit-tested by the mouse handlers.
        foreach (var f in Result.Fields.Where(f => f.Visible))
        {
            var r = ToScreen(f);
            if (f.BackColor.Length > 0)
            {
                using var back = new SolidBrush(ParseColor(f.BackColor, Color.White));
                g.FillRectangle(back, r);
            }
            // The font size turns points into mm and then into pixels at the current scale, e.g.
            // 10.5 pt at 2 px/mm is about 7.4 px, with a minimum of 1 px. Casting ValueAlign to
            // StringAlignment relies on the same 0..2 order as Near, Center and Far.
            using (var font = new Font(Font.FontFamily, Math.Max(1f, f.FontSize * PtToMm * s), f.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(ParseColor(f.TextColor, Color.Black)))
            using (var format = new StringFormat { Alignment = (StringAlignment)f.ValueAlign, LineAlignment = (StringAlignment)f.VerticalAlign, Trimming = StringTrimming.EllipsisCharacter })
            {
                // Draws the label followed by sample content for the field's key, cut off with an
                // ellipsis when it overflows the box.
                g.DrawString(f.Label + CoverContent.Sample(f.Key), font, brush, r, format);
            }
            switch (f.Border)
            {
                case CoverBorder.Box: g.DrawRectangle(Pens.Black, r.X, r.Y, r.Width, r.Height); break;
                case CoverBorder.Bottom: g.DrawLine(Pens.Black, r.Left, r.Bottom, r.Right, r.Bottom); break;
                default: g.DrawRectangle(guide, r.X, r.Y, r.Width, r.Height); break;
            }
            // The selected field gets a 2 px blue frame and a filled HandlePx square at its
            // bottom-right corner.
            if (f == _selected)
            {
                using var pen = new Pen(Color.DodgerBlue, 2);
                g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                g.FillRectangle(Brushes.DodgerBlue, r.Right - HandlePx, r.Bottom - HandlePx, HandlePx, HandlePx);
            }
        }
    }

    /// <summary>
    /// True when the point lies in the HandlePx square at the bottom-right corner and also inside
    /// the box.
    /// </summary>
    private static bool OnHandle(RectangleF r, Point p) => p.X >= r.Right - HandlePx && p.Y >= r.Bottom - HandlePx && r.Contains(p);

    private void CanvasMouseDown(object? sender, MouseEventArgs e)
    {
        // LastOrDefault picks the field drawn last, which is the one on top where fields overlap.
        var hit = Result.Fields.LastOrDefault(f => f.Visible && ToScreen(f).Contains(e.Location));
        if (hit is null) return;
        SelectField(hit);
        // Pressing on the corner handle starts a resize; pressing anywhere else in the field
        // starts a move.
        _resizing = OnHandle(ToScreen(hit), e.Location);
        _dragging = true;
        _dragStart = e.Location;
        _dragOrigin = new RectangleF(hit.XMm, hit.YMm, hit.WidthMm, hit.HeightMm);
    }

    private void CanvasMouseMove(object? sender, MouseEventArgs e)
    {
        // With no drag in progress only the cursor changes: a resize arrow over the selected
        // field's handle, a move cursor over any visible field.
        if (!_dragging || _selected is not { } f)
        {
            _canvas.Cursor = _selected is { Visible: true } sel && OnHandle(ToScreen(sel), e.Location) ? Cursors.SizeNWSE
                : Result.Fields.Any(x => x.Visible && ToScreen(x).Contains(e.Location)) ? Cursors.SizeAll : Cursors.Default;
            return;
        }
        // Pixel offset from the drag start converted to millimetres, e.g. 40 px at 2 px/mm is 20
        // mm.
        float dx = (e.X - _dragStart.X) / PxPerMm, dy = (e.Y - _dragStart.Y) / PxPerMm;
        if (_resizing)
        {
            // Resizing snaps the new right and bottom edges, not the size, keeps the left and top
            // edges fixed, and keeps at least 2 mm each way.
            f.WidthMm = Math.Max(2f, Grid.SnapValue(_dragOrigin.Right + dx) - f.XMm);
            f.HeightMm = Math.Max(2f, Grid.SnapValue(_dragOrigin.Bottom + dy) - f.YMm);
        }
        else
        {
            // Moving snaps the top-left corner and clamps it to the page; on a 210 mm page a 50 mm
            // wide field stops at X 160, and a field wider than the page stays at 0.
            f.XMm = Math.Max(0f, Math.Min(Grid.SnapValue(_dragOrigin.X + dx), Result.PageWidthMm - f.WidthMm));
            f.YMm = Math.Max(0f, Math.Min(Grid.SnapValue(_dragOrigin.Y + dy), Result.PageHeightMm - f.HeightMm));
        }
        _canvas.Invalidate();
    }

    /// <summary>ちらつかない描画面。</summary>
    private sealed class Canvas : Panel
    {
        /// <summary>
        /// Double buffering stops flicker while dragging, and ResizeRedraw repaints the whole page
        /// on resize, since the scale depends on the canvas size.
        /// </summary>
        public Canvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
