/*
 * Saves CSV export choices to AppSettings as "1"/"0" strings and reads them back. Load compares
 * each stored string with one literal, so a missing or unknown value falls back to a default:
 * LeafOnly layout, ShiftJis encoding, execution rows off, subtotal and header rows on.
 */
using EstimationHelper.Data;

namespace EstimationHelper.Reports;

/// <summary>CSV 出力オプションを表す。現在の設定を読み込んだり、設定値として保存したりできる。</summary>
public sealed class CsvExportOptions
{
    /// <summary>
    /// Load and Save share these keys, so renaming one makes earlier saved values unreadable.
    /// </summary>
    private const string KeyLayout = "csv.export.layout";
    private const string KeyEncoding = "csv.export.encoding";
    private const string KeyExecution = "csv.export.execution";
    private const string KeySubtotal = "csv.export.subtotal";
    private const string KeyHeader = "csv.export.header";

    public CsvLayout Layout { get; set; } = CsvLayout.LeafOnly;
    /// <summary>
    /// A new instance gets the enum's default value here, but Load picks ShiftJis when nothing is
    /// stored.
    /// </summary>
    public CsvTextEncoding Encoding { get; set; }
    /// <summary>工種行を実行金額に置き換えて出力する同内容の行を出すか。</summary>
    public bool IncludeExecution { get; set; } = false;
    /// <summary>工事区分小計行を入れるか。大工事区分と工種は常に出す。</summary>
    public bool IncludeSubtotalRows { get; set; } = true;
    /// <summary>先頭に列見出し行を出すか。</summary>
    public bool IncludeHeaderRow { get; set; } = true;

    /// <summary>最後に保存した設定を読み込む。無ければ出力代行時の既定値を返す。</summary>
    public static CsvExportOptions Load()
        => new()
        {
            Layout = AppSettings.GetString(KeyLayout) == "0" ? CsvLayout.AllRows : CsvLayout.LeafOnly,
            Encoding = AppSettings.GetString(KeyEncoding) == "1" ? CsvTextEncoding.Utf8Bom : CsvTextEncoding.ShiftJis,
            IncludeExecution = AppSettings.GetString(KeyExecution) == "1",
            IncludeSubtotalRows = AppSettings.GetString(KeySubtotal) != "0",
            IncludeHeaderRow = AppSettings.GetString(KeyHeader) != "0",
        };

    /// <summary>現在の値を対話ごとに記憶しておく。</summary>
    public void Save()
    {
        // Load only checks for "0", so writing "1" for LeafOnly still loads back as LeafOnly.
        AppSettings.SetString(KeyLayout, Layout == CsvLayout.LeafOnly ? "1" : "0");
        AppSettings.SetString(KeyEncoding, Encoding == CsvTextEncoding.Utf8Bom ? "1" : "0");
        AppSettings.SetString(KeyExecution, IncludeExecution ? "1" : "0");
        AppSettings.SetString(KeySubtotal, IncludeSubtotalRows ? "1" : "0");
        AppSettings.SetString(KeyHeader, IncludeHeaderRow ? "1" : "0");
    }
}
