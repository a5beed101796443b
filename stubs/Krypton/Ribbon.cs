// Krypton.Ribbon の代替 (stand-in)。素の Windows Forms でタブの列とグループの並びを作る。
// EstimationHelper が呼ぶ型とメンバーだけを持つ。呼び出し側から書き起こした独自コードで、本物のライブラリの写しではない。
using System.Collections.ObjectModel;
using Krypton.Toolkit;

namespace Krypton.Ribbon;

public enum QATLocation { Hidden, Above }

public enum GroupButtonType { Push, DropDown }

public enum GroupItemSize { Small, Large }

/// <summary>タブ・グループ・項目の一覧。中身が変わると持ち主に知らせる。</summary>
public sealed class RibbonCollection<T> : Collection<T>
{
    internal Action? Changed;

    public void AddRange(IEnumerable<T> items)
    {
        foreach (var item in items) Add(item);
    }

    protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Changed?.Invoke(); }

    protected override void RemoveItem(int index) { base.RemoveItem(index); Changed?.Invoke(); }
}

/// <summary>ファイルボタンの設定 (値を持つだけ)。</summary>
public sealed class RibbonAppButton
{
    public bool AppButtonVisible { get; set; } = true;
    public bool FormCloseBoxVisible { get; set; }
}

/// <summary>寸法と配色。配色は KryptonManager の現在の配色で決まる。</summary>
internal static class RibbonLook
{
    internal const int Row = 22, TabHeight = 24, AreaHeight = 92;
    internal static readonly Color Hot = Color.FromArgb(205, 230, 247);

    internal static (Color Row, Color RowText, Color Area, Color Line, Color Title) Colors =>
        KryptonManager.CurrentGlobalPaletteMode switch
        {
            PaletteMode.Microsoft365Silver => (Color.FromArgb(222, 222, 222), Color.Black, Color.FromArgb(245, 245, 245),
                Color.FromArgb(190, 190, 190), Color.FromArgb(90, 90, 90)),
            PaletteMode.Microsoft365White => (Color.White, Color.FromArgb(60, 60, 60), Color.White,
                Color.FromArgb(215, 215, 215), Color.FromArgb(110, 110, 110)),
            _ => (Color.FromArgb(43, 87, 154), Color.White, Color.FromArgb(238, 243, 250),
                Color.FromArgb(175, 195, 225), Color.FromArgb(50, 75, 120)),
        };

    /// <summary>項目の部品を親に入れて返す。</summary>
    internal static KryptonRibbonGroupItem Adopt(Control parent, KryptonRibbonGroupItem item)
    {
        if (item.Control.Parent != parent) parent.Controls.Add(item.Control);
        return item;
    }
}

/// <summary>上端のリボン。タブの列と、選んだタブのグループを並べる。</summary>
public class KryptonRibbon : Control
{
    private readonly Panel _area = new();
    private KryptonRibbonTab? _selected, _shown;

    public KryptonRibbon()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Dock = DockStyle.Top;
        Height = RibbonLook.TabHeight + RibbonLook.AreaHeight;
        Controls.Add(_area);
        RibbonTabs.Changed = () =>
        {
            if (_selected is null || !RibbonTabs.Contains(_selected)) SelectedTab = RibbonTabs.FirstOrDefault();
            else Invalidate();
        };
        KryptonManager.PaletteChanged += ApplyPalette;
        ApplyPalette();
    }

    /// <summary>
    /// Only stored: no application (File) button is drawn here, unlike the Krypton ribbon, which
    /// draws one left of the tabs when AppButtonVisible is true.
    /// </summary>
    public RibbonAppButton RibbonFileAppButton { get; } = new();
    /// <summary>
    /// Only stored: this stub draws no quick access toolbar, while the Krypton ribbon shows one
    /// above or below the tabs; the enum here also lacks Below.
    /// </summary>
    public QATLocation QATLocation { get; set; } = QATLocation.Above;
    /// <summary>
    /// Both flags are only stored; the Krypton ribbon can be minimized to its tab row, but this
    /// stub always shows the group area.
    /// </summary>
    public bool AllowMinimizedChange { get; set; }
    public bool ShowMinimizeButton { get; set; }
    public RibbonCollection<KryptonRibbonTab> RibbonTabs { get; } = new();

    public KryptonRibbonTab? SelectedTab
    {
        get => _selected;
        set { _selected = value; LayoutGroups(); Invalidate(); }
    }

    private void ApplyPalette()
    {
        BackColor = RibbonLook.Colors.Row;
        _area.BackColor = RibbonLook.Colors.Area;
        _area.Invalidate(true);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) KryptonManager.PaletteChanged -= ApplyPalette;
        base.Dispose(disposing);
    }

    private IEnumerable<(KryptonRibbonTab Tab, Rectangle Rect)> TabRects()
    {
        var x = 6;
        foreach (var tab in RibbonTabs)
        {
            var w = TextRenderer.MeasureText(tab.Text, Font).Width + 20;
            yield return (tab, new Rectangle(x, 3, w, RibbonLook.TabHeight - 3));
            x += w + 2;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var c = RibbonLook.Colors;
        foreach (var (tab, r) in TabRects())
        {
            var on = tab == _selected;
            if (on)
            {
                using var brush = new SolidBrush(c.Area);
                using var pen = new Pen(c.Line);
                e.Graphics.FillRectangle(brush, r.X, r.Y, r.Width, r.Height + 1);
                e.Graphics.DrawLines(pen, [new(r.Left, r.Bottom), new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom)]);
            }
            TextRenderer.DrawText(e.Graphics, tab.Text, Font, r, on ? Color.Black : c.RowText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        foreach (var (tab, r) in TabRects())
            if (r.Contains(e.Location)) SelectedTab = tab;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _area.Bounds = new Rectangle(0, RibbonLook.TabHeight, Width, Math.Max(0, Height - RibbonLook.TabHeight));
        LayoutGroups();
    }

    /// <summary>選んだタブのグループを左から並べる。入りきらなければ後ろのグループから小さいボタンにする。</summary>
    internal void LayoutGroups()
    {
        if (_shown != _selected) { _area.Controls.Clear(); _shown = _selected; }
        if (_selected is null) return;
        var groups = _selected.Groups;
        foreach (var g in groups)
            if (g.Panel.Parent != _area) _area.Controls.Add(g.Panel);
        for (var shrunk = 0; ; shrunk++)
        {
            var x = 2;
            for (var i = 0; i < groups.Count; i++)
            {
                var w = groups[i].Place(i >= groups.Count - shrunk);
                groups[i].Panel.Bounds = new Rectangle(x, 0, w, RibbonLook.AreaHeight);
                x += w;
            }
            // When even fully shrunk groups are too wide, the loop stops and the remaining groups
            // run past the right edge; the Krypton ribbon instead collapses groups into single
            // buttons that show their Image.
            if (x <= _area.Width || shrunk >= groups.Count) break;
        }
    }
}

/// <summary>リボンのタブ。</summary>
public class KryptonRibbonTab
{
    public string Text { get; set; } = "";
    public RibbonCollection<KryptonRibbonGroup> Groups { get; } = new();
}

/// <summary>リボンのグループ。項目を横に並べ、下に題名を書く。</summary>
public class KryptonRibbonGroup
{
    private GroupPanel? _panel;

    public string TextLine1 { get; set; } = "";
    /// <summary>
    /// DialogBoxLauncher and Image are only stored here; in Krypton the launcher is a small button
    /// in the group's title corner, and Image appears when the group collapses to one button.
    /// </summary>
    public bool DialogBoxLauncher { get; set; } = true;
    public Image? Image { get; set; }
    public RibbonCollection<KryptonRibbonGroupItem> Items { get; } = new();

    internal Control Panel => _panel ??= new GroupPanel(this);

    /// <summary>項目を並べて幅を返す。shrink なら縮められる三段を小さいボタンにする。</summary>
    internal int Place(bool shrink)
    {
        var x = 4;
        foreach (var item in Items)
        {
            var large = !shrink || item is not KryptonRibbonGroupTriple { ItemSizeMinimum: not GroupItemSize.Large };
            var size = RibbonLook.Adopt(Panel, item).Place(large);
            item.Control.Location = new Point(x, 3);
            x += size.Width + 4;
        }
        return Math.Max(x, TextRenderer.MeasureText(TextLine1, Panel.Font).Width + 16) + 1;
    }

    private sealed class GroupPanel : Panel
    {
        private readonly KryptonRibbonGroup _group;

        public GroupPanel(KryptonRibbonGroup group)
        {
            _group = group;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var c = RibbonLook.Colors;
            TextRenderer.DrawText(e.Graphics, _group.TextLine1, Font, new Rectangle(0, Height - 21, Width - 1, 18), c.Title,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using var pen = new Pen(c.Line);
            e.Graphics.DrawLine(pen, Width - 1, 4, Width - 1, Height - 5);
        }
    }
}

/// <summary>グループに置く項目の元。項目ごとに本物の部品を 1 つ作る。</summary>
public abstract class KryptonRibbonGroupItem
{
    private Control? _control;

    internal Control Control => _control ??= Create();

    private protected bool Built => _control is not null;

    private protected abstract Control Create();

    /// <summary>大きさを決めて返す。large なら画像を文字の上に置く。</summary>
    internal abstract Size Place(bool large);

    /// <summary>表示後に文字が変わったとき、リボンを並べ直す。</summary>
    private protected void Relayout()
    {
        for (var p = _control?.Parent; p is not null; p = p.Parent)
            if (p is KryptonRibbon ribbon) { ribbon.LayoutGroups(); return; }
    }

    /// <summary>押してもフォーカスを取らないボタン (表の編集を邪魔しない)。</summary>
    private protected sealed class RibbonButton : Button
    {
        public RibbonButton() => SetStyle(ControlStyles.Selectable, false);
    }

    private protected sealed class RibbonCheck : CheckBox
    {
        public RibbonCheck() => SetStyle(ControlStyles.Selectable, false);
    }
}

/// <summary>項目を入れる入れ物。</summary>
public abstract class KryptonRibbonGroupContainer : KryptonRibbonGroupItem
{
    public RibbonCollection<KryptonRibbonGroupItem> Items { get; } = new();

    private protected override Control Create() => new Panel();
}

/// <summary>大きいボタンを横に並べる (縮めると小さいボタンを縦に 3 段)。</summary>
public class KryptonRibbonGroupTriple : KryptonRibbonGroupContainer
{
    public GroupItemSize ItemSizeMaximum { get; set; } = GroupItemSize.Large;
    public GroupItemSize ItemSizeMinimum { get; set; } = GroupItemSize.Small;

    internal override Size Place(bool large)
    {
        large &= ItemSizeMaximum == GroupItemSize.Large;
        int x = 0, y = 0, w = 0;
        foreach (var item in Items)
        {
            var s = RibbonLook.Adopt(Control, item).Place(large);
            item.Control.Location = large ? new Point(x, 0) : new Point(0, y);
            x += s.Width + 2;
            y += RibbonLook.Row;
            w = Math.Max(w, s.Width);
        }
        return Control.Size = new Size(large ? Math.Max(0, x - 2) : w, 3 * RibbonLook.Row);
    }
}

/// <summary>小さい項目を 3 段ずつ縦に並べる。</summary>
public class KryptonRibbonGroupLines : KryptonRibbonGroupContainer
{
    internal override Size Place(bool large)
    {
        int x = 0, w = 0, i = 0;
        foreach (var item in Items)
        {
            var s = RibbonLook.Adopt(Control, item).Place(false);
            item.Control.Location = new Point(x, i % 3 * RibbonLook.Row);
            w = Math.Max(w, s.Width);
            if (++i % 3 == 0) { x += w + 4; w = 0; }
        }
        return Control.Size = new Size(x + w, 3 * RibbonLook.Row);
    }
}

/// <summary>リボンのボタン。DropDown なら押したときに ContextMenuStrip を下に出す。</summary>
public class KryptonRibbonGroupButton : KryptonRibbonGroupItem
{
    private string _text = "";
    private bool _enabled = true;

    public string TextLine1
    {
        get => _text;
        set { _text = value; if (Built) { Control.Text = Caption; Relayout(); } }
    }

    public bool Enabled
    {
        get => _enabled;
        set { _enabled = value; if (Built) Control.Enabled = value; }
    }

    public Image? ImageLarge { get; set; }
    public Image? ImageSmall { get; set; }
    public GroupButtonType ButtonType { get; set; }
    public ContextMenuStrip? ContextMenuStrip { get; set; }

    public event EventHandler? Click;

    private string Caption => ButtonType == GroupButtonType.DropDown ? _text + " ▾" : _text;

    private protected override Control Create()
    {
        var b = new RibbonButton { FlatStyle = FlatStyle.Flat, Enabled = _enabled, UseMnemonic = false };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = RibbonLook.Hot;
        b.Click += (_, _) =>
        {
            Click?.Invoke(this, EventArgs.Empty);
            if (ButtonType == GroupButtonType.DropDown) ContextMenuStrip?.Show(b, new Point(0, b.Height));
        };
        return b;
    }

    internal override Size Place(bool large)
    {
        var b = (Button)Control;
        b.Text = Caption;
        b.Image = large ? ImageLarge ?? ImageSmall : ImageSmall;
        b.TextImageRelation = large ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText;
        b.ImageAlign = large ? ContentAlignment.TopCenter : ContentAlignment.MiddleLeft;
        b.TextAlign = large ? ContentAlignment.BottomCenter : ContentAlignment.MiddleLeft;
        var w = TextRenderer.MeasureText(b.Text, b.Font).Width;
        return b.Size = large ? new Size(Math.Max(44, w + 12), 3 * RibbonLook.Row) : new Size(w + 30, RibbonLook.Row);
    }
}

/// <summary>リボンのチェックボックス。Checked を後から変えても部品に反映する。</summary>
public class KryptonRibbonGroupCheckBox : KryptonRibbonGroupItem
{
    private string _text = "";
    private bool _checked;

    public string TextLine1
    {
        get => _text;
        set { _text = value; if (Built) { Control.Text = value; Relayout(); } }
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            if (Built) ((CheckBox)Control).Checked = value;
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? CheckedChanged;

    private protected override Control Create()
    {
        var box = new RibbonCheck { Text = _text, Checked = _checked, UseMnemonic = false };
        box.CheckedChanged += (_, _) => Checked = box.Checked;
        return box;
    }

    internal override Size Place(bool large) => Control.Size = new Size(TextRenderer.MeasureText(_text, Control.Font).Width + 24, RibbonLook.Row);
}

/// <summary>リボンの文字だけの項目。</summary>
public class KryptonRibbonGroupLabel : KryptonRibbonGroupItem
{
    private string _text = "";

    public string TextLine1
    {
        get => _text;
        set { _text = value; if (Built) { Control.Text = value; Relayout(); } }
    }

    private protected override Control Create() => new Label { Text = _text, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };

    internal override Size Place(bool large) => Control.Size = new Size(TextRenderer.MeasureText(_text, Control.Font).Width + 6, RibbonLook.Row);
}
