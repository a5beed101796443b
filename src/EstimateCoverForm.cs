/*
 * Dialog that copies an estimate root's cover fields into WinForms controls, lets the user edit
 * them, and on save writes them back into that same root object. The constructor builds the
 * controls first and then loads values, and that order matters because loading assumes the
 * controls and their handlers already exist. The customer combo box is rebuilt by one routine and
 * guarded by a flag, so that its change handler ignores the selections it makes itself. Closing
 * with Cancel never reaches the save routine, so the root is left untouched and Result stays null.
 */
using EstimationHelper.Models;

namespace EstimationHelper;

/// <summary>
/// 見積の表紙（見積番号・件名・顧客・日付・条件・備考など）を編集するフォーム。
/// </summary>
public sealed class EstimateCoverForm : Form
{
    /// <summary>
    /// The caller's root node: SaveToResult assigns its properties in place, so the caller sees the
    /// edits on the object it passed in, and Result is set to this same instance.
    /// </summary>
    private readonly EstimateNode _root;
    /// <summary>
    /// Replaced by the list returned from the customer editor callback, which is why this field is
    /// not readonly.
    /// </summary>
    private List<Customer> _customers;
    /// <summary>
    /// Optional callback that opens the customer master editor with this form as owner and returns
    /// the new list; when null, the combo box gets no edit entry.
    /// </summary>
    private readonly Func<IWin32Window, List<Customer>>? _editCustomers;
    private readonly bool _showPreviewButton;
    /// <summary>
    /// True while FillCustomerList is repopulating the combo box, so the change handler ignores the
    /// selection events that refilling raises.
    /// </summary>
    private bool _customerListUpdating;

    private readonly TextBox _txtEstimateId = new();
    private readonly TextBox _txtName = new();
    private readonly ComboBox _cboCustomer = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _txtLocation = new();
    private readonly DateTimePicker _dtpIssue = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _dtpSubmit = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", ShowCheckBox = true };
    private readonly DateTimePicker _dtpDelivery = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", ShowCheckBox = true };
    private readonly DateTimePicker _dtpBilling = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", ShowCheckBox = true };
    /// <summary>
    /// The 0–30 range here also limits what LoadFromRoot can load, because the stored rate is
    /// clamped to these bounds.
    /// </summary>
    private readonly NumericUpDown _numTax = new()
    {
        DecimalPlaces = 1,
        Minimum = 0,
        Maximum = 30,
        Increment = 0.1M,
        TextAlign = HorizontalAlignment.Right,
    };
    private readonly RadioButton _rbValidityText = new() { Text = "テキスト", AutoSize = true, Checked = true };
    private readonly RadioButton _rbValidityDate = new() { Text = "日付", AutoSize = true };
    private readonly TextBox _txtValidity = new();
    private readonly DateTimePicker _dtpValidity = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly TextBox _txtMemo = new()
    {
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        AcceptsReturn = true,
        WordWrap = true,
        Font = new Font("Yu Gothic UI", 10F),
    };
    private readonly TextBox _txtCoverRemarks = new()
    {
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        AcceptsReturn = true,
        WordWrap = true,
        Font = new Font("Yu Gothic UI", 10F),
    };
    private readonly TextBox _txtConditions = new()
    {
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        AcceptsReturn = true,
        WordWrap = true,
        Font = new Font("Yu Gothic UI", 10.5F),
        Dock = DockStyle.Fill,
    };
    private readonly CheckBox _chkSkipConditions = new()
    {
        Text = "この見積条件書は印刷しない",
        AutoSize = true,
        Dock = DockStyle.Top,
    };
    /// <summary>
    /// Last real selection (a customer id, or null for the unspecified entry). It is not
    /// overwritten when the edit entry is picked, so the previous choice can be restored after the
    /// editor closes.
    /// </summary>
    private long? _selectedCustomerId;

    /// <summary>
    /// Null until SaveToResult runs; after that it refers to the mutated root.
    /// </summary>
    public EstimateNode? Result { get; private set; }

    /// <summary>「保存後プレビュー」が押されたら true。呼び出し側が保存に加えて
    /// プレビューを起動する。</summary>
    public bool OpenPreviewRequested { get; private set; }

    public EstimateCoverForm(
        EstimateNode root,
        List<Customer> customers,
        Func<IWin32Window, List<Customer>>? editCustomers = null,
        bool showPreviewButton = true)
    {
        _root = root;
        _customers = customers;
        _editCustomers = editCustomers;
        _showPreviewButton = showPreviewButton;
        Text = "表紙情報 / 見積条件書 の編集";
        ClientSize = new Size(620, 676);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;

        // The controls must exist and be laid out before LoadFromRoot fills them and attaches its
        // change handlers.
        BuildLayout();
        LoadFromRoot();
    }

    private void MoveToNextOnEnter(object? sender, KeyEventArgs e)
    {
        // Only a bare Enter moves focus; Shift+Enter, Ctrl+Enter and other keys pass through
        // unchanged.
        if (e.KeyCode != Keys.Enter || e.Modifiers != Keys.None)
        {
            return;
        }

        e.Handled = true;
        // Suppressing the key press stops the Enter from reaching the text box as a character or a
        // system beep.
        e.SuppressKeyPress = true;
        // wrap: false means Enter in the last tab stop does not jump back to the first control.
        SelectNextControl((Control)sender!, forward: true, tabStopOnly: true, nested: true, wrap: false);
    }

    private void BuildLayout()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 11,
            Padding = new Padding(12),
            AutoSize = true,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Adds one label/control pair as a fixed-height row; the table fills cells left to right,
        // so each call places the label in column 0 and the control in column 1.
        void AddRow(string label, Control c, int height = 30)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            var lbl = new Label { Text = label, TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Left | AnchorStyles.Right, Dock = DockStyle.Fill };
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            c.Dock = DockStyle.Fill;
            layout.Controls.Add(lbl);
            layout.Controls.Add(c);
        }

        AddRow("見積ID:", _txtEstimateId);
        AddRow("件名:", _txtName);
        AddRow("宛先:", _cboCustomer);
        AddRow("工事場所:", _txtLocation);
        AddRow("発行日:", _dtpIssue);
        AddRow("提出日:", _dtpSubmit);
        AddRow("納期:", _dtpDelivery);
        AddRow("請求日:", _dtpBilling);
        AddRow("消費税率(%):", _numTax);
        AddRow("見積有効期限:", BuildValidityRow(), 34);

        // Only these single-line boxes get Enter-to-next; the date pickers, combo box and numeric
        // box keep their own Enter handling.
        foreach (var tb in new[] { _txtEstimateId, _txtName, _txtLocation })
        {
            tb.KeyDown += MoveToNextOnEnter;
        }

        // Enterキーで次の入力欄へ移動（備考は改行入力できるよう対象外）

        Panel MakeNotesPane(string labelText, TextBox box)
        {
            var pane = new Panel { Dock = DockStyle.Fill };
            box.Dock = DockStyle.Fill;
            var boxPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 0, 12, 6),
            };
            boxPanel.Controls.Add(box);
            var label = new Label
            {
                Text = labelText,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 4, 12, 4),
                Dock = DockStyle.Top,
                Height = 28,
            };
            // The Fill panel is added before the Top label, so the label is docked first and the
            // text box panel takes the remaining height.
            pane.Controls.Add(boxPanel);
            pane.Controls.Add(label);
            return pane;
        }

        var notes = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
        };
        notes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        notes.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        notes.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        notes.Controls.Add(MakeNotesPane("備考 (表紙に印刷されます。改行入力可):", _txtCoverRemarks), 0, 0);
        notes.Controls.Add(MakeNotesPane("メモ (社内用):", _txtMemo), 0, 1);

        var coverTab = new TabPage("表紙情報");
        // notes (Fill) is added before layout (Top), so the field table claims the top edge and
        // the notes grid fills whatever height remains below it.
        coverTab.Controls.Add(notes);
        coverTab.Controls.Add(layout);

        var conditionsTab = new TabPage("見積条件書");
        var conditionsLabel = new Label
        {
            Text = "見積条件書 (表紙の次ページに印刷されます。改行入力可)",
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 6, 12, 4),
            Dock = DockStyle.Top,
            Height = 28,
            ForeColor = SystemColors.GrayText,
        };
        var skipPanel = new Panel { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(12, 4, 12, 4) };
        skipPanel.Controls.Add(_chkSkipConditions);
        var conditionsArea = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 4) };
        conditionsArea.Controls.Add(_txtConditions);
        conditionsTab.Controls.Add(conditionsArea);
        conditionsTab.Controls.Add(conditionsLabel);
        // Same ordering rule: the Fill area is added first, so the Top label and Bottom checkbox
        // panel take their edges and the text box fills the middle.
        conditionsTab.Controls.Add(skipPanel);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(coverTab);
        tabs.TabPages.Add(conditionsTab);

        var btnOk = new Button { Text = "保存", DialogResult = DialogResult.OK, Width = 100, Height = 32 };
        var btnSavePreview = new Button { Text = "保存後プレビュー", Width = 150, Height = 32 };
        var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 100, Height = 32 };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
            Height = 46,
        };
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnOk);
        // The preview button is added last, so in the right-to-left flow it sits leftmost.
        if (_showPreviewButton)
        {
            buttons.Controls.Add(btnSavePreview);
        }

        Controls.Add(tabs);
        Controls.Add(buttons);
        // With no accept button, Enter never closes the dialog, so it can move focus or add
        // newlines instead; Esc still cancels through CancelButton.
        AcceptButton = null;
        CancelButton = btnCancel;

        // btnOk has DialogResult.OK, so the form closes on its own once this handler has saved.
        btnOk.Click += (_, _) => SaveToResult();
        // This button has no DialogResult of its own, so the handler sets OK and closes the form
        // explicitly after saving.
        btnSavePreview.Click += (_, _) =>
        {
            OpenPreviewRequested = true;
            SaveToResult();
            DialogResult = DialogResult.OK;
            Close();
        };
    }

    private void LoadFromRoot()
    {
        _txtEstimateId.Text = _root.EstimateId ?? string.Empty;
        _txtName.Text = _root.Name;
        // The selection handler is attached only after the first fill, so loading never triggers
        // the customer editor.
        FillCustomerList(_root.CustomerId);
        _cboCustomer.SelectedIndexChanged += CustomerList_SelectedIndexChanged;
        _txtLocation.Text = _root.ProjectLocation;
        // An empty or unparsable stored date falls back to today, and the issue date is always
        // saved back on confirm.
        _dtpIssue.Value = DateTime.TryParse(_root.IssueDate, out var issue) ? issue : DateTime.Today;
        SetOptionalDate(_dtpSubmit, _root.SubmissionDate);
        SetOptionalDate(_dtpDelivery, _root.DeliveryDate);
        SetOptionalDate(_dtpBilling, _root.BillingDate);
        // NumericUpDown rejects values outside Minimum..Maximum, so for example a stored 35 loads
        // as 30 and a negative rate loads as 0.
        _numTax.Value = Math.Clamp(_root.TaxRate, _numTax.Minimum, _numTax.Maximum);
        _txtValidity.Text = string.IsNullOrWhiteSpace(_root.CoverValidityText)
            ? EstimateNode.DefaultCoverValidityText
            : _root.CoverValidityText;
        // The date is prepared even in text mode, so switching modes shows a sensible value; the
        // default is today plus 30 days.
        _dtpValidity.Value = DateTime.TryParse(_root.CoverValidityDate, out var validity)
            ? validity
            : DateTime.Today.AddDays(30);
        if (_root.CoverValidityIsDate)
        {
            _rbValidityDate.Checked = true;
        }
        else
        {
            _rbValidityText.Checked = true;
        }
        // Called explicitly because the radio Checked value may not change here, and then no
        // CheckedChanged would fire to set visibility.
        ApplyValidityMode();
        _txtMemo.Text = _root.Memo;
        _txtCoverRemarks.Text = _root.CoverRemarks;
        _txtConditions.Text = _root.ConditionsText ?? string.Empty;
        _chkSkipConditions.Checked = _root.SkipConditionsPrint;
        ApplyConditionsEnabled();
        // Attached after the initial apply, so later toggles grey or enable the conditions box.
        _chkSkipConditions.CheckedChanged += (_, _) => ApplyConditionsEnabled();

    }

    /// <summary>見積有効期限の入力行（テキスト / 日付の切替と入力欄）を組み立てる。</summary>
    private Panel BuildValidityRow()
    {
        var panel = new Panel();
        // The radio width is its measured text plus 26 pixels of room for the glyph. For example,
        // if "テキスト" measures 50 px, textLabelW is 76 and the date radio starts at 84.
        int textLabelW = TextRenderer.MeasureText(_rbValidityText.Text, Font).Width + 26;
        _rbValidityText.Location = new Point(0, 7);
        _rbValidityDate.Location = new Point(textLabelW + 8, 7);
        // Continuing that example, if "日付" measures 26 px, textBoxLeft = 84 + 26 + 34 = 144, and
        // the text box width becomes Max(120, 380 − 144) = 236.
        int textBoxLeft = _rbValidityDate.Location.X
            + TextRenderer.MeasureText(_rbValidityDate.Text, Font).Width + 34;
        _txtValidity.SetBounds(textBoxLeft, 4, Math.Max(120, 380 - textBoxLeft), 24);
        _txtValidity.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        // Both validity inputs share the same left and top position; ApplyValidityMode shows only
        // one of them at a time.
        _dtpValidity.SetBounds(textBoxLeft, 4, 130, 24);
        _dtpValidity.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        panel.Controls.Add(_rbValidityText);
        panel.Controls.Add(_rbValidityDate);
        panel.Controls.Add(_txtValidity);
        panel.Controls.Add(_dtpValidity);
        _rbValidityText.CheckedChanged += (_, _) => ApplyValidityMode();
        _rbValidityDate.CheckedChanged += (_, _) => ApplyValidityMode();
        return panel;
    }

    private void ApplyValidityMode()
    {
        bool isDate = _rbValidityDate.Checked;
        _txtValidity.Visible = !isDate;
        _dtpValidity.Visible = isDate;
    }

    private void ApplyConditionsEnabled()
    {
        _txtConditions.Enabled = !_chkSkipConditions.Checked;
        // The box is disabled rather than cleared, so its text is still kept and saved while
        // printing is skipped.
        _txtConditions.BackColor = _txtConditions.Enabled ? SystemColors.Window : SystemColors.Control;
    }

    private static void SetOptionalDate(DateTimePicker dtp, string? iso)
    {
        // A null, empty or unparsable value leaves the picker unchecked, showing today, and
        // GetOptionalDate then saves null.
        if (!string.IsNullOrEmpty(iso) && DateTime.TryParse(iso, out var d))
        {
            dtp.Value = d;
            dtp.Checked = true;
        }
        else
        {
            dtp.Value = DateTime.Today;
            dtp.Checked = false;
        }
    }

    private static string? GetOptionalDate(DateTimePicker dtp)
    {
        // An unchecked picker yields null; a checked one yields yyyy-MM-dd, so 2024-03-05 becomes
        // "2024-03-05".
        return dtp.Checked ? dtp.Value.ToString("yyyy-MM-dd") : null;
    }

    private void SaveToResult()
    {
        var estimateId = _txtEstimateId.Text.Trim();
        // A blank or whitespace-only id is stored as null, not as an empty string.
        _root.EstimateId = string.IsNullOrEmpty(estimateId) ? null : estimateId;
        // A blank name is ignored and the existing name is kept, so the name can never be cleared
        // from this form.
        _root.Name = string.IsNullOrWhiteSpace(_txtName.Text) ? _root.Name : _txtName.Text.Trim();
        // The unspecified entry is not a Customer, so choosing it stores null.
        _root.CustomerId = (_cboCustomer.SelectedItem as Customer)?.Id;
        _root.ProjectLocation = _txtLocation.Text.Trim();
        _root.IssueDate = _dtpIssue.Value.ToString("yyyy-MM-dd");
        _root.SubmissionDate = GetOptionalDate(_dtpSubmit);
        _root.DeliveryDate = GetOptionalDate(_dtpDelivery);
        _root.BillingDate = GetOptionalDate(_dtpBilling);
        _root.TaxRate = _numTax.Value;
        _root.CoverValidityIsDate = _rbValidityDate.Checked;
        // Both validity text and date are saved whatever the mode; CoverValidityIsDate decides
        // which of the two applies.
        _root.CoverValidityText = _txtValidity.Text.Trim();
        _root.CoverValidityDate = _dtpValidity.Value.ToString("yyyy-MM-dd");
        // Memo and remarks are stored untrimmed, so leading and trailing newlines are kept.
        _root.Memo = _txtMemo.Text;
        _root.CoverRemarks = _txtCoverRemarks.Text;
        var conditions = _txtConditions.Text;
        // Conditions that are empty or only whitespace are stored as null.
        _root.ConditionsText = string.IsNullOrWhiteSpace(conditions) ? null : conditions;
        _root.SkipConditionsPrint = _chkSkipConditions.Checked;
        Result = _root;
    }

    /// <summary>先頭の「(未指定)」項目は CustomerId を null にする。</summary>
    private sealed class NullCustomerItem
    {
        public override string ToString() => "(未指定)";
    }

    /// <summary>末尾の「顧客マスタの編集...」項目。選択すると編集ダイアログを開く。</summary>
    private sealed class EditCustomersItem
    {
        public override string ToString() => "顧客マスタの編集...";
    }

    private void FillCustomerList(long? selectCustomerId)
    {
        // The flag is reset in finally, so an exception while refilling cannot leave selection
        // events muted.
        _customerListUpdating = true;
        try
        {
            _cboCustomer.Items.Clear();
            _cboCustomer.Items.Add(new NullCustomerItem());
            foreach (var c in _customers)
            {
                _cboCustomer.Items.Add(c);
            }
            if (_editCustomers != null)
            {
                _cboCustomer.Items.Add(new EditCustomersItem());
            }

            // The marker items have no Name property, so the combo box shows their ToString text
            // instead.
            _cboCustomer.DisplayMember = nameof(Customer.Name);
            int select = 0;
            if (selectCustomerId != null)
            {
                // The search starts at 1 to skip the unspecified entry. An id with no matching
                // customer, for example one deleted in the editor, leaves index 0 selected.
                for (int i = 1; i < _cboCustomer.Items.Count; i++)
                {
                    if (_cboCustomer.Items[i] is Customer c && c.Id == selectCustomerId.Value)
                    {
                        select = i;
                        break;
                    }
                }
            }
            _cboCustomer.SelectedIndex = select;
            // Set directly because the SelectedIndexChanged raised by the line above is ignored
            // while the flag is on.
            _selectedCustomerId = (_cboCustomer.SelectedItem as Customer)?.Id;
        }
        finally
        {
            _customerListUpdating = false;
        }
    }

    private void CustomerList_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_customerListUpdating)
        {
            return;
        }

        if (_cboCustomer.SelectedItem is not EditCustomersItem)
        {
            _selectedCustomerId = (_cboCustomer.SelectedItem as Customer)?.Id;
            return;
        }

        // 「顧客マスタの編集...」選択時: マスタ管理画面を開き、選択項目を
        // 保持して一覧を再読み込みする。
        var keepId = _selectedCustomerId;
        // Reaching this line means the edit entry exists, which only happens when the callback is
        // non-null. keepId still holds the selection from before the edit entry was picked, so
        // refilling restores it and moves the combo box off the edit entry.
        _customers = _editCustomers!(this);
        FillCustomerList(keepId);
    }
}
