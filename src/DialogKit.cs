/*
 * Shared parts for building settings dialogs. Combo boxes hold Choice items that pair a value with
 * its display text, and Get and Set read and select by the value rather than the text. Table, Tab
 * and Row build two-column label-and-control grids. AddButtons adds the bottom OK and Cancel bar,
 * and Simple combines these into a small note-plus-rows form.
 */
using EstimationHelper.Data;

namespace EstimationHelper;

/// <summary>
/// 設定ダイアログの共通部品（ラベル付きの行・表示名付きの選択肢・色ボタン・下部のボタン列）。
/// </summary>
internal static class DialogKit
{
    /// <summary>選択肢の1項目（値と表示名）。</summary>
    private sealed record Choice(object Value, string Text)
    {
        /// <summary>
        /// The combo box shows only the text, while the value stays available to Get and Set.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>ダイアログの共通の見た目を整える。</summary>
    public static void Prepare(Form f, string title, int width, int height)
    {
        f.Text = title;
        f.ClientSize = new Size(width, height);
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterParent;
        // Setting the form font lets child controls that keep the default font inherit it.
        f.Font = new Font("Yu Gothic UI", 9F);
    }

    /// <summary>表示名付きの選択肢を並べたドロップダウン。</summary>
    public static ComboBox Combo<T>(IEnumerable<T> values, Func<T, string> label)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        foreach (var v in values) c.Items.Add(new Choice(v!, label(v)));
        // Selects the first item, so Get always has a selection unless the list is empty.
        if (c.Items.Count > 0) c.SelectedIndex = 0;
        return c;
    }

    /// <summary>端数処理の選択肢。</summary>
    public static ComboBox RoundCombo() =>
        Combo((RoundMode[])Enum.GetValues(typeof(RoundMode)), Rounding.Label);

    /// <summary>文字整形の選択肢。</summary>
    public static ComboBox ConvertCombo() => Combo(TextConvert.AllModes, TextConvert.Label);

    /// <summary>選ばれている値。</summary>
    public static T Get<T>(ComboBox c) => (T)((Choice)c.SelectedItem).Value;

    /// <summary>値に一致する項目を選ぶ。</summary>
    public static void Set(ComboBox c, object? value)
    {
        // Matching uses object.Equals, so boxed enum values compare by value. When nothing
        // matches, the current selection is left unchanged.
        var hit = c.Items.Cast<Choice>().FirstOrDefault(x => Equals(x.Value, value));
        if (hit != null) c.SelectedItem = hit;
    }

    /// <summary>2列（ラベル・入力欄）の表。</summary>
    public static TableLayoutPanel Table()
    {
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(10) };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return t;
    }

    /// <summary>2列の表を載せたタブを足す。</summary>
    public static TableLayoutPanel Tab(TabControl tabs, string title)
    {
        var page = new TabPage(title);
        var table = Table();
        page.Controls.Add(table);
        tabs.TabPages.Add(page);
        return table;
    }

    /// <summary>表に1行足す（ラベルが空ならラベル欄は空ける）。</summary>
    public static void Row(TableLayoutPanel t, string label, Control c)
    {
        // The grid has two columns and fills cells in the order controls are added, so the label
        // must be added before its control to stay in the left column.
        t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Margin = new Padding(3, 7, 8, 3) });
        t.Controls.Add(c);
    }

    /// <summary>押すと動くボタン。</summary>
    public static Button Button(string text, Action onClick)
    {
        var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(90, 28) };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>色見本のボタン（押すと色を選ぶ）。</summary>
    public static Button ColorButton()
    {
        var b = new Button { Width = 60, Height = 24, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        b.Click += (_, _) =>
        {
            // The dialog opens on the button's current color, and Cancel leaves the color
            // unchanged. The chosen color is kept only in BackColor.
            using var dlg = new ColorDialog { Color = b.BackColor, FullOpen = true };
            if (dlg.ShowDialog(b.FindForm()) == DialogResult.OK) b.BackColor = dlg.Color;
        };
        return b;
    }

    /// <summary>
    /// 下部に OK・キャンセル（と左側に extra）を並べ、既定ボタンにする。本体より後に呼ぶ。OK ボタンを返す。
    /// </summary>
    public static Button AddButtons(Form f, params Button[] extra)
    {
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel };
        var bar = PaneLayout.BottomButtons(ok, cancel);
        // The extra buttons are added after OK and Cancel, in reverse of their argument order.
        foreach (var b in Enumerable.Reverse(extra)) bar.Controls.Add(b);
        // WinForms docks later-added controls first, so this bar must be added after the Fill body
        // to take its bottom strip before the body fills the rest.
        f.Controls.Add(bar);
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        return ok;
    }

    /// <summary>説明文と入力行だけの小さなダイアログ。</summary>
    public static Form Simple(string title, string note, params (string Label, Control Control)[] rows)
    {
        var f = new Form();
        // The height grows with the row count: for example, two rows give 110 + 2 × 32 = 174.
        Prepare(f, title, 400, 110 + rows.Length * 32);
        AppIcon.Apply(f);
        var t = Table();
        t.Controls.Add(new Label { Text = note, AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(3, 3, 3, 8) });
        // The note is the first control added, so Controls[0] is the note label. Spanning both
        // columns keeps the rows that follow aligned as label and control pairs.
        t.SetColumnSpan(t.Controls[0], 2);
        foreach (var (label, control) in rows) Row(t, label, control);
        f.Controls.Add(t);
        AddButtons(f);
        return f;
    }
}
