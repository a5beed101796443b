using EstimationHelper.Data;
using EstimationHelper.Licensing;
using EstimationHelper.Models;

namespace EstimationHelper;

// 追加タブの各パネルを開く・パネルから貼り付ける
public partial class MainForm
{
    /// <summary>マスタから追加 (F3)。</summary>
    private void AddChildFromMaster() => InsertFromMaster();

    /// <summary>見積から追加 (F4)。</summary>
    private void InsertFromEstimateReference()
    {
        // The target level is checked before the pane opens, so the user is warned up front rather
        // than when pasting.
        if (PasteParentOrWarn() is null) return;
        ShowDockPage(_pageEstimateRef);
    }

    /// <summary>積算ヘルパーから追加 (F6、製品版)。</summary>
    private void InsertFromMeasureHelper()
    {
        // If the full-license check fails, the pane is not opened.
        if (!LicenseService.RequireFull(this, "積算から追加")) return;
        ShowDockPage(_pageMeasure);
    }

    /// <summary>積算ヘルパーのパネルでチェックした行を、表示中の階層の末尾へ追加する。</summary>
    private void PasteFromMeasureHelper()
    {
        if (!LicenseService.RequireFull(this, "積算から追加")) return;
        var rows = _viewMeasure.CheckedRows;
        if (rows.Count == 0)
        {
            _statusLabel.Text = "貼り付ける行にチェックを付けてください。";
            return;
        }
        // Checked rows alone are not enough: at least one kind of item must also be chosen in the
        // paste options.
        if (_viewMeasure.Options.NothingSelected)
        {
            CenteredMessage.Show("貼り付ける項目が 1 つも選ばれていません。追加タブの「貼り付ける項目」で選んでください。",
                "貼り付け不可", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (PasteParentOrWarn() is not { } parent) return;
        try
        {
            var newIds = MeasurePasteService.Paste(_repo, parent, rows, _viewMeasure.Options);
            _statusLabel.Text = $"積算ヘルパーから貼り付け: {rows.Count} 行";
            ReloadTree(_selectedNodeId);
            // Posted so that the highlight runs after this handler returns and the reloaded grid
            // is in place. Only the first new row is highlighted.
            if (newIds.Count > 0) BeginInvoke(new Action(() => HighlightRowById(newIds[0])));
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"貼り付けに失敗しました。\n{ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>貼り付け先の階層 (表示中の親)。選ばれていない・L5 の下なら知らせて null。</summary>
    private EstimateNode? PasteParentOrWarn()
    {
        var parent = CurrentGridParent();
        if (parent is null)
            CenteredMessage.Show("追加先の階層が特定できません。ツリーからノードを選択してください。", "選択なし",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        else if (parent.Level >= EstimateIntegrity.MaxLevel)
            CenteredMessage.Show("L5配下には追加できません。", "追加不可", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            return parent;
        return null;
    }

    /// <summary>マスタ管理 (見積の選択画面と同じく、同時に 1 人だけが編集できる)。閉じたらマスタから追加のパネルを読み直す。</summary>
    private void OpenMasterForm()
    {
        EstimateSelectorForm.EditCustomerMaster(this);
        // The master pane may not exist yet, in which case nothing is reloaded.
        _viewMaster?.Reload();
    }
}
