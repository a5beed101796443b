/*
 * Edits an OptionsSnapshot on two tabs: one for quantity and amount rounding, tax rate and
 * execution columns, and one for five text auto-convert rules. LoadValues copies a snapshot into
 * the controls, and Read builds a new snapshot from them; the constructor loads the given
 * snapshot, and OK replaces Result with Read(). "既定として保存" stores the current values through
 * SettingsDefaults at once, while "既定に戻す" only loads a fresh OptionsSnapshot into the controls and
 * sets a flag so the stored default is cleared when OK is pressed.
 */
using EstimationHelper.Data;

namespace EstimationHelper;

/// <summary>
/// オプション設定（数量・金額の丸め、既定の税率、実行列の表示、文字の自動変換）の編集ダイアログ。
/// </summary>
public sealed class OptionsForm : Form
{
    /// <summary>
    /// This order is shared by _rules, Rules() and Rule(0..4) in Read; all four must stay aligned.
    /// </summary>
    private static readonly string[] RuleLabels = { "名称（1行目）", "名称（2行目以降）", "摘要", "単位", "備考" };

    /// <summary>
    /// The range 0 to 4 matches the clamp in LoadValues.
    /// </summary>
    private readonly NumericUpDown _qtyDecimals = new() { Minimum = 0, Maximum = 4, Width = 60 };
    private readonly ComboBox _qtyRound = DialogKit.RoundCombo();
    private readonly CheckBox _qtyForceInt = new() { Text = "100 以上の数量は整数にする", AutoSize = true };
    private readonly ComboBox _qtyIntRound = DialogKit.RoundCombo();
    private readonly ComboBox _amountRound = DialogKit.RoundCombo();
    /// <summary>
    /// Minimum is left at its default of 0, giving 0 to 30 percent in 0.1 steps.
    /// </summary>
    private readonly NumericUpDown _tax = new() { DecimalPlaces = 1, Maximum = 30, Increment = 0.1M, Width = 80 };
    private readonly CheckBox _hideExec = new() { Text = "実行数量・実行単価などの列を隠す", AutoSize = true };
    private readonly CheckBox _autoEnabled = new() { Text = "入力した文字を自動で整形する", AutoSize = true };
    /// <summary>
    /// One mode combo and one skip-blank checkbox per rule label, in the same order.
    /// </summary>
    private readonly (ComboBox Mode, CheckBox Skip)[] _rules = RuleLabels
        .Select(_ => (DialogKit.ConvertCombo(), new CheckBox { Text = "空白は変換しない", AutoSize = true }))
        .ToArray();

    /// <summary>OK で確定した設定。</summary>
    public OptionsSnapshot Result { get; private set; }

    /// <summary>「既定に戻す」を押した。保存した既定は OK で閉じたときに消す。</summary>
    private bool _clearDefault;

    public OptionsForm(OptionsSnapshot snapshot)
    {
        DialogKit.Prepare(this, "オプション設定", 520, 400);
        AppIcon.Apply(this);
        // Result starts as the given snapshot, so closing without OK leaves it unchanged.
        Result = snapshot;

        var tabs = new TabControl { Dock = DockStyle.Fill };
        var calc = DialogKit.Tab(tabs, "数量・金額");
        DialogKit.Row(calc, "数量の小数桁数", _qtyDecimals);
        DialogKit.Row(calc, "数量の丸め", _qtyRound);
        DialogKit.Row(calc, "", _qtyForceInt);
        DialogKit.Row(calc, "整数にするときの丸め", _qtyIntRound);
        DialogKit.Row(calc, "金額の丸め", _amountRound);
        DialogKit.Row(calc, "既定の消費税率(%)", _tax);
        DialogKit.Row(calc, "", _hideExec);

        var conv = DialogKit.Tab(tabs, "文字の自動変換");
        DialogKit.Row(conv, "", _autoEnabled);
        for (int i = 0; i < RuleLabels.Length; i++)
        {
            var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            line.Controls.Add(_rules[i].Mode);
            line.Controls.Add(_rules[i].Skip);
            DialogKit.Row(conv, RuleLabels[i], line);
        }

        Controls.Add(tabs);
        var ok = DialogKit.AddButtons(this,
            DialogKit.Button("既定として保存", () =>
            {
                // Saving cancels a pending reset, so OK will not delete the default that was just
                // saved.
                _clearDefault = false;
                SettingsDefaults.SaveOptions(Read());
                CenteredMessage.Show("いまの設定を既定として保存しました。", "オプション設定");
            }),
            DialogKit.Button("既定に戻す", () =>
            {
                // Storage is untouched here; the saved default is cleared only if the dialog is
                // then closed with OK.
                _clearDefault = true;
                LoadValues(new OptionsSnapshot());
            }));
        ok.Click += (_, _) =>
        {
            Result = Read();
            if (_clearDefault) SettingsDefaults.ClearOptions();
        };
        LoadValues(snapshot);
    }

    private static TextConvertRule[] Rules(AutoConvertSettings a) =>
        new[] { a.Name, a.NameTail, a.Specification, a.Unit, a.Remarks };

    /// <summary>設定を画面へ写す。</summary>
    private void LoadValues(OptionsSnapshot s)
    {
        // Setting Value outside Minimum and Maximum throws, so stored values are clamped first,
        // e.g. 6 decimals shows as 4.
        _qtyDecimals.Value = Math.Clamp(s.QtyDecimals, 0, 4);
        DialogKit.Set(_qtyRound, s.QtyRoundMode);
        _qtyForceInt.Checked = s.QtyForceIntAbove100;
        DialogKit.Set(_qtyIntRound, s.QtyIntRoundMode);
        DialogKit.Set(_amountRound, s.AmountRoundMode);
        // Same guard for tax: a stored 50 shows as 30.
        _tax.Value = Math.Clamp(s.DefaultTaxRate, _tax.Minimum, _tax.Maximum);
        _hideExec.Checked = s.HideExecutionColumns;
        _autoEnabled.Checked = s.AutoConvert.Enabled;
        var rules = Rules(s.AutoConvert);
        for (int i = 0; i < rules.Length; i++)
        {
            DialogKit.Set(_rules[i].Mode, rules[i].Mode);
            _rules[i].Skip.Checked = rules[i].SkipSpace;
        }
    }

    /// <summary>画面の値から設定を作る。</summary>
    private OptionsSnapshot Read()
    {
        // Rule(i) reads the control pair at index i, matching RuleLabels[i].
        TextConvertRule Rule(int i) => new(DialogKit.Get<TextConvertMode>(_rules[i].Mode), _rules[i].Skip.Checked);
        return new OptionsSnapshot
        {
            QtyDecimals = (int)_qtyDecimals.Value,
            QtyRoundMode = DialogKit.Get<RoundMode>(_qtyRound),
            QtyForceIntAbove100 = _qtyForceInt.Checked,
            QtyIntRoundMode = DialogKit.Get<RoundMode>(_qtyIntRound),
            AmountRoundMode = DialogKit.Get<RoundMode>(_amountRound),
            DefaultTaxRate = _tax.Value,
            HideExecutionColumns = _hideExec.Checked,
            AutoConvert = new AutoConvertSettings
            {
                Enabled = _autoEnabled.Checked,
                Name = Rule(0),
                NameTail = Rule(1),
                Specification = Rule(2),
                Unit = Rule(3),
                Remarks = Rule(4),
            },
        };
    }
}
