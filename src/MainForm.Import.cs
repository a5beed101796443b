using System.Globalization;
using ClosedXML.Excel;
using EstimationHelper.Data;
using EstimationHelper.Forms;
using EstimationHelper.Models;
using EstimationHelper.Reports;

namespace EstimationHelper;

// 出力タブの取込グループ(見積の取り込み・結合・BCS CSV・CSV・Excel)
public partial class MainForm
{
    /// <summary>
    /// Opens the package as a new estimate, reports the result, then opens its root. A failed read
    /// shows the error and opens nothing.
    /// </summary>
    private void ImportEstimate()
    {
        var path = AskOpenPath("見積ファイル (*.u1est;*.estj)|*.u1est;*.estj");
        if (path == null) return;
        EstimateImportResult result;
        try { result = EstimatePackageService.Import(path); }
        catch (Exception ex) { ShowImportError(ex); return; }

        // An empty estimate ID is shown as a placeholder label, so the line is never left blank.
        var id = string.IsNullOrEmpty(result.EstimateId) ? "(なし)" : result.EstimateId;
        CenteredMessage.Show(
            $"「{result.EstimateName}」を取り込みました。\n" +
            $"見積ID: {id}{(result.EstimateIdChanged ? "（同じIDの見積があるため変更しました）" : "")}\n" +
            $"行数: {result.NodeCount}\n" +
            $"印刷設定: {(result.PageSettingsRestored ? "反映しました" : "反映していません")}\n" +
            $"得意先: {(result.CustomerAttached ? "反映しました" : "反映していません")}",
            "見積の取り込み", MessageBoxButtons.OK, MessageBoxIcon.Information);
        OpenEstimate(result.RootId);
    }

    private void MergeFromFile()
    {
        // This runs before the file dialog, so no file is picked when there is no open estimate to
        // merge into.
        if (CurrentRootOrWarn() == null) return;
        var path = AskOpenPath("見積ファイル (*.u1est;*.estj)|*.u1est;*.estj");
        if (path != null) MergeInto(() => EstimateMergeService.FromFile(path));
    }

    private void MergeFromEstimate()
    {
        if (CurrentRootOrWarn() is not { } current) return;
        // The current estimate is left out so it cannot be merged into itself. The list order must
        // match the display order, because the picked index is used to look up this list.
        var others = _repo.GetRoots().Where(r => r.Id != current.Id).OrderBy(r => r.SortOrder).ToList();
        if (others.Count == 0)
        {
            CenteredMessage.Show("結合できる他の見積がありません。", "見積と結合", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var pick = new ListChoiceForm("見積と結合", $"「{current.Name}」に結合する見積を選んでください。",
            others.Select(r => string.IsNullOrWhiteSpace(r.EstimateId) ? r.Name : $"{r.EstimateId}  {r.Name}"));
        if (pick.ShowDialog(this) != DialogResult.OK || pick.SelectedIndex < 0) return;
        var sourceId = others[pick.SelectedIndex].Id;
        MergeInto(() => EstimateMergeService.FromEstimate(_repo, sourceId));
    }

    /// <summary>結合元を読み、オプションと削れる警告を確かめて開いている見積へ結合する</summary>
    private void MergeInto(Func<MergeSource> load)
    {
        // Loading happens inside the try, so read failures and merge failures both end in the same
        // import error message.
        try
        {
            var source = load();
            using var dlg = new MergeOptionsForm(source);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The second button (cancel) is the default, so pressing Enter does not accept
            // dropping levels below L5.
            if (EstimateMergeService.WouldTrim(source, dlg.Result) &&
                CenteredMessage.Show("結合先では階層が深くなりすぎるため、L5 を超える下位の階層は取り込まれません。\n続けますか？",
                    "結合の確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;

            // Both callers pass CurrentRootOrWarn before calling this, so an estimate is open
            // here.
            var outcome = EstimateMergeService.Merge(_repo, source, _currentEstimateId!.Value, dlg.Result);
            ReloadTree(_selectedNodeId);
            CenteredMessage.Show(
                $"「{outcome.TargetLabel}」に {outcome.AddedTopCount} 項目 ({outcome.AddedNodeCount} 行) を結合しました。" +
                (outcome.Trimmed ? "\nL5 を超える下位の階層は取り込んでいません。" : ""),
                "見積の結合", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowImportError(ex);
        }
    }

    private void ImportBcsCsv()
    {
        var path = AskOpenPath("CSV ファイル (*.csv)|*.csv");
        if (path == null) return;
        long rootId;
        try { rootId = BcsCsv.Read(path); }
        catch (Exception ex) { ShowImportError(ex); return; }
        _statusLabel.Text = "BCS CSV を新しい見積として取り込みました。";
        OpenEstimate(rootId);
    }

    private void ImportGenericCsv()
    {
        if (ImportParentOrWarn() is not { } parent) return;
        var path = AskOpenPath("CSV ファイル (*.csv;*.txt)|*.csv;*.txt");
        if (path == null) return;
        List<List<string>> rows;
        try { rows = CsvReader.ReadCsv(CsvReader.ReadFileText(path)); }
        catch (Exception ex) { ShowImportError(ex); return; }
        InsertPastedRows(parent, rows, "CSV から取り込み");
    }

    private void ImportExcel()
    {
        if (ImportParentOrWarn() is not { } parent) return;
        var path = AskOpenPath("Excel ブック (*.xlsx;*.xlsm)|*.xlsx;*.xlsm");
        if (path == null) return;
        List<List<string>> rows;
        try
        {
            using var wb = new XLWorkbook(path);
            var sheets = wb.Worksheets.ToList();
            // The first sheet is used directly; the picker appears only when there is more than
            // one sheet.
            var sheet = sheets[0];
            if (sheets.Count > 1)
            {
                using var pick = new ListChoiceForm("Excel取込", "取り込むシートを選んでください。", sheets.Select(s => s.Name));
                if (pick.ShowDialog(this) != DialogResult.OK || pick.SelectedIndex < 0) return;
                sheet = sheets[pick.SelectedIndex];
            }
            rows = SheetRows(sheet);
        }
        catch (Exception ex) { ShowImportError(ex); return; }
        InsertPastedRows(parent, rows, "Excel から取り込み");
    }

    /// <summary>シートの使用範囲を文字列の表にする(空行は除く。数値は桁区切りなし)</summary>
    private static List<List<string>> SheetRows(IXLWorksheet sheet)
    {
        // An empty sheet has no used range and gives no rows.
        var range = sheet.RangeUsed();
        if (range == null) return new List<List<string>>();
        // Numbers are written with the invariant culture and no grouping, so 1234.5 becomes
        // "1234.5", not "1,234.5". Other cells keep their displayed text. Rows that are entirely
        // blank are dropped.
        return range.Rows()
            .Select(r => r.Cells().Select(c => c.Value.IsNumber
                ? c.Value.GetNumber().ToString(CultureInfo.InvariantCulture)
                : c.GetFormattedString()).ToList())
            .Where(r => r.Any(v => !string.IsNullOrWhiteSpace(v)))
            .ToList();
    }

    /// <summary>取り込んだ行を追加する階層。特定できない・L5 の下なら知らせて null</summary>
    private EstimateNode? ImportParentOrWarn()
    {
        var parent = CurrentGridParent();
        // A node at MaxLevel cannot take children, so imports under it are refused.
        if (parent == null || parent.Level >= EstimateIntegrity.MaxLevel)
        {
            CenteredMessage.Show(parent == null
                    ? "取り込み先の階層が特定できません。ツリーからノードを選択してください。"
                    : "L5配下には取り込めません。",
                "取り込み不可", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return parent;
    }

    private string? AskOpenPath(string filter)
    {
        using var dlg = new OpenFileDialog { Filter = filter };
        // Callers treat null, meaning the dialog was cancelled, as "do nothing".
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    private static void ShowImportError(Exception ex) =>
        CenteredMessage.Show($"取り込めませんでした。\n{ex.Message}", "取り込みエラー",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
