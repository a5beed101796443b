/*
 * Base WinForms dialog. A top-down FlowLayoutPanel named Body fills the form. The Add helpers
 * append controls to it in call order and return them, so a subclass can read their values after
 * the dialog closes. DialogKit.AddButtons adds the buttons and returns the OK button, whose text
 * the constructor sets. ListChoiceForm builds on this base with a single list box that preselects
 * its first item.
 */
namespace EstimationHelper;

/// <summary>入力欄を縦に並べ、下に OK/キャンセルを置くだけの小さなダイアログの土台</summary>
public class SimpleDialog : Form
{
    /// <summary>
    /// WrapContents false keeps all inputs in one column, and AutoScroll lets a long form scroll
    /// instead of clipping.
    /// </summary>
    protected readonly FlowLayoutPanel Body = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(16, 12, 16, 8),
    };

    protected readonly Button OkButton;

    public SimpleDialog(string title, string okText, Size clientSize)
    {
        Text = title;
        ClientSize = clientSize;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);

        Controls.Add(Body);
        // OkButton is assigned in the constructor, so subclasses can use it from their own
        // constructors onward.
        OkButton = DialogKit.AddButtons(this);
        OkButton.Text = okText;
    }

    protected void AddLabel(string text) =>
        Body.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(3, 6, 3, 2) });

    protected CheckBox AddCheck(string text, bool value)
    {
        var box = new CheckBox { Text = text, Checked = value, AutoSize = true, Margin = new Padding(3, 6, 3, 6) };
        Body.Controls.Add(box);
        return box;
    }

    /// <summary>見出し付きの択一。選ばれたものの番号は Array.FindIndex(r => r.Checked) で読む</summary>
    protected RadioButton[] AddChoice(string caption, int selected, params string[] labels)
    {
        // Sizes come from ClientSize, so the base constructor must have set it first. Height
        // allows 26px per option, and radios sit at y 22, 48, 74 for three labels.
        var group = new GroupBox { Text = caption, Width = ClientSize.Width - 48, Height = 26 + labels.Length * 26 };
        // A selected index outside the label range leaves no radio checked, so FindIndex then
        // returns −1.
        var radios = labels.Select((label, i) => new RadioButton
        {
            Text = label, Checked = i == selected, AutoSize = true, Location = new Point(12, 22 + i * 26),
        }).ToArray();
        group.Controls.AddRange(radios);
        Body.Controls.Add(group);
        return radios;
    }

    protected TextBox AddText(string caption, string value)
    {
        AddLabel(caption);
        var box = new TextBox { Text = value, Width = ClientSize.Width - 48 };
        Body.Controls.Add(box);
        return box;
    }
}

/// <summary>一覧から 1 つ選ぶダイアログ(結合する見積、取り込むシート)</summary>
public sealed class ListChoiceForm : SimpleDialog
{
    private readonly ListBox _list;

    /// <summary>
    /// This is −1 when nothing is selected, which for an empty list is always.
    /// </summary>
    public int SelectedIndex => _list.SelectedIndex;

    public ListChoiceForm(string title, string caption, IEnumerable<string> items)
        : base(title, "OK", new Size(420, 340))
    {
        AddLabel(caption);
        _list = new ListBox { Width = 380, Height = 220, IntegralHeight = false };
        _list.Items.AddRange(items.Cast<object>().ToArray());
        // Preselects the first item so that pressing OK without a click gives 0.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        // Setting DialogResult on a modal form closes it, so a double-click accepts the item under
        // it.
        _list.DoubleClick += (_, _) => { DialogResult = DialogResult.OK; };
        Body.Controls.Add(_list);
    }
}
