/*
 * Helpers for the main tree-editing form. Keyboard-style grid navigation goes through one list of
 * the visible columns sorted by DisplayIndex. Print-preview edits are passed back to the form,
 * which then rebuilds the PDF. Ribbon drop-downs of checkable items keep each item's state in
 * read/write delegates rather than in the menu itself.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EstimationHelper.Reports;
using Krypton.Toolkit;

namespace EstimationHelper;

/// <summary>見積作成の中心となる、ツリー編集画面。</summary>
public partial class MainForm : KryptonForm
{
    /// <summary>指定列の次（forward が false なら前）の表示列を返す。</summary>
    /// <remarks>Mono の GetNextColumn / GetLastColumn は除外条件 None で列を返さないため、表示順の並びから探す。</remarks>
    private DataGridViewColumn? GetAdjacentVisibleColumn(DataGridViewColumn col, bool forward)
    {
        var visible = VisibleColumnsInOrder();
        // If col is not in the visible list, IndexOf gives -1. Going forward then lands on index
        // 0, the first visible column, and going back gives -2, which returns null. With visible
        // [A, B, C]: B forward gives index 2, so C; C forward gives 3, so null.
        int i = visible.IndexOf(col) + (forward ? 1 : -1);
        return i >= 0 && i < visible.Count ? visible[i] : null;
    }

    /// <summary>先頭（fromEnd が true なら末尾）の表示列を返す。</summary>
    private DataGridViewColumn? GetEdgeVisibleColumn(bool fromEnd)
    {
        var visible = VisibleColumnsInOrder();
        // With no visible columns, both ends return null instead of indexing an empty list.
        if (visible.Count == 0) return null;
        return fromEnd ? visible[visible.Count - 1] : visible[0];
    }

    /// <summary>
    /// Sorting by DisplayIndex rather than by collection order makes navigation follow columns as
    /// the user sees them after reordering.
    /// </summary>
    private List<DataGridViewColumn> VisibleColumnsInOrder() =>
        _grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();

    /// <summary>選択中のノードを保ったまま、ツリーを再描画する。</summary>
    private void RefreshTree()
    {
        // The current selection id is passed so the reload can reselect the same node.
        ReloadTree(_selectedNodeId);
    }

    /// <summary>描画のちらつきを抑える二重バッファーのパネル。</summary>
    private sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;
        }
    }

    /// <summary>印刷プレビューから表紙・ページ設定を編集し、PDF を作り直す。</summary>
    private sealed class PreviewEditor : EstimatePrintPreviewForm.IEditor
    {
        readonly MainForm _owner;
        readonly ReportKind _kind;

        public PreviewEditor(MainForm owner, ReportKind kind = ReportKind.Estimate)
        {
            _owner = owner;
            _kind = kind;
        }

        public bool EditCover(IWin32Window owner)
        {
            // Only the success flag is passed on; the out value is discarded.
            return _owner.EditCover(owner, out _);
        }

        public bool EditPageSettings(IWin32Window owner)
        {
            return _owner.EditPageSettings(owner, out _);
        }

        public string RegeneratePdf()
        {
            // A null report becomes an exception, so RegeneratePdf never returns a path without a
            // report behind it.
            var report = _owner.BuildReportOrWarn()
                ?? throw new InvalidOperationException("見積のデータを取得できませんでした。");
            // The report kind fixed at construction, Estimate by default, selects which PDF is
            // produced.
            return PdfPreviewFile.Create(report, _kind);
        }
    }

    /// <summary>集計表の1行。</summary>
    public sealed class SummaryRow
    {
        /// <summary>工事区分。</summary>
        public string Scope { get; set; } = string.Empty;
        /// <summary>見積金額</summary>
        public decimal EstimateAmount { get; set; }
        /// <summary>実績金額</summary>
        public decimal ActualAmount { get; set; }
        /// <summary>粗利金額</summary>
        public decimal GrossProfit { get; set; }
        /// <summary>粗利率</summary>
        public decimal GrossProfitRate { get; set; }
        /// <summary>税込金額</summary>
        public decimal WithTax { get; set; }
    }

    /// <summary>
    /// チェック項目をドロップダウンで並べるリボンボタン。
    /// </summary>
    sealed class CheckListDropDown
    {
        readonly System.Windows.Forms.ContextMenuStrip _menu = new();
        /// <summary>
        /// Each entry keeps its read and write delegates next to its menu item, so Sync can refresh
        /// every check from the source values.
        /// </summary>
        readonly List<(System.Windows.Forms.ToolStripMenuItem Item, Func<bool> Read, Action<bool> Write)> _entries = new();
        /// <summary>
        /// In exclusive mode items do not toggle, a click always writes true, and the menu closes
        /// after the click.
        /// </summary>
        readonly bool _exclusive;
        /// <summary>
        /// Set while Sync is writing checks, so Click handlers skip writing back.
        /// </summary>
        bool _syncing;

        public Krypton.Ribbon.KryptonRibbonGroupButton Button { get; }

        /// <summary>項目がクリックで変わったとき（同期中は通知しない）。</summary>
        public event Action? Changed;

        public CheckListDropDown(string text, string icon, bool exclusive = false)
        {
            _exclusive = exclusive;
            if (!exclusive)
            {
                _menu.Closing += (_, e) =>
                {
                    // 複数の項目を続けて切り替えられるよう、項目クリックではメニューを閉じない。
                    if (e.CloseReason == System.Windows.Forms.ToolStripDropDownCloseReason.ItemClicked)
                    {
                        e.Cancel = true;
                    }
                };
            }
            // 開くたびにチェック状態を最新の値へ合わせる。
            _menu.Opening += (_, __) => Sync();
            Button = new Krypton.Ribbon.KryptonRibbonGroupButton
            {
                TextLine1 = text,
                ButtonType = Krypton.Ribbon.GroupButtonType.DropDown,
                ContextMenuStrip = _menu,
                ImageSmall = ToolbarIcons.LoadRibbon(icon, 16),
                ImageLarge = ToolbarIcons.LoadRibbon(icon, 32)
            };
        }

        public void Add(string text, Func<bool> read, Action<bool> write)
        {
            var item = new System.Windows.Forms.ToolStripMenuItem(text) { CheckOnClick = !_exclusive };
            item.Click += (_, _) =>
            {
                if (_syncing)
                {
                    return;
                }
                // With CheckOnClick on, the item's check has already flipped before Click runs, so
                // write receives the new state.
                write(_exclusive || item.Checked);
                Changed?.Invoke();
            };
            _menu.Items.Add(item);
            _entries.Add((item, read, write));
        }

        /// <summary>各項目のチェックを現在の値へ合わせる。</summary>
        public void Sync()
        {
            // 同期中のチェック変更を書き戻さないように印を立てる。
            _syncing = true;
            try
            {
                foreach (var (item, read, _) in _entries)
                {
                    // If a read throws NullReferenceException, the loop stops there. Items before
                    // it are updated; later items keep their old checks.
                    item.Checked = read();
                }
            }
            catch (System.NullReferenceException)
            {
                // 読み取り先がまだ用意されていない間は、現在のチェックを保つ。
            }
            finally
            {
                // Cleared in finally so a failed read cannot leave clicks permanently ignored.
                _syncing = false;
            }
        }
    }
}
