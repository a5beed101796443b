/*
 * Carries out the estimate-level commands: new, select, duplicate, delete, compare, and find and
 * replace. Commands that need an open estimate start with OpenedEstimateOrStatus, which writes a
 * hint to the status bar and returns null when none is open. Each command ends by opening an
 * estimate with OpenEstimate or by reloading the tree. OpenAnotherEstimate picks the next estimate
 * once the current one is gone.
 */
using EstimationHelper.Data;
using EstimationHelper.Models;
using Krypton.Toolkit;

namespace EstimationHelper;

/// <summary>ホームタブの見積の操作（新規・選択・複製・削除・比較・検索と置換）。</summary>
public partial class MainForm : KryptonForm
{
    private FindReplaceForm? _findReplace;

    /// <summary>開いている見積の id。開いていなければステータスに知らせて null。</summary>
    private long? OpenedEstimateOrStatus(string job)
    {
        // The hint is written only when no estimate is open. The id, or null, is returned either
        // way.
        if (_currentEstimateId is null) _statusLabel.Text = $"見積を開いてから{job}を実行してください。";
        return _currentEstimateId;
    }

    private void CreateNewEstimate()
    {
        using var dlg = new NewEstimateDialog();
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A new estimate is a root row at Level 1 with no parent. Its issue date is today in
        // yyyy-MM-dd form, and its tax rate comes from the default in the options.
        var n = new EstimateNode { ParentId = null, Level = 1, Name = dlg.EstimateName, EstimateId = dlg.EstimateId, IssueDate = DateTime.Today.ToString("yyyy-MM-dd"), TaxRate = OptionsSettings.GetDefaultTaxRate(), IsHierarchy = true };
        _repo.Insert(n);
        OpenEstimate(n.Id);
    }

    private void OpenEstimateSelector()
    {
        using (var dlg = new EstimateSelectorForm(_currentEstimateId))
        {
            // The method ends here only when a different estimate was chosen and opened.
            // Cancelling, picking the current estimate or failing to get its lock continues to the
            // check below.
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedEstimateId is { } id && id != _currentEstimateId && OpenEstimate(id))
                return;
        }
        // 選択画面で、開いている見積が削除されたり表紙情報が変わったりしていることがある。
        if (_currentEstimateId is not { } current) return;
        // A reload picks up cover details changed in the selector. If the current root is gone,
        // another estimate is opened.
        if (_repo.GetRoots().Any(r => r.Id == current)) ReloadTree(_selectedNodeId);
        else OpenAnotherEstimate();
    }

    /// <summary>開いていた見積が無くなったあと、使用中でない別の見積を開く。無ければ空の画面にする。</summary>
    private void OpenAnotherEstimate()
    {
        CloseCurrentEstimate();
        var locks = LockService.GetEstimateLocks();
        // Opens the first root that is unlocked or locked by this user. When there is none, the
        // screen stays empty after CloseCurrentEstimate.
        var next = _repo.GetRoots().FirstOrDefault(r => !locks.TryGetValue(r.Id, out var l) || l.IsMine);
        if (next != null) OpenEstimate(next.Id);
    }

    private void DuplicateCurrentEstimate()
    {
        if (OpenedEstimateOrStatus("複製") is not { } id) return;
        var root = _allNodes.First(n => n.Id == id);
        var label = string.IsNullOrEmpty(root.EstimateId) ? root.Name : $"{root.EstimateId}  {root.Name}";
        using var dlg = new NewEstimateDialog(root.Name, title: "見積の複製", okText: "複製", description: $"複製元: {label}");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Leaving the name blank keeps the source estimate's name.
        var name = dlg.EstimateName.Length == 0 ? root.Name : dlg.EstimateName;
        var eid = dlg.EstimateId;
        long newId;
        try
        {
            // Runs the copy under a progress dialog. Any exception from the copy is shown and the
            // current estimate stays open.
            newId = ProgressDialog.Run(this, "見積を複製しています...", () => EstimateService.DuplicateEstimate(_repo, id, name, eid));
        }
        catch (Exception ex)
        {
            CenteredMessage.Show($"複製失敗: {ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The status message is set only if the copy could be opened, for example when its lock
        // was taken.
        if (OpenEstimate(newId)) _statusLabel.Text = $"見積を複製しました: {FlattenLine(name)}";
    }

    private void DeleteCurrentEstimate()
    {
        if (OpenedEstimateOrStatus("削除") is not { } id) return;
        var root = _allNodes.First(n => n.Id == id);
        if (CenteredMessage.Show($"見積「{root.Name}」と配下すべて（工種/種別/細目/明細）を削除します。\nこの操作は取り消せません。よろしいですか？", "削除確認",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        // On failure the estimate stays open. On success OpenAnotherEstimate closes it, which also
        // releases its lock.
        try { _repo.Delete(id); }
        catch (Exception ex)
        {
            CenteredMessage.Show($"削除失敗: {ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        OpenAnotherEstimate();
    }

    private void OpenEstimateCompare()
    {
        if (OpenedEstimateOrStatus("比較") is not { } id) return;
        // Comparing needs at least one root other than the open one.
        if (!_repo.GetRoots().Any(r => r.Id != id))
        {
            CenteredMessage.Show("比較する相手の見積がありません。", "見積を比較", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new EstimateCompareForm(_repo, id);
        dlg.ShowDialog(this);
    }

    private void OpenFindReplace()
    {
        if (OpenedEstimateOrStatus("検索と置換") is null) return;
        // Only one find window exists at a time, and a live one is brought to the front. It gets
        // delegates rather than values, so it always sees the current estimate id, can jump to
        // rows and can ask for a reload.
        if (_findReplace is { IsDisposed: false })
        {
            _findReplace.Activate();
            return;
        }
        _findReplace = new FindReplaceForm(_repo, () => _currentEstimateId, JumpToRow, () => ReloadTree(_selectedNodeId));
        _findReplace.Show(this);
    }
}
