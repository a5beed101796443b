// Krypton.Docking の代替 (stand-in)。ページを、ホストの端に置く置き場所 (ドックスペース) 1 つずつにまとめる。
// 自動で隠す・切り離すは無い。呼び出し側から書き起こした独自コードで、本物のライブラリの写しではない。
using System.Xml;
using System.Xml.Linq;
using Krypton.Navigator;
using Krypton.Workspace;

namespace Krypton.Docking;

/// <summary>
/// Krypton's DockingEdge also has Top and Bottom; this stub has only Left and Right.
/// </summary>
public enum DockingEdge { Left, Right }

public enum DockingLocation { None, Docked }

/// <summary>ドックの要素の木。</summary>
public interface IDockingElement
{
    int Count { get; }
    IDockingElement? this[int index] { get; }
}

/// <summary>ドックのメニューの文字列 (値を持つだけ)。</summary>
public sealed class DockingManagerStrings
{
    public string TextClose { get; set; } = "Close";
    public string TextCloseAllButThis { get; set; } = "Close All But This";
    public string TextAutoHide { get; set; } = "Auto Hide";
    public string TextHide { get; set; } = "Hide";
    public string TextDock { get; set; } = "Dock";
    public string TextFloat { get; set; } = "Float";
    public string TextTabbedDocument { get; set; } = "Tabbed Document";
    public string TextWindowLocation { get; set; } = "Window Location";
}

/// <summary>自動で隠したページのつまみの並び (型だけ。作られることは無い)。</summary>
public class KryptonAutoHiddenGroup : Control
{
    internal KryptonAutoHiddenGroup() { }

    public AutoHiddenGroupBar Bar { get; } = new();
}

/// <summary>つまみの並びの設定 (値を持つだけ)。</summary>
public sealed class AutoHiddenGroupBar
{
    public int BarFirstItemInset { get; set; }
    public int BarLastItemInset { get; set; }
    public BarItemSizing ItemSizing { get; set; }
    public Size ItemMinimumSize { get; set; }
}

/// <summary>自動で隠したページのグループの要素 (型だけ。作られることは無い)。</summary>
public class KryptonDockingAutoHiddenGroup : IDockingElement
{
    internal KryptonDockingAutoHiddenGroup() { }

    public KryptonAutoHiddenGroup AutoHiddenGroupControl { get; } = new();
    public DockingEdge Edge { get; }
    public KryptonPage[] VisiblePages() => [];
    public int Count => 0;
    public IDockingElement? this[int index] => null;
}

public sealed class AutoHiddenGroupEventArgs : EventArgs
{
    internal AutoHiddenGroupEventArgs(KryptonAutoHiddenGroup group) => AutoHiddenGroupControl = group;

    public KryptonAutoHiddenGroup AutoHiddenGroupControl { get; }
}

/// <summary>ホストの右端に置く置き場所 (プログラムは右端にだけ置く)。左の縁をつまんで幅を変えられる。</summary>
public class KryptonDockspace : Control
{
    private const int Grip = 5;
    private int _dragStart;
    private int _widthStart;
    private bool _dragging;

    internal KryptonDockspace()
    {
        Dock = DockStyle.Right;
        Width = 250;
        Controls.Add(Cell);
    }

    internal KryptonWorkspaceCell Cell { get; } = new();

    private Rectangle GripRect => new(0, 0, Grip, Height);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Cell.Bounds = new(Grip, 0, Width - Grip, Height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!GripRect.Contains(e.Location)) return;
        _dragging = true;
        _dragStart = Cursor.Position.X;
        _widthStart = Width;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = _dragging || GripRect.Contains(e.Location) ? Cursors.SizeWE : Cursors.Default;
        if (!_dragging || Parent is null) return;
        Width = Math.Max(60, Math.Min(_widthStart - (Cursor.Position.X - _dragStart), Parent.Width - 60));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
    }
}

/// <summary>ページをドックスペースに置き、表示・非表示と配置の保存・復元をする。</summary>
public class KryptonDockingManager : System.ComponentModel.Component, IDockingElement
{
    private readonly List<KryptonDockspace> _spaces = [];
    private readonly Dictionary<string, KryptonPage> _known = [];
    private Control? _host;

    public DockingManagerStrings Strings { get; } = new();

#pragma warning disable CS0067 // 自動で隠す機能が無いので発生しない
    public event EventHandler<AutoHiddenGroupEventArgs>? AutoHiddenGroupAdding;
    public event EventHandler? AutoHiddenGroupRemoved;
    public event EventHandler? PageAutoHiddenRequest;
#pragma warning restore CS0067

    /// <summary>子の要素 (自動で隠すグループ) は持たない。</summary>
    public int Count => 0;
    public IDockingElement? this[int index] => null;

    /// <summary>
    /// The name is ignored here and only the host control is stored. Krypton registers a named
    /// docking element for that control.
    /// </summary>
    public void ManageControl(string name, Control host) => _host = host;

    /// <summary>切り離しは無いので何もしない。</summary>
    public void ManageFloating(Form form) { }

    /// <summary>
    /// This stub ignores both path and edge; every dockspace is docked to the right of the host.
    /// Krypton places the dockspace on the given edge of the element at path.
    /// </summary>
    public void AddDockspace(string path, DockingEdge edge, KryptonPage[] pages) => NewSpace(pages);

    private KryptonDockspace NewSpace(IEnumerable<KryptonPage> pages)
    {
        var space = new KryptonDockspace();
        foreach (var page in pages)
        {
            Detach(page);
            _known[page.UniqueName] = page;
            page.Showing = true;
            space.Cell.Pages.Add(page);
        }
        _spaces.Add(space);
        _host!.Controls.Add(space);
        return space;
    }

    private static void Detach(KryptonPage page) => (page.Parent as KryptonWorkspaceCell)?.Pages.Remove(page);

    private void DropEmptySpaces()
    {
        foreach (var space in _spaces.Where(s => s.Cell.Pages.Count == 0).ToList())
        {
            _spaces.Remove(space);
            space.Parent?.Controls.Remove(space);
            space.Dispose();
        }
    }

    private static void SetShowing(KryptonPage page, bool show)
    {
        page.Showing = show;
        (page.Parent as KryptonWorkspaceCell)?.Sync();
    }

    public void ShowPage(KryptonPage page) => SetShowing(page, true);

    public void HidePage(KryptonPage page) => SetShowing(page, false);

    public void HidePages(KryptonPage[] pages)
    {
        foreach (var page in pages) HidePage(page);
    }

    public void RemovePages(KryptonPage[] pages, bool disposePage)
    {
        foreach (var page in pages)
        {
            Detach(page);
            if (disposePage) page.Dispose();
        }
        DropEmptySpaces();
    }

    public bool IsPageShowing(KryptonPage page) => page.Showing && page.Parent is KryptonWorkspaceCell;

    public DockingLocation FindPageLocation(KryptonPage page) =>
        page.Parent is KryptonWorkspaceCell ? DockingLocation.Docked : DockingLocation.None;

    public KryptonWorkspaceCell? DockingCellForPage(string uniqueName) =>
        _spaces.Select(s => s.Cell).FirstOrDefault(c => c.Pages.Any(p => p.UniqueName == uniqueName));

    /// <summary>どこにも置かれていないページを、最初のドックスペース (無ければ右端に新しく) に置く。</summary>
    public void MakeDockedRequest(string uniqueName)
    {
        if (!_known.TryGetValue(uniqueName, out var page) || page.Parent is KryptonWorkspaceCell) return;
        if (_spaces.Count > 0) _spaces[0].Cell.Pages.Add(page);
        else NewSpace([page]);
    }

    /// <summary>配置を XML で書く。ページは &lt;KP UN="名前" V="True|False"/&gt;。</summary>
    public void SaveConfigToStream(Stream stream, Encoding encoding)
    {
        var root = new XElement("KD", _spaces.Select(s => new XElement("DS",
            new XAttribute("S", s.Width),
            new XAttribute("SEL", s.Cell.SelectedPage?.UniqueName ?? ""),
            s.Cell.Pages.Select(p => new XElement("KP", new XAttribute("UN", p.UniqueName), new XAttribute("V", p.Showing ? "True" : "False"))))));
        using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding, Indent = true });
        new XDocument(root).Save(writer);
    }

    /// <summary>SaveConfigToStream の XML から配置を戻す。知らないページ名は飛ばす。</summary>
    public void LoadConfigFromStream(Stream stream)
    {
        foreach (var ds in XDocument.Load(stream).Root!.Elements("DS"))
        {
            var entries = ds.Elements("KP")
                .Select(k => (Page: _known.TryGetValue((string?)k.Attribute("UN") ?? "", out var p) ? p : null, Show: (string?)k.Attribute("V") == "True"))
                .Where(x => x.Page is not null).ToList();
            if (entries.Count == 0) continue;
            var space = NewSpace(entries.Select(x => x.Page!));
            if ((int?)ds.Attribute("S") is { } size) space.Width = size;
            foreach (var (page, show) in entries) page!.Showing = show;
            // A SEL name that matches no page sets SelectedPage to null.
            space.Cell.SelectedPage = space.Cell.Pages.FirstOrDefault(p => p.UniqueName == (string?)ds.Attribute("SEL"));
        }
        DropEmptySpaces();
    }
}
