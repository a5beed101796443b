/*
 * Implements the tools tab. The bulk price multiplier and the bulk text conversion both take their
 * rows from RowsUnderCurrentLevel, collect choices in a DialogKit dialog, pass them to
 * BulkEditService, then reload the tree and report the row count it returns. The options dialog is
 * opened only while LockService grants the options lock, and the lock is released whether the
 * dialog is saved or cancelled.
 */
using System.Globalization;
using EstimationHelper.Data;
using EstimationHelper.Models;
using Krypton.Toolkit;

namespace EstimationHelper;

// ツールタブ（単価の一括変更・文字の一括変換・オプション設定・自社情報）
public partial class MainForm : KryptonForm
{
    /// <summary>いまの階層の配下の行（子孫すべて）。見積が開かれていなければ警告して null。</summary>
    private List<EstimateNode>? RowsUnderCurrentLevel(string title)
    {
        if (CurrentGridParent() is not { } parent)
        {
            CenteredMessage.Show("見積を開き、ツリーで階層を選んでください。", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        // The lookup is built once; the loop below is a stack-based depth-first walk that collects
        // every descendant of parent but not parent itself.
        var byParent = _allNodes.Where(n => n.ParentId != null).ToLookup(n => n.ParentId!.Value);
        var rows = new List<EstimateNode>();
        var pending = new Stack<long>();
        pending.Push(parent.Id);
        while (pending.Count > 0)
        {
            // For a parent P with children A and B, where A has child A1, popping P adds A and B;
            // B is popped next, then A, which adds A1. The result is A, B, A1, in visiting order
            // rather than SortOrder.
            foreach (var c in byParent[pending.Pop()])
            {
                rows.Add(c);
                pending.Push(c.Id);
            }
        }
        return rows;
    }

    private void OpenBulkPriceMultiplier()
    {
        const string title = "単価の一括変更";
        if (RowsUnderCurrentLevel(title) is not { } rows) return;
        var txtRate = new TextBox { Text = "1.0", Width = 100 };
        var chkEst = new CheckBox { Text = "見積単価", Checked = true, AutoSize = true };
        var chkAct = new CheckBox { Text = "実行単価", AutoSize = true };
        var cboRound = DialogKit.RoundCombo();
        DialogKit.Set(cboRound, OptionsSettings.GetAmountRoundMode());
        // rate is assigned only by the TryParse call in the FormClosing handler.
        decimal rate = 0;
        using var dlg = DialogKit.Simple(title,
            $"「{CurrentGridParent()!.Name}」の配下の明細行の単価に倍率を掛けます。リンク中の単価は変えません。",
            ("倍率", txtRate), ("", chkEst), ("", chkAct), ("端数処理", cboRound));
        // Validation runs in FormClosing, so an OK with bad input keeps the dialog open through
        // e.Cancel, while Cancel closes it without any check. The text goes through TextConvert in
        // Narrow mode and is trimmed, then parsed with the current culture; "1.05" gives 1.05.
        dlg.FormClosing += (_, e) =>
        {
            var text = TextConvert.Apply(txtRate.Text, TextConvertMode.Narrow, false).Trim();
            if (dlg.DialogResult != DialogResult.OK || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out rate)) return;
            CenteredMessage.Show("倍率には数値を入力してください（例: 1.05）。", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            e.Cancel = true;
        };
        // If neither price checkbox is ticked, the dialog closes and nothing changes.
        if (dlg.ShowDialog(this) != DialogResult.OK || !(chkEst.Checked || chkAct.Checked)) return;

        try
        {
            int count = BulkEditService.MultiplyPrices(_repo, rows, rate, chkEst.Checked, chkAct.Checked, DialogKit.Get<RoundMode>(cboRound));
            ReloadTree(_selectedNodeId);
            CenteredMessage.Show($"{count} 行の単価を変更しました。", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"単価を変更できませんでした。\n{ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenBulkTextConvert()
    {
        const string title = "文字の一括変換";
        if (RowsUnderCurrentLevel(title) is not { } rows) return;
        var columns = new (string Column, CheckBox Check)[]
        {
            ("colName", new CheckBox { Text = "名称", Checked = true, AutoSize = true }),
            ("colSpec", new CheckBox { Text = "摘要", Checked = true, AutoSize = true }),
            ("colUnit", new CheckBox { Text = "単位", AutoSize = true }),
            ("colRemarks", new CheckBox { Text = "備考", AutoSize = true }),
        };
        var checks = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        checks.Controls.AddRange(columns.Select(c => (Control)c.Check).ToArray());
        var cboMode = DialogKit.ConvertCombo();
        // Index 1, the second entry of ConvertCombo, is the preselected mode.
        cboMode.SelectedIndex = 1;
        var chkSkip = new CheckBox { Text = "空白は変換しない", AutoSize = true };
        using var dlg = DialogKit.Simple(title,
            $"「{CurrentGridParent()!.Name}」の配下の行の文字を整形します。リンク中の列は変えません。",
            ("対象の列", checks), ("変換", cboMode), ("", chkSkip));
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // The checked column names are passed on as they are, even when the list is empty.
            var selected = columns.Where(c => c.Check.Checked).Select(c => c.Column).ToList();
            int count = BulkEditService.ConvertText(_repo, rows, selected, DialogKit.Get<TextConvertMode>(cboMode), chkSkip.Checked);
            ReloadTree(_selectedNodeId);
            CenteredMessage.Show($"{count} 行の文字を変換しました。", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"文字を変換できませんでした。\n{ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenOptionsForm()
    {
        // On failure, info describes who holds the lock, and the dialog is not opened.
        if (!LockService.TryAcquire(LockService.OptionsResource, out var info))
        {
            CenteredMessage.Show($"オプション設定は他の人が編集中のため開けません。\n\n使用者: {info!.Describe()}\n\n相手がオプション設定を閉じると開けるようになります。", "使用中", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            using var dlg = new OptionsForm(OptionsSettings.GetSnapshot());
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // After saving, the tree is reloaded and the execution columns are shown or hidden
            // again, so the new options take effect at once.
            OptionsSettings.Save(dlg.Result);
            ReloadTree(_selectedNodeId);
            ApplyExecutionColumnVisibility();
        }
        finally
        {
            // Runs on every path after the lock was acquired, including Cancel and exceptions.
            LockService.Release(LockService.OptionsResource);
        }
    }

    private void OpenCompanyInfoForm()
    {
        using var dlg = new CompanyInfoForm();
        dlg.ShowDialog(this);
    }
}
