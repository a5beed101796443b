/*
 * Stores the user's default page settings and option snapshot as single-line JSON strings under
 * two fixed app_setting keys, and reads them back. The load methods fall back to built-in defaults
 * when the value is blank, cannot be read because of a SQLite error, or is not valid JSON. The
 * clear methods pass null as the stored value. LoadPageSettings also stamps the caller's estimate
 * root id onto whatever it returns.
 */
using System.Text.Json;

using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// オプション・既定ページ設定のスナップショット永続化（個人設定＝app_setting）。
///
///   - 既定ページ: PageSettings を JSON 化して 1 キー(default.pagesettings)に保存。
///   - オプション: OptionsSnapshot を JSON 化して 1 キー(default.options)に保存。
/// 保存が無い/壊れているときはビルトイン既定を返す。
/// </summary>
public static class SettingsDefaults
{
    /// <summary>
    /// Saved rows are found by these key names, so renaming a key leaves values saved earlier
    /// unread.
    /// </summary>
    private const string PageKey = "default.pagesettings";
    private const string OptionsKey = "default.options";

    // ---- 既定ページ設定 ----

    /// <summary>既定ページが保存されているか。</summary>
    public static bool HasPageSettings => !string.IsNullOrWhiteSpace(Read(PageKey));

    /// <summary>既定ページ設定を保存する（個人の既定なのでどの見積でも共通の値を保存）。</summary>
    public static void SavePageSettings(PageSettings s) =>
        AppSettings.SetString(PageKey, JsonSerializer.Serialize(s, JsonOpts));

    /// <summary>既定ページ設定を削除し、ビルトイン既定に戻す（復元は CreateDefault）。</summary>
    public static void ClearPageSettings() => AppSettings.SetString(PageKey, null);

    /// <summary>
    /// 既定ページ設定を読む。保存が無い/壊れていれば PageSettings.CreateDefault を返し
    /// （ビルトイン既定）、EstimateRootId をこの見積に合わせる。
    /// </summary>
    public static PageSettings LoadPageSettings(long estimateRootId)
    {
        string? json = Read(PageKey);
        if (!string.IsNullOrWhiteSpace(json))
            try
            {
                PageSettings? s = JsonSerializer.Deserialize<PageSettings>(json, JsonOpts);
                // A stored JSON literal null deserializes to null and falls through to the
                // built-in default.
                if (s != null)
                {
                    // Any id read from the stored JSON is replaced, so one saved default serves
                    // every estimate.
                    s.EstimateRootId = estimateRootId;
                    return s;
                }
            }
            catch (JsonException) { /* 壊れた保存値は無視して既定へ */ }
        return PageSettings.CreateDefault(estimateRootId);
    }

    // ---- オプション ----

    /// <summary>オプションの既定が保存されているか。</summary>
    public static bool HasOptions => !string.IsNullOrWhiteSpace(Read(OptionsKey));

    /// <summary>オプションの既定（フォント等のスナップショット）を保存する（個人の既定なので共通）。</summary>
    public static void SaveOptions(OptionsSnapshot s) =>
        AppSettings.SetString(OptionsKey, JsonSerializer.Serialize(s, JsonOpts));

    /// <summary>オプションの既定を削除し、従来の静的既定に戻す。</summary>
    public static void ClearOptions() => AppSettings.SetString(OptionsKey, null);

    /// <summary>
    /// 保存されたオプションの既定を読む。保存が無い/壊れていれば新しい OptionsSnapshot（静的既定）を返す。
    /// </summary>
    public static OptionsSnapshot LoadOptions()
    {
        string? json = Read(OptionsKey);
        if (!string.IsNullOrWhiteSpace(json))
            try
            {
                OptionsSnapshot? s = JsonSerializer.Deserialize<OptionsSnapshot>(json, JsonOpts);
                if (s != null) return s;
            }
            catch (JsonException) { /* 壊れた保存値は無視して静的既定へ */ }
        return new OptionsSnapshot();      // 値が見つからないときは静的既定に戻す
    }

    // ---- 共通 ----

    /// <summary>
    /// app_setting を読む。DB エラー時は null（呼出側の既定）を返す。
    /// </summary>
    private static string? Read(string key)
    {
        try
        {
            // Only SqliteException is caught here; other exceptions still reach the caller.
            return AppSettings.GetString(key);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// Non-indented output keeps each stored value on one line. Every save and load in this class
    /// uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };
}
