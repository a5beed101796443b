/*
 * Asks for an estimate name and an ID, and serves both for a new estimate and, through the public
 * four-argument constructor, for a duplicate. Both public constructors pass to the private one,
 * and only the parameterless one sets requireName, so only a new estimate refuses an empty name.
 * The caller reads EstimateName and EstimateId after DialogResult.OK; blank ID input gives null.
 */
namespace EstimationHelper;

/// <summary>
/// 新しい見積の件名と見積ID を入力する。複製のときは見出し・ボタン名・説明を変えて使い、
/// 件名が空なら複製元の件名のまま（新規のときは空の件名を受け付けない）。
/// </summary>
public sealed class NewEstimateDialog : Form
{
    private readonly TextBox _txtName = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtId = new() { Dock = DockStyle.Fill };

    /// <summary>件名（前後の空白は除く）。</summary>
    public string EstimateName => _txtName.Text.Trim();

    /// <summary>見積ID。空欄なら null。</summary>
    public string? EstimateId => string.IsNullOrWhiteSpace(_txtId.Text) ? null : _txtId.Text.Trim();

    /// <summary>
    /// New estimate: empty name, no description, and a name is required.
    /// </summary>
    public NewEstimateDialog() : this(string.Empty, "新規見積", "作成", null, requireName: true) { }

    public NewEstimateDialog(string name, string title, string okText, string description)
        : this(name, title, okText, description, requireName: false) { }

    /// <summary>
    /// When a description is given, the height grows from 130 to 160 to make room for the 30-pixel
    /// description label.
    /// </summary>
    private NewEstimateDialog(string name, string title, string okText, string? description, bool requireName)
    {
        Text = title;
        ClientSize = new Size(460, description is null ? 130 : 160);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        _txtName.Text = name;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12, 10, 12, 0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (label, box) in new[] { ("件名:", _txtName), ("見積ID:", _txtId) })
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill });
            layout.Controls.Add(box);
        }

        var btnOk = new Button { Text = okText };
        var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel };
        // The OK button has no DialogResult of its own, so the form stays open until this check
        // passes; AcceptButton sends Enter through the same check.
        btnOk.Click += (_, _) =>
        {
            // The check uses the trimmed name, so input made only of spaces counts as empty.
            if (requireName && EstimateName.Length == 0)
            {
                CenteredMessage.Show("件名を入力してください。", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtName.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
        };

        Controls.Add(layout);
        // Added after the Fill layout, so it docks at the top above the input rows.
        if (description is not null)
            Controls.Add(new Label { Text = description, AutoEllipsis = true, Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 10, 12, 0) });
        Controls.Add(PaneLayout.BottomButtons(btnOk, btnCancel));
        AcceptButton = btnOk;
        CancelButton = btnCancel;
    }
}
