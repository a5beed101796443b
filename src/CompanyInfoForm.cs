/*
 * Edits the issuing company's details in a modal dialog. When the form loads, the six text boxes
 * are filled from AppSettings.GetCompanyInfo. Clicking 保存, or pressing Enter through AcceptButton,
 * writes the trimmed values back through AppSettings.SetCompanyInfo, and the button's OK result
 * then closes the dialog. Cancel or Escape closes it without saving, so any edits are discarded.
 */
using EstimationHelper.Data;

namespace EstimationHelper;

/// <summary>
/// 自社情報の入力・編集ダイアログ（発行元）
/// </summary>
public sealed class CompanyInfoForm : Form
{
    private readonly TextBox _txtName = new();
    private readonly TextBox _txtPostal = new();
    private readonly TextBox _txtAddress = new();
    private readonly TextBox _txtTel = new();
    private readonly TextBox _txtFax = new();
    private readonly TextBox _txtContact = new();

    public CompanyInfoForm()
    {
        Text = "自社情報 (発行元)";
        ClientSize = new Size(500, 320);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 6,
            Padding = new Padding(12),
            AutoSize = true,
        };
        // Labels get a fixed 110-pixel column, and the text boxes take all the remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 6; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

        // The two-column panel fills its cells left to right, so each call puts a label and its
        // box on the next row. The order of the calls below sets the row order, and a seventh
        // field would also need RowCount and the row-style loop raised.
        void Add(string label, TextBox tb)
        {
            var l = new Label { Text = label, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Anchor = AnchorStyles.Left | AnchorStyles.Right, Dock = DockStyle.Fill };
            tb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            tb.Dock = DockStyle.Fill;
            layout.Controls.Add(l);
            layout.Controls.Add(tb);
        }

        Add("会社名:", _txtName);
        Add("郵便番号:", _txtPostal);
        Add("住所:", _txtAddress);
        Add("TEL:", _txtTel);
        Add("FAX:", _txtFax);
        Add("担当者:", _txtContact);

        var btnOk = new Button { Text = "保存", DialogResult = DialogResult.OK, Width = 100, Height = 32 };
        var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 100, Height = 32 };
        var btnPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
            Height = 46
        };
        // FlowDirection is RightToLeft, so Cancel, added first, sits at the far right with 保存 to
        // its left.
        btnPanel.Controls.Add(btnCancel);
        btnPanel.Controls.Add(btnOk);

        Controls.Add(layout);
        Controls.Add(btnPanel);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // Settings are read when the form first loads, not while it is being built.
        Load += (_, _) => LoadFromSettings();
        btnOk.Click += (_, _) => SaveToSettings();
    }

    private void LoadFromSettings()
    {
        var info = AppSettings.GetCompanyInfo();
        _txtName.Text = info.Name;
        _txtPostal.Text = info.PostalCode;
        _txtAddress.Text = info.Address;
        _txtTel.Text = info.Tel;
        _txtFax.Text = info.Fax;
        _txtContact.Text = info.ContactPerson;
    }

    private void SaveToSettings()
    {
        // Each field is trimmed before it is stored, so input made only of whitespace is saved as
        // an empty string.
        AppSettings.SetCompanyInfo(new CompanyInfo
        {
            Name = _txtName.Text.Trim(),
            PostalCode = _txtPostal.Text.Trim(),
            Address = _txtAddress.Text.Trim(),
            Tel = _txtTel.Text.Trim(),
            Fax = _txtFax.Text.Trim(),
            ContactPerson = _txtContact.Text.Trim()
        });
    }
}
