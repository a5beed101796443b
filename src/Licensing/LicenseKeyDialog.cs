/*
 * Shows a modal form where the user types a license key and registers it through the given
 * KeyLicenseStore. The constructor stacks the optional feature notice, the instructions, the key
 * box and the status label in a one-column table, with a button row docked below. When the store
 * already holds a key, that key is prefilled and the registered serial is shown. OK, which is also
 * the Enter key's accept button, passes the text to the store's Apply. Success sets KeyRegistered
 * and closes the form; failure keeps the form open with a generic message.
 */
using System.Diagnostics;
using EstimationHelper.Forms;

namespace EstimationHelper.Licensing;

/// <summary>
/// ZIP 版のライセンスキー入力画面。
/// キーを打ち込んで「OK」を押したときだけ、登録結果を知らせる。
/// 検証結果を都度見せると、キーを総当たりで試す手がかりにされてしまうため。
/// </summary>
public sealed class LicenseKeyDialog : Form
{
    private readonly KeyLicenseStore _store;

    /// <summary>このダイアログでキーが登録できたかどうか。</summary>
    public bool KeyRegistered { get; private set; }

    /// <summary>
    /// Letters are forced to upper case and the IME is turned off, so typing goes straight into the
    /// box without conversion.
    /// </summary>
    private readonly TextBox _key = new()
    {
        Width = 300,
        CharacterCasing = CharacterCasing.Upper,
        Font = new Font("Consolas", 12F),
        ImeMode = ImeMode.Disable,
    };

    /// <summary>
    /// A zero maximum height together with AutoSize lets the text wrap at 420 pixels and grow
    /// downward.
    /// </summary>
    private readonly Label _state = new() { AutoSize = true, MaximumSize = new Size(420, 0) };

    public LicenseKeyDialog(KeyLicenseStore store, string? feature = null, string? detail = null)
    {
        _store = store;
        Text = "製品版のライセンスキー";
        Font = new Font("Yu Gothic UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        var list = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 12, 16, 6),
        };
        var row = 0;

        if (!string.IsNullOrEmpty(feature))
        {
            // The detail line is prepended only when it is non-empty, so a feature name alone
            // gives a single sentence.
            Add(new Label
            {
                Text = (string.IsNullOrEmpty(detail) ? string.Empty : detail + Environment.NewLine) +
                       $"「{feature}」は製品版の機能です。",
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Margin = new Padding(0, 0, 0, 10),
                Font = new Font("Yu Gothic UI", 10F, FontStyle.Bold),
            }, ref row);
        }
        Add(new Label
        {
            Text = "ご購入時にお送りしたライセンスキーを入力してください。" + Environment.NewLine +
                   "（EH01-XXXX-XXXX-XXXX の形。小文字・区切りの有無は問いません）",
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 0, 0, 6),
        }, ref row);
        Add(_key, ref row);
        Add(_state, ref row);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16, 8, 16, 12),
        };
        var ok = new Button { Text = "OK", Width = 92, Height = 30 };
        // Its Cancel result closes the modal dialog without a handler, and the CancelButton
        // setting below maps Escape to it.
        var cancel = new Button { Text = "閉じる", Width = 92, Height = 30, DialogResult = DialogResult.Cancel };
        var buy = new Button { Text = "購入ページを開く", Width = 150, Height = 30 };
        cancel.Margin = new Padding(8, 0, 0, 0);
        buy.Margin = new Padding(24, 0, 0, 0);
        // With right-to-left flow the first control added sits at the right edge, so the row reads
        // buy, OK, close from left to right.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        buttons.Controls.Add(buy);

        Controls.Add(list);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        ok.Click += (_, _) => Apply();
        buy.Click += (_, _) => OpenPurchasePage();

        if (_store.Key is { } existing)
        {
            _key.Text = existing;
            ShowState();
        }

        // 1 列の表へ上から順に並べ、行を進める。
        void Add(Control control, ref int row)
            => list.Controls.Add(control, 0, row++);
    }

    private void Apply()
    {
        if (_store.Apply(_key.Text))
        {
            // KeyRegistered is set before closing, so it can be read once ShowDialog returns.
            KeyRegistered = true;
            CenteredMessage.Show(
                "ライセンスキーを登録しました。ありがとうございます。\n\n制限を外すためにアプリを再起動してください。",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        _state.ForeColor = Color.FromArgb(180, 40, 40);
        _state.Text = "このキーは読み取れません。打ち間違いがないか確かめてください。\n" +
                      "それでも入らないときは support@mail.example までご連絡ください。";
        // Selecting the whole text lets the next typing replace the rejected key.
        _key.SelectAll();
        _key.Focus();
    }

    private void ShowState()
    {
        _state.ForeColor = SystemColors.GrayText;
        _state.Text = _store.Serial is { } serial
            ? $"登録済みです（No.{serial}）。"
            : string.Empty;
    }

    private void OpenPurchasePage()
    {
        try
        {
            // On .NET, UseShellExecute must be true for a web address to open in the default
            // browser; otherwise starting the process fails.
            Process.Start(new ProcessStartInfo("https://www.vector.co.jp/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            CenteredMessage.Show(
                "購入ページを開けませんでした。\n\n" + "https://www.vector.co.jp/" + "\n\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
