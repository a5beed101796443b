/*
 * Shows the CSV export options filled in from the settings passed in; on OK, writes the choices
 * back into that same object and saves it.
 */
using EstimationHelper.Reports;

namespace EstimationHelper;

/// <summary>CSV出力のオプション。OK で設定を保存する</summary>
public sealed class CsvExportOptionsForm : SimpleDialog
{
    public CsvExportOptions Result { get; }

    public CsvExportOptionsForm(CsvExportOptions initial) : base("CSV 出力オプション", "出力", new Size(360, 330))
    {
        // Radio groups are preselected by the enum's int value, so their option order must match
        // the CsvLayout and CsvTextEncoding values.
        var layout = AddChoice("出力する行", (int)initial.Layout, "すべての行 (階層の行も含む)", "明細行のみ");
        var encoding = AddChoice("文字コード", (int)initial.Encoding, "Shift_JIS", "UTF-8 (BOM 付き)");
        var execution = AddCheck("実行予算の列も出力する", initial.IncludeExecution);
        var subtotal = AddCheck("小計行を出力する", initial.IncludeSubtotalRows);
        var header = AddCheck("先頭に見出し行を出力する", initial.IncludeHeaderRow);
        Result = initial;

        OkButton.Click += (_, _) =>
        {
            // The index of the checked radio button is cast back to the enum; if none is checked,
            // FindIndex returns -1.
            Result.Layout = (CsvLayout)Array.FindIndex(layout, r => r.Checked);
            Result.Encoding = (CsvTextEncoding)Array.FindIndex(encoding, r => r.Checked);
            Result.IncludeExecution = execution.Checked;
            Result.IncludeSubtotalRows = subtotal.Checked;
            Result.IncludeHeaderRow = header.Checked;
            Result.Save();
        };
    }
}
