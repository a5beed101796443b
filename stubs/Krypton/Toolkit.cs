// Krypton.Toolkit の代替 (stand-in)。NuGet に無いため、素の Windows Forms の上に
// EstimationHelper が呼ぶ型とメンバーだけを自前で書いた。呼び出し側から書き起こした独自コードで、本物のライブラリの写しではない。
namespace Krypton.Toolkit;

/// <summary>Krypton のフォーム。ここでは普通の Form。</summary>
public class KryptonForm : Form { }

/// <summary>Krypton の分割コンテナ。ここでは普通の SplitContainer。</summary>
public class KryptonSplitContainer : SplitContainer { }

/// <summary>配色 (呼ばれるものだけ)。</summary>
public enum PaletteMode { Microsoft365Blue, Microsoft365Silver, Microsoft365White }

/// <summary>全体の配色と組み込み文字列を持つ。配色を変えると表示中のリボンの色が変わる。</summary>
public class KryptonManager : System.ComponentModel.Component
{
    /// <summary>配色が変わったとき (リボンが色を塗り直す)。</summary>
    internal static event Action? PaletteChanged;

    public static PaletteMode CurrentGlobalPaletteMode { get; private set; } = PaletteMode.Microsoft365Blue;

    public PaletteMode GlobalPaletteMode
    {
        get => CurrentGlobalPaletteMode;
        // In this stub only ribbons subscribe to PaletteChanged, so forms and split containers
        // keep their Windows Forms colours; in Krypton every control follows the new global
        // palette.
        set { CurrentGlobalPaletteMode = value; PaletteChanged?.Invoke(); }
    }

    /// <summary>ツールストリップにも配色を使うか (ここでは値を持つだけ)。</summary>
    public static bool ApplyToolstrips { get; set; } = true;

    public static GlobalStrings Strings { get; } = new();
}

/// <summary>組み込み UI の文字列。</summary>
public sealed class GlobalStrings
{
    public SystemMenuStrings SystemMenuStrings { get; } = new();
    public RibbonStrings RibbonStrings { get; } = new();
}

/// <summary>システムメニューの文字列 (値を持つだけ)。</summary>
public sealed class SystemMenuStrings
{
    public string Restore { get; set; } = "Restore";
    public string Move { get; set; } = "Move";
    public string Size { get; set; } = "Size";
    public string Minimize { get; set; } = "Minimize";
    public string Maximize { get; set; } = "Maximize";
    public string Close { get; set; } = "Close";
}

/// <summary>リボンのメニューの文字列 (値を持つだけ)。</summary>
public sealed class RibbonStrings
{
    public string Minimize { get; set; } = "Minimize the Ribbon";
    public string CustomizeQuickAccessToolbar { get; set; } = "Customize Quick Access Toolbar";
    public string ShowAboveRibbon { get; set; } = "Show Above the Ribbon";
    public string ShowBelowRibbon { get; set; } = "Show Below the Ribbon";
    public string ShowQATAboveRibbon { get; set; } = "Show Quick Access Toolbar Above the Ribbon";
    public string ShowQATBelowRibbon { get; set; } = "Show Quick Access Toolbar Below the Ribbon";
    public string RecentDocuments { get; set; } = "Recent Documents";
}
