/*
 * Modal dialog that shows three export checkboxes filled in from the passed options. On OK it
 * builds a new options object from the checkbox states, stores it in Result and calls Save on it.
 * On Cancel, Result stays the default-constructed object, not the initial one.
 */
using EstimationHelper.Reports;

namespace EstimationHelper;

public sealed class ExcelExportOptionsForm : Form
{
    private readonly CheckBox _chkSplit = new CheckBox { Text = "階層ごとにシートを分ける", AutoSize = true };
    private readonly CheckBox _chkHeaders = new CheckBox { Text = "ヘッダーを出力する", AutoSize = true };
    private readonly CheckBox _chkColor = new CheckBox { Text = "行の色付けをする", AutoSize = true };

    /// <summary>
    /// Replaced only in the OK click handler.
    /// </summary>
    public ExcelExportOptions Result { get; private set; } = new ExcelExportOptions();

    public ExcelExportOptionsForm(ExcelExportOptions initial)
    {
        Text = "Excel 出力オプション";
        ClientSize = new Size(340, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 10);

        _chkSplit.Checked = initial.SplitSheetsByLevel;
        _chkHeaders.Checked = initial.IncludeHeaders;
        _chkColor.Checked = initial.ColorRows;

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20, 18, 20, 8)
        };
        _chkSplit.Margin = new Padding(3, 6, 3, 6);
        _chkHeaders.Margin = new Padding(3, 6, 3, 6);
        _chkColor.Margin = new Padding(3, 6, 3, 6);
        panel.Controls.Add(_chkSplit);
        panel.Controls.Add(_chkHeaders);
        panel.Controls.Add(_chkColor);

        // Because each button carries a DialogResult, clicking it closes the modal dialog with no
        // extra close code.
        var btnOk = new Button { Text = "出力", DialogResult = DialogResult.OK, Width = 100, Height = 32 };
        var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 100, Height = 32 };
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 4, 8, 4),
            Height = 44
        };
        // In RightToLeft flow the first control added sits at the right edge, so Cancel is
        // rightmost and OK is to its left.
        bottom.Controls.Add(btnCancel);
        bottom.Controls.Add(btnOk);

        // WinForms docks from the back of the collection forward, so the bottom bar takes its
        // strip first and the Fill panel gets the rest.
        Controls.Add(panel);
        Controls.Add(bottom);
        // Enter acts as OK and Esc acts as Cancel.
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // Click fires before ShowDialog returns, so Result is already set when the dialog closes
        // with OK.
        btnOk.Click += (_, _) =>
        {
            Result = new ExcelExportOptions
            {
                SplitSheetsByLevel = _chkSplit.Checked,
                IncludeHeaders = _chkHeaders.Checked,
                ColorRows = _chkColor.Checked
            };
            // Only OK reaches Save; Cancel never calls it.
            Result.Save();
        };
    }
}
