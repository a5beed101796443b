/*
 * Sets up the Krypton toolkit on the first call to Initialize: it turns off Krypton's toolstrip
 * styling and replaces built-in system menu and ribbon strings with Japanese text, and later calls
 * return at once.
 */
namespace EstimationHelper;

/// <summary>
/// Krypton の初期設定を初回のみ適用する。
/// </summary>
public static class KryptonSetup
{
    private static bool _done;

    public static void Initialize()
    {
        if (_done) return;
        // The flag is set before the work, so a repeat call returns even if applying the strings
        // throws.
        _done = true;

        // ツールストリップ（ステータスバー / ContextMenuStrip）はネイティブレンダラーを維持する。
        Krypton.Toolkit.KryptonManager.ApplyToolstrips = false;

        ApplyJapaneseStrings();
    }

    /// <summary>
    /// Krypton 組み込み UI の英語文字列を日本語に置換する。
    /// システムメニューとリボンのメニュー・最小化ボタンの文字列を対象とする。
    /// </summary>
    private static void ApplyJapaneseStrings()
    {
        var sys = Krypton.Toolkit.KryptonManager.Strings.SystemMenuStrings;
        // Each label keeps an ampersand before a letter, so that letter becomes the menu's access
        // key.
        sys.Restore  = "元のサイズに戻す(&R)";
        sys.Move     = "移動(&M)";
        sys.Size     = "サイズ変更(&S)";
        sys.Minimize = "最小化(&N)";
        sys.Maximize = "最大化(&X)";
        sys.Close    = "閉じる(&C)";

        var rib = Krypton.Toolkit.KryptonManager.Strings.RibbonStrings;
        rib.Minimize                = "リボンを最小化する";
        rib.CustomizeQuickAccessToolbar = "クイックアクセスツールバーのユーザー設定";
        rib.ShowAboveRibbon         = "リボンの上に表示する";
        rib.ShowBelowRibbon         = "リボンの下に表示する";
        rib.ShowQATAboveRibbon      = "クイックアクセスツールバーをリボンの上に表示する";
        rib.ShowQATBelowRibbon      = "クイックアクセスツールバーをリボンの下に表示する";
        rib.RecentDocuments         = "最近使ったファイル";
    }
}
