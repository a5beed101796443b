/*
 * Tests for the main form: typing in the grid, inserting expense and master rows, creating,
 * choosing, duplicating and deleting estimates, and startup. Each test opens a TestDb and shows
 * MainForm through Ui. It then types into cells with Type or calls private handlers through
 * Ui.Call, and checks the grids, the tree or a fresh NodeRepository read. Ui finds controls
 * recursively, presses buttons by their text and answers the next modal window from a timer, so
 * each handler is registered before the call that opens the window.
 */
using System.Windows.Forms;

namespace EstimationHelper.Tests;

/// <summary>主画面で、新規入力の行に打ち込んだ明細が金額と集計になること。</summary>
public class MainFormTests
{
    [Fact]
    public void 新しい行に名称と数量2と単価1500を打つと金額と合計が3000になる()
    {
        using var db = new TestDb();
        using var form = Ui.ShowMain();

        var grid = FindGrid(form, "colName");
        var summary = FindGrid(form, "sColEst");
        int row = grid.Rows.Count - 1; // 新規入力の行
        Type(grid, row, "colName", "型枠");
        Type(grid, row, "colQty", "2");
        // The comma in 1,500 is accepted, and the amount is 2 × 1500 = 3000, shown with a group
        // separator.
        Type(grid, row, "colEstU", "1,500");

        Assert.Equal("3,000", grid["colEstA", row].FormattedValue);
        // The last summary row holds the totals. WithTax 3300 is 3000 plus a tenth.
        var total = (MainForm.SummaryRow)summary.Rows[summary.Rows.Count - 1].DataBoundItem;
        Assert.Equal(3000m, total.EstimateAmount);
        Assert.Equal(3300m, total.WithTax);
        Assert.Equal(grid.Rows.Count - 1, row + 1); // 次の新規入力の行ができる

        // A new repository reads what the cell edits already saved.
        var saved = new NodeRepository().GetAll().Single(n => n.Name == "型枠");
        Assert.Equal(2m, saved.Quantity);
        Assert.Equal(1500m, saved.EstimateUnitPrice);
        form.Close();
    }

    [Fact]
    public void 経費行挿入の行は実行単位も_percent_になる()
    {
        using var db = new TestDb();
        using var form = Ui.ShowMain();

        Ui.Call(form, "InsertExpenseAbove");

        var expense = new NodeRepository().GetAll().Single(n => n.IsExpense);
        // Both Unit and ActualUnit get EstimateNode.PercentUnit.
        Assert.Equal((EstimateNode.PercentUnit, EstimateNode.PercentUnit), (expense.Unit, expense.ActualUnit));
        form.Close();
    }

    [Fact]
    public void マスタから末尾に追加した後に打った行はその後ろに並ぶ()
    {
        using var db = new TestDb();
        new MaterialRepository().Insert(new MaterialMaster { Name = "石膏ボード", Unit = "枚", UnitPrice = 800 });
        using var form = Ui.ShowMain();
        Ui.Call(form, "InsertFromMaster");
        // Lets the form finish opening the master pane before the pick is inserted.
        Application.DoEvents();

        var grid = FindGrid(form, "colName");
        grid.CurrentCell = grid["colName", grid.Rows.Count - 1]; // 新規入力の行を選んだまま追加する
        Ui.Call(form, "InsertPickedFromMaster", true);
        Application.DoEvents();
        // The row typed after the master row must come second when ordered by SortOrder.
        Type(grid, grid.Rows.Count - 1, "colName", "手入力の行");

        var root = new NodeRepository().GetRoots().Single();
        var names = new NodeRepository().GetChildren(root.Id).OrderBy(n => n.SortOrder).ThenBy(n => n.Id).Select(n => n.Name);
        Assert.Equal(new[] { "石膏ボード", "手入力の行" }, names);
        form.Close();
    }

    [Fact]
    public void 新規見積は件名が空なら作らず知らせる()
    {
        using var db = new TestDb();
        using var form = Ui.ShowMain();
        string? caption = null;
        Ui.OnNextDialog(dialog =>
        {
            // This handler is registered inside the dialog handler, so its snapshot already
            // includes the dialog. It therefore waits for the message that 作成 opens when the
            // subject is empty.
            Ui.OnNextDialog(message => { caption = message.Text; message.Close(); });
            Ui.Click(dialog, "作成");
            dialog.Close();
        });

        Ui.Call(form, "CreateNewEstimate");

        Assert.Equal("新規見積", caption);
        // No root is added: only the estimate the form started with remains.
        Assert.Single(new NodeRepository().GetRoots());
        form.Close();
    }

    [Fact]
    public void ツリーで階層を選ぶと表にその子の行と新規入力の行が並ぶ()
    {
        using var db = new TestDb();
        EstimateNode Add(EstimateNode? parent, string name)
        {
            // The root and Level 2 nodes are hierarchies, while children of a Level 2 node are
            // detail rows.
            var n = new EstimateNode { ParentId = parent?.Id, Level = (parent?.Level ?? 0) + 1, Name = name, IsHierarchy = parent is not { Level: 2 } };
            new NodeRepository().Insert(n);
            return n;
        }
        var kind = Add(Add(null, "見積"), "仮設工事");
        Add(kind, "足場");
        Add(kind, "養生");
        using var form = Ui.ShowMain();

        var tree = Ui.All<TreeView>(form).First();
        // Selects 仮設工事, so the grid lists its two rows plus the empty entry row.
        tree.SelectedNode = tree.Nodes[0].Nodes[0];
        Application.DoEvents();

        var grid = FindGrid(form, "colName");
        Assert.Equal(new[] { "足場", "養生", "" }, grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells["colName"].FormattedValue}"));
        form.Close();
    }

    [Fact]
    public void TabとEnterは次の入力セルへ進みタブ区切りの表はセルへ貼り付く()
    {
        using var db = new TestDb();
        using var form = Ui.ShowMain();
        var grid = FindGrid(form, "colName");
        grid.Focus();

        // Tab moves from the name cell to specification, and Enter moves from specification to
        // quantity.
        Ui.Call(form, "HandleGridKey", Keys.Tab);
        Assert.Equal("colSpec", grid.CurrentCell.OwningColumn.Name);
        Ui.Call(form, "HandleGridKey", Keys.Enter);
        Assert.Equal("colQty", grid.CurrentCell.OwningColumn.Name);

        grid.CurrentCell = grid["colName", 0];
        // Two lines, each with three tab-separated cells (name, empty specification, quantity),
        // pasted from the name cell of row 0 into consecutive rows.
        Clipboard.SetText("足場\t\t2\r\n養生\t\t3");
        Ui.Call(form, "HandleGridKey", Keys.Control | Keys.V);

        var rows = new NodeRepository().GetAll().Where(n => n.ParentId != null).OrderBy(n => n.SortOrder);
        Assert.Equal(new[] { ("足場", 2m), ("養生", 3m) }, rows.Select(n => (n.Name, n.Quantity)));
        form.Close();
    }

    [Fact]
    public void 起動時は前回の見積を開き前回が無く見積が複数なら選択画面で選ぶ()
    {
        using var db = new TestDb();
        var a = new EstimateNode { Level = 1, Name = "見積A", IsHierarchy = true };
        var b = new EstimateNode { Level = 1, Name = "見積B", IsHierarchy = true };
        new NodeRepository().Insert(a);
        new NodeRepository().Insert(b);
        AppSettings.SetCurrentEstimateId(a.Id);
        using var form = new MainForm();
        // Because the saved estimate is A, the first Show opens A without a selector. The handler
        // keeps polling until OpenStartupEstimate below, with no saved id and two estimates, shows
        // the selector, where it picks B.
        form.Load += (_, _) => Ui.OnNextDialog(selector => // 主画面そのものは拾わず、Shown で開く選択画面を待つ
        {
            var list = Ui.All<DataGridView>(selector).First();
            list.CurrentCell = list[0, 1]; // 見積B
            Ui.Call(selector, "OpenSelected");
        });
        form.Show();
        var tree = Ui.All<TreeView>(form).First();
        Assert.Equal(a.Id, ((EstimateNode)tree.Nodes[0].Tag).Id);

        AppSettings.SetCurrentEstimateId(null);
        Ui.Call(form, "OpenStartupEstimate");
        Assert.Equal(b.Id, ((EstimateNode)tree.Nodes[0].Tag).Id);
        form.Close();
    }

    [Fact]
    public void 選択画面は他の人が使用中の見積を削除しない()
    {
        using var db = new TestDb();
        var a = new EstimateNode { Level = 1, Name = "見積A", IsHierarchy = true };
        new NodeRepository().Insert(a);
        // With a lock on A held by another session, DeleteEstimate must refuse with 使用中 and keep
        // the root.
        TestDb.OtherSession(LockService.EstimateResource(a.Id), DateTime.UtcNow);
        using var selector = new EstimateSelectorForm();
        selector.Show();
        string? shown = null;
        Ui.OnNextDialog(message => { shown = message.Text; Ui.Click(message, "OK"); });
        Ui.Call(selector, "DeleteEstimate");
        Assert.Equal("使用中", shown);
        Assert.Single(new NodeRepository().GetRoots());
        selector.Close();
    }

    [Fact]
    public void 見積を複製すると複製が開き見積を削除すると残りの見積が開く()
    {
        using var db = new TestDb();
        using var form = Ui.ShowMain();
        var tree = Ui.All<TreeView>(form).First();
        var first = (EstimateNode)tree.Nodes[0].Tag;

        // Pressing 複製 opens the copy: it has the same name and a new Id, and there are now two
        // roots.
        Ui.OnNextDialog(dialog => Ui.Click(dialog, "複製"));
        Ui.Call(form, "DuplicateCurrentEstimate");
        var copy = (EstimateNode)tree.Nodes[0].Tag;
        Assert.Equal((first.Name, 2), (copy.Name, new NodeRepository().GetRoots().Count));
        Assert.NotEqual(first.Id, copy.Id);

        // Deleting the copy after OK leaves only the first estimate, which the form opens again.
        Ui.OnNextDialog(message => Ui.Click(message, "OK"));
        Ui.Call(form, "DeleteCurrentEstimate");
        Assert.Equal(first.Id, Assert.Single(new NodeRepository().GetRoots()).Id);
        Assert.Equal(first.Id, ((EstimateNode)tree.Nodes[0].Tag).Id);
        form.Close();
    }

    /// <summary>
    /// Commits one cell as a user would. BeginEdit(true) opens the editor with its text selected,
    /// the text is replaced, EndEdit commits it, and DoEvents lets the handlers queued by the
    /// commit run.
    /// </summary>
    internal static void Type(DataGridView grid, int row, string column, string text)
    {
        grid.CurrentCell = grid[column, row];
        Assert.True(grid.BeginEdit(true));
        grid.EditingControl!.Text = text;
        Assert.True(grid.EndEdit());
        Application.DoEvents();
    }

    /// <summary>
    /// Returns the first grid that has the given column, and throws if none does.
    /// </summary>
    internal static DataGridView FindGrid(Control parent, string column) => Ui.All<DataGridView>(parent).First(g => g.Columns.Contains(column));
}

/// <summary>画面の部品を探して押し、リボンやメニューが呼ぶ非公開の操作を呼ぶ。</summary>
internal static class Ui
{
    public static IEnumerable<T> All<T>(Control parent) where T : Control
    {
        // Searches depth first, each control before its children, so controls nested in panels and
        // containers are found too.
        foreach (Control c in parent.Controls)
        {
            if (c is T t) yield return t;
            foreach (var inner in All<T>(c)) yield return inner;
        }
    }

    public static void Click(Control parent, string text)
    {
        // Presses the first button whose text matches exactly, then pumps messages so the effects
        // of its handler are visible.
        All<Button>(parent).First(b => b.Text == text).PerformClick();
        Application.DoEvents();
    }

    /// <summary>主画面を開く（一時データファイルの見積が開く）。</summary>
    public static MainForm ShowMain()
    {
        var form = new MainForm();
        // Uses Show, not ShowDialog, so the test keeps control; DoEvents lets Load and Shown run.
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>次に開くモーダルの画面 (ダイアログ・メッセージ) を <paramref name="act"/> で操作する。閉じるのも act の役目。</summary>
    public static void OnNextDialog(Action<Form> act)
    {
        // Forms already open are ignored, so act receives the first visible form that appears
        // after registration. The WinForms timer ticks on the UI thread every 50 ms, including
        // inside the modal loop of the call that opens the dialog. The timer is disposed before
        // act, so a nested modal loop inside act cannot run act a second time. If no window
        // appears, the timer keeps ticking.
        var before = Application.OpenForms.Cast<Form>().ToList();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !before.Contains(f)) is not { } dialog) return;
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    /// <summary>
    /// Invokes a non-public instance method, found by name on the runtime type, with the given
    /// arguments. The lookup throws when the name is ambiguous and fails when the method is
    /// missing. Exceptions from the method arrive wrapped in TargetInvocationException.
    /// </summary>
    public static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(target, args);
}
