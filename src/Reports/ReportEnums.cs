/*
 * Three enumerations choose the CSV row layout, the CSV text encoding and the report kind.
 */
namespace EstimationHelper.Reports;

/// <summary>CSV 出力の行構成。</summary>
public enum CsvLayout
{
    /// <summary>
    /// Explicit values keep each member's integer fixed even if members are reordered.
    /// </summary>
    AllRows = 0,
    LeafOnly = 1,
}

/// <summary>CSV 出力の文字コード。</summary>
public enum CsvTextEncoding
{
    ShiftJis = 0,
    Utf8Bom = 1,
}

/// <summary>帳票の種類（見積書/実行予算書）。</summary>
public enum ReportKind
{
    Estimate = 0,
    Budget = 1,
}
