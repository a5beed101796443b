/*
 * Holds three on/off switches for Excel output and saves each one as its own "1" or "0" string
 * setting. Load reads all three back, and Save writes all three.
 */
using EstimationHelper.Data;

namespace EstimationHelper.Reports;

/// <summary>Excel出力の体裁オプション。AppSettingsキー excel.* に保存する。既定値:
/// 内訳をシート分割する=ON / 見出し行=ON / 行の背景色=ON。</summary>
public sealed class ExcelExportOptions
{
    private const string KeySplit = "excel.split_sheets_by_level";
    private const string KeyHeaders = "excel.include_headers";
    private const string KeyColor = "excel.color_rows";

    public bool SplitSheetsByLevel { get; set; } = true;
    public bool IncludeHeaders { get; set; } = true;
    public bool ColorRows { get; set; } = true;

    /// <summary>
    /// Any stored value other than exactly "0" reads as true, so an option that was never saved as
    /// "0" stays on.
    /// </summary>
    public static ExcelExportOptions Load() => new()
    {
        SplitSheetsByLevel = AppSettings.GetString(KeySplit) != "0",
        IncludeHeaders = AppSettings.GetString(KeyHeaders) != "0",
        ColorRows = AppSettings.GetString(KeyColor) != "0",
    };

    public void Save()
    {
        AppSettings.SetString(KeySplit, SplitSheetsByLevel ? "1" : "0");
        AppSettings.SetString(KeyHeaders, IncludeHeaders ? "1" : "0");
        AppSettings.SetString(KeyColor, ColorRows ? "1" : "0");
    }
}
