using System.Windows.Forms;

namespace EstimationHelper.Tests;

/// <summary>主画面で、新規入力の行に打ち込んだ明細が金額と集計になること。</summary>
public class MainFormTests
{
    [Fact]
    public void 新しい行に名称と数量2と単価1500を打つと金額と合計が3000になる()
    {
        using var db = new TestDb();
        using var form = new MainForm();
        form.Show();
        Application.DoEvents();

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

    private static void Type(DataGridView grid, int row, string column, string text)
    {
        grid.CurrentCell = grid[column, row];
        Assert.True(grid.BeginEdit(true));
        grid.EditingControl!.Text = text;
        Assert.True(grid.EndEdit());
        Application.DoEvents();
    }

    private static DataGridView FindGrid(Control parent, string column) =>
        Find(parent, column) ?? throw new InvalidOperationException(column + " の表が見つかりません");

    private static DataGridView? Find(Control parent, string column)
    {
        foreach (Control c in parent.Controls)
            if ((c is DataGridView g && g.Columns.Contains(column) ? g : Find(c, column)) is { } found) return found;
        return null;
    }
}
