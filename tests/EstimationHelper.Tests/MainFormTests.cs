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
        Type(grid, row, "colEstU", "1,500");

        Assert.Equal("3,000", grid["colEstA", row].FormattedValue);
        var total = (MainForm.SummaryRow)summary.Rows[summary.Rows.Count - 1].DataBoundItem;
        Assert.Equal(3000m, total.EstimateAmount);
        Assert.Equal(3300m, total.WithTax);
        Assert.Equal(grid.Rows.Count - 1, row + 1); // 次の新規入力の行ができる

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
        Application.DoEvents();

        var grid = FindGrid(form, "colName");
        grid.CurrentCell = grid["colName", grid.Rows.Count - 1]; // 新規入力の行を選んだまま追加する
        Ui.Call(form, "InsertPickedFromMaster", true);
        Application.DoEvents();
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
            Ui.OnNextDialog(message => { caption = message.Text; message.Close(); });
            Ui.Click(dialog, "作成");
            dialog.Close();
        });

        Ui.Call(form, "CreateNewEstimate");

        Assert.Equal("新規見積", caption);
        Assert.Single(new NodeRepository().GetRoots());
        form.Close();
    }

    internal static void Type(DataGridView grid, int row, string column, string text)
    {
        grid.CurrentCell = grid[column, row];
        Assert.True(grid.BeginEdit(true));
        grid.EditingControl!.Text = text;
        Assert.True(grid.EndEdit());
        Application.DoEvents();
    }

    internal static DataGridView FindGrid(Control parent, string column) => Ui.All<DataGridView>(parent).First(g => g.Columns.Contains(column));
}

/// <summary>画面の部品を探して押し、リボンやメニューが呼ぶ非公開の操作を呼ぶ。</summary>
internal static class Ui
{
    public static IEnumerable<T> All<T>(Control parent) where T : Control
    {
        foreach (Control c in parent.Controls)
        {
            if (c is T t) yield return t;
            foreach (var inner in All<T>(c)) yield return inner;
        }
    }

    public static void Click(Control parent, string text)
    {
        All<Button>(parent).First(b => b.Text == text).PerformClick();
        Application.DoEvents();
    }

    /// <summary>主画面を開く（一時データファイルの見積が開く）。</summary>
    public static MainForm ShowMain()
    {
        var form = new MainForm();
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>次に開くモーダルの画面 (ダイアログ・メッセージ) を <paramref name="act"/> で操作する。閉じるのも act の役目。</summary>
    public static void OnNextDialog(Action<Form> act)
    {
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

    public static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(target, args);
}
