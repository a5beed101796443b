/*
 * Stores the option set and window state as strings in app_settings, either under fixed keys or
 * under a "ui." prefix plus a name. The options are one JSON value. Current reads it lazily and
 * reads it again whenever Database.CurrentPath differs from the path the cache was loaded for, so
 * switching data files picks up that file's options. Callers edit the copy returned by GetSnapshot
 * and pass it to Save, which writes the JSON and caches a separate copy. Window bounds, splitter
 * distances, the docking layout and the ribbon palette bypass the cache and go to app_settings on
 * every call.
 */
using System.Text.Json;

namespace EstimationHelper.Data;

/// <summary>
/// オプション設定の中身（数量・金額の丸め、既定の税率、実行列の表示、表記揺れの自動変換）。
/// JSON にして app_settings に 1 キーで持つ。
/// </summary>
public sealed class OptionsSnapshot
{
    /// <summary>数量の小数桁数。</summary>
    public int QtyDecimals { get; set; } = 2;

    public RoundMode QtyRoundMode { get; set; } = RoundMode.HalfUp;

    /// <summary>100 以上の数量は整数に丸める。</summary>
    public bool QtyForceIntAbove100 { get; set; }

    /// <summary>100 以上の数量を整数にするときの丸め方。</summary>
    public RoundMode QtyIntRoundMode { get; set; } = RoundMode.HalfUp;

    /// <summary>金額（円単位）の丸め方。</summary>
    public RoundMode AmountRoundMode { get; set; } = RoundMode.HalfUp;

    /// <summary>新しい見積の消費税率（%）。</summary>
    public decimal DefaultTaxRate { get; set; } = 10m;

    /// <summary>実行数量・実行単価などの列を隠す。</summary>
    public bool HideExecutionColumns { get; set; }

    /// <summary>
    /// The initializer also covers stored JSON that has no AutoConvert property, because
    /// System.Text.Json leaves absent properties at their initialized values.
    /// </summary>
    public AutoConvertSettings AutoConvert { get; set; } = new();
}

/// <summary>
/// オプション設定と画面の状態（ウィンドウ位置・分割位置・ドッキング配置・リボンの配色）の保存先。
/// どれも app_settings に持つ。オプションは金額の計算で頻繁に読むので、ファイルごとに一度だけ読んで覚えておく。
/// </summary>
public static class OptionsSettings
{
    private const string KeyOptions = "options";
    private const string KeyDocking = "ui.docking_layout";
    private const string KeyPalette = "ui.ribbon_palette";

    /// <summary>ウィンドウの位置と大きさ。</summary>
    public sealed record WindowBounds(int X, int Y, int Width, int Height, bool Maximized);

    /// <summary>
    /// The cached options and the data file path they were read from. Both are set together in
    /// Current and Save.
    /// </summary>
    private static OptionsSnapshot? _cache;
    private static string? _cachePath;

    private static OptionsSnapshot Current
    {
        get
        {
            // Example: options are cached for file A, then Database.CurrentPath becomes B. The
            // next read sees the path mismatch and loads B's options instead of returning A's.
            if (_cache == null || _cachePath != Database.CurrentPath)
            {
                _cachePath = Database.CurrentPath;
                _cache = Load();
            }
            return _cache;
        }
    }

    /// <summary>
    /// いまのオプション（書き換えてよい写し）。保存が無ければ利用者の既定（<see cref="SettingsDefaults.LoadOptions"/>）。
    /// </summary>
    public static OptionsSnapshot GetSnapshot() => Clone(Current);

    /// <summary>オプションを保存する。</summary>
    public static void Save(OptionsSnapshot s)
    {
        AppSettings.SetString(KeyOptions, JsonSerializer.Serialize(s));
        // Caches a copy, not the caller's object, so edits the caller makes after saving cannot
        // change the cached values without another Save.
        _cache = Clone(s);
        _cachePath = Database.CurrentPath;
    }

    public static RoundMode GetAmountRoundMode() => Current.AmountRoundMode;

    public static decimal GetDefaultTaxRate() => Current.DefaultTaxRate;

    public static bool GetHideExecutionColumns() => Current.HideExecutionColumns;

    /// <summary>覚えているオプションを捨てる（データファイルの中身を入れ替えたあと）。</summary>
    internal static void Forget() => _cache = null;

    public static string? GetDockingLayout() => AppSettings.GetString(KeyDocking);

    public static void SetDockingLayout(string? xml) => AppSettings.SetString(KeyDocking, xml);

    public static string? GetRibbonPalette() => AppSettings.GetString(KeyPalette);

    public static void SetRibbonPalette(string palette) => AppSettings.SetString(KeyPalette, palette);

    /// <summary>保存したウィンドウの位置。<paramref name="name"/> が null ならメイン画面。無ければ null。</summary>
    public static WindowBounds? GetWindowBounds(string? name)
    {
        string? json = AppSettings.GetString(WindowKey(name));
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Malformed JSON is treated like a missing entry, so the caller falls back to its own
        // default position.
        try { return JsonSerializer.Deserialize<WindowBounds>(json!); }
        catch (JsonException) { return null; }
    }

    public static void SetWindowBounds(WindowBounds b, string? name)
        => AppSettings.SetString(WindowKey(name), JsonSerializer.Serialize(b));

    /// <summary>保存した分割位置。無ければ null。</summary>
    public static int? GetSplitterDistance(string name)
        => int.TryParse(AppSettings.GetString("ui.splitter." + name), out int d) ? d : null;

    public static void SetSplitterDistance(string name, int d)
        => AppSettings.SetString("ui.splitter." + name, d.ToString());

    /// <summary>
    /// A null name and the name "main" share the same key.
    /// </summary>
    private static string WindowKey(string? name) => "ui.window." + (name ?? "main");

    private static OptionsSnapshot Load()
    {
        string? json = AppSettings.GetString(KeyOptions);
        if (!string.IsNullOrWhiteSpace(json))
            try
            {
                // A stored literal null deserializes to null, fails the pattern and falls through
                // to the defaults, just as malformed JSON does.
                if (JsonSerializer.Deserialize<OptionsSnapshot>(json!) is { } s) return s;
            }
            catch (JsonException) { /* 壊れた保存値は既定へ */ }
        return SettingsDefaults.LoadOptions();
    }

    /// <summary>
    /// Deep copy by JSON round trip. It copies every public read/write property, including the
    /// nested AutoConvert object, so copy and source share no references.
    /// </summary>
    private static OptionsSnapshot Clone(OptionsSnapshot s)
        => JsonSerializer.Deserialize<OptionsSnapshot>(JsonSerializer.Serialize(s))!;
}
