/*
 * Lists every top-level estimate (a node with no parent) with its aggregated amounts, customer
 * name and lock owner, and lets the user pick one to open. The chosen id comes back through
 * SelectedEstimateId with DialogResult.OK. The toolbar actions create, duplicate, copy to another
 * database, edit cover details, release an in-use mark or delete. Each action that changes data
 * ends in Reload, which rebuilds the rows and reselects the affected estimate. Open, cover editing
 * and delete are blocked by the lock owner captured at the last Reload. Program sets up the
 * application, opens the database and seeds samples before the main window runs, and it sends a
 * lock heartbeat every minute until the app exits, then releases all locks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using EstimationHelper.Data;
using EstimationHelper.Licensing;
using EstimationHelper.Models;

namespace EstimationHelper {
    public sealed class EstimateSelectorForm : Form {
        /// <summary>
        /// Set to a real id only by OpenSelected, and reset to null when the form closes through
        /// CloseWithoutSelecting.
        /// </summary>
        public long? SelectedEstimateId { get; private set; }
        private readonly NodeRepository _repo = new();
        private readonly CustomerRepository _custRepo = new();
        /// <summary>
        /// Id of the estimate the caller already has open. Reload marks its row with ▶,
        /// HighlightCurrentRow paints it, and the Load handler uses it as the initial selection.
        /// </summary>
        private readonly long? _currentEditingId;
        /// <summary>
        /// Reload clears and refills this list. HighlightCurrentRow and Reload both assume that
        /// grid row i shows _rows[i].
        /// </summary>
        private readonly BindingList<EstimateRow> _rows = new();
        private readonly DataGridView _grid = new() {
            Dock = DockStyle.Fill, AutoGenerateColumns = false,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false, EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle = new() { Alignment = DataGridViewContentAlignment.MiddleCenter, BackColor = SystemColors.ControlLight, ForeColor = SystemColors.ControlText, Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold) },
        };
        private readonly ToolStrip _toolStrip = new() { GripStyle = ToolStripGripStyle.Hidden };
        /// <summary>
        /// Created on first use from the grid font and reused on every reload, so repeated reloads
        /// do not allocate new fonts.
        /// </summary>
        private Font? _currentRowFont;

        /// <summary>
        /// Flat display record for one grid row. Strings default to empty rather than null, so
        /// checks such as InUseBy.Length &gt; 0 work without null tests.
        /// </summary>
        private sealed class EstimateRow {
            public long Id { get; set; }
            public string EstimateId { get; set; } = string.Empty;
            public string CurrentMark { get; set; } = string.Empty;
            public string InUseBy { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string IssueDate { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
            public decimal EstimateAmount { get; set; }
            public decimal ActualAmount { get; set; }
            public decimal GrossProfit { get; set; }
        }

        public EstimateSelectorForm(long? currentId = null) {
            _currentEditingId = currentId;
            Text = "見積の選択";
            ClientSize = new Size(1040, 500);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            AppIcon.Apply(this);
            MinimumSize = new Size(700, 400);
            MinimizeBox = false;
            MaximizeBox = true;
            BuildColumns();
            BuildToolStrip();

            // The grid is added before the tool strip, so the tool strip is docked first and takes
            // the top edge, and the Fill-docked grid gets the remaining area.
            Controls.Add(_grid);
            Controls.Add(_toolStrip);

            _grid.DataSource = new BindingSource { DataSource = _rows };
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenSelected(); };
            // The rows are first loaded when the form loads, not in the constructor, with the
            // caller's current estimate preselected.
            Load += (_, _) => { ApplyOptionsToUi(); Reload(currentId); };
        }

        private void BuildToolStrip() {
            _toolStrip.Items.Add(ToolbarIcons.MakeButton("開く", "select_estimate.png", OpenSelected));
            _toolStrip.Items.Add(new ToolStripSeparator());
            _toolStrip.Items.Add(ToolbarIcons.MakeButton("新規作成", "new_estimate.png", NewEstimate));
            _toolStrip.Items.Add(ToolbarIcons.MakeButton("複製", "duplicate_row.png", DuplicateEstimate));
            _toolStrip.Items.Add(ToolbarIcons.MakeButton("他のDBへコピー", "copy_to_database.png", CopyToOtherDatabase));
            _toolStrip.Items.Add(new ToolStripSeparator());
            _toolStrip.Items.Add(ToolbarIcons.MakeButton("表紙情報", "estimate_cover.png", EditCover));
            _toolStrip.Items.Add(ToolbarIcons.MakeButton("使用中を解除", "unlock.png", ReleaseInUseMark));
            _toolStrip.Items.Add(ToolbarIcons.MakeButton("削除", "delete_row.png", DeleteEstimate));
            _toolStrip.Items.Add(new ToolStripSeparator());
            _toolStrip.Items.Add(ToolbarIcons.MakeButton("閉じる", "close_window.png", CloseWithoutSelecting));
            ToolbarIcons.EqualizeButtonWidths(_toolStrip);
        }

        private void CloseWithoutSelecting() {
            SelectedEstimateId = null;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Catches Enter and Escape before the focused grid handles them. Returning true marks the
        /// key as consumed, so Enter opens the selected estimate instead of moving to the next row.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            switch (keyData) {
                case Keys.Enter: OpenSelected(); return true;
                case Keys.Escape: CloseWithoutSelecting(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Shows or hides the actual amount and gross profit columns together according to the
        /// stored option. The type test skips a column name that is not found.
        /// </summary>
        private void ApplyOptionsToUi() {
            var hideExec = OptionsSettings.GetHideExecutionColumns();
            foreach (var colName in new[] { "colAct", "colGP" }) {
                if (_grid.Columns[colName] is DataGridViewColumn col) col.Visible = !hideExec;
            }
        }

        /// <summary>
        /// Every column binds to an EstimateRow property through DataPropertyName. The amount
        /// format rounds to whole yen with thousands separators, so 1234567.4 shows as ¥1,234,567.
        /// </summary>
        private void BuildColumns() {
            _grid.Columns.AddRange(new DataGridViewColumn[] {
                new DataGridViewTextBoxColumn { Name = "colMark", HeaderText = "編集中", DataPropertyName = "CurrentMark", Width = 56, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = new Font("Yu Gothic UI", 11f, FontStyle.Bold), ForeColor = Color.OrangeRed } },
                new DataGridViewTextBoxColumn { Name = "colEid", HeaderText = "見積ID", DataPropertyName = "EstimateId", Width = 90, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } },
                new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "件名", DataPropertyName = "Name", FillWeight = 240, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill },
                new DataGridViewTextBoxColumn { Name = "colInUse", HeaderText = "使用中", DataPropertyName = "InUseBy", Width = 100, DefaultCellStyle = { ForeColor = Color.FromArgb(0xbe, 0x1e, 0x1e) } },
                new DataGridViewTextBoxColumn { Name = "colDate", HeaderText = "発行日", DataPropertyName = "IssueDate", Width = 90, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } },
                new DataGridViewTextBoxColumn { Name = "colCust", HeaderText = "宛名", DataPropertyName = "CustomerName", FillWeight = 170, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill },
                new DataGridViewTextBoxColumn { Name = "colEst", HeaderText = "見積金額", DataPropertyName = "EstimateAmount", Width = 88, DefaultCellStyle = { Format = "¥#,##0", Alignment = DataGridViewContentAlignment.MiddleRight } },
                new DataGridViewTextBoxColumn { Name = "colAct", HeaderText = "実行金額", DataPropertyName = "ActualAmount", Width = 88, DefaultCellStyle = { Format = "¥#,##0", Alignment = DataGridViewContentAlignment.MiddleRight } },
                new DataGridViewTextBoxColumn { Name = "colGP", HeaderText = "粗利額", DataPropertyName = "GrossProfit", Width = 88, DefaultCellStyle = { Format = "¥#,##0", Alignment = DataGridViewContentAlignment.MiddleRight } },
            });
        }

        private void HighlightCurrentRow() {
            _currentRowFont ??= new Font(_grid.Font, FontStyle.Bold);
            // The loop is bounded by both counts, so a grid with fewer rows than the list is never
            // indexed past its end. Every row whose Id matches the editing id is painted.
            for (var i = 0; i < _rows.Count && i < _grid.Rows.Count; i++) {
                if (_rows[i].Id != _currentEditingId) continue;
                _grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(0xff, 0xfa, 0xcd);
                _grid.Rows[i].DefaultCellStyle.Font = _currentRowFont;
            }
        }

        /// <summary>
        /// Reads all nodes, their aggregates, all customers and the current locks, then rebuilds
        /// the rows. The row whose Id equals preferredId becomes current; if no row matches or no
        /// id is given, the first row does.
        /// </summary>
        private void Reload(long? preferredId = null) {
            var nodes = _repo.GetAll();
            var aggs = NodeAggregator.Compute(nodes);
            var customers = _custRepo.GetAll().ToDictionary(c => c.Id, c => c);
            var locks = LockService.GetEstimateLocks();
            _rows.Clear();
            // Only root nodes become rows, in ascending Id order, independent of the order GetAll
            // returns.
            foreach (var e in nodes.Where(n => n.ParentId == null).OrderBy(n => n.Id)) {
                var a = aggs.GetValueOrDefault(e.Id);
                // Joins the customer name and honorific with a space. The cell stays empty when
                // the estimate has no customer or the customer id is not in the dictionary.
                var custName = e.CustomerId is { } customerId && customers.TryGetValue(customerId, out var c) ? $"{c.Name} {c.Honorific}" : string.Empty;
                _rows.Add(new EstimateRow {
                    Id = e.Id,
                    EstimateId = e.EstimateId ?? string.Empty,
                    CurrentMark = e.Id == _currentEditingId ? "▶" : string.Empty,
                    InUseBy = locks.TryGetValue(e.Id, out var info) && !info.IsMine ? info.Owner : string.Empty,
                    Name = e.Name,
                    IssueDate = e.IssueDate ?? string.Empty,
                    CustomerName = custName,
                    EstimateAmount = a.EstimateAmount,
                    ActualAmount = a.ActualAmount,
                    GrossProfit = a.GrossProfit,
                });
            }
            HighlightCurrentRow();
            if (_rows.Count > 0) {
                var idx = 0;
                if (preferredId != null) {
                    for (var i = 0; i < _rows.Count; i++) if (_rows[i].Id == preferredId.Value) { idx = i; break; }
                }
                // Setting CurrentCell moves the selection to that row.
                _grid.CurrentCell = _grid.Rows[idx].Cells[0];
            }
        }

        /// <summary>選択中の見積。選ばれていなければ知らせて null。</summary>
        private EstimateRow? CurrentRow() {
            // Shows the prompt and returns null when no row is current. Callers simply return on
            // null.
            if (_grid.CurrentRow?.DataBoundItem is EstimateRow r) return r;
            CenteredMessage.Show("見積を選択してください。", "見積の選択", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        private void OpenSelected() {
            if (CurrentRow() is not { } r) return;
            // Uses the lock owner captured at the last Reload rather than querying the lock again.
            if (r.InUseBy.Length > 0) {
                CenteredMessage.Show($"この見積は他の人が使用中のため開けません。\n\n使用者: {r.InUseBy}\n\n相手が見積を閉じると開けるようになります。\n\n誰も開いていないはずなのにこの表示が出るときは、\nツールバーの「使用中を解除」で印を外してください。", "使用中", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SelectedEstimateId = r.Id;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void NewEstimate() {
            using var dlg = new NewEstimateDialog();
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Builds a new root at level 1 with today's date as yyyy-MM-dd and the default tax
            // rate. Reload(n.Id) expects Insert to have filled in n.Id so the new row gets
            // selected.
            var n = new EstimateNode { ParentId = null, Level = 1, Name = dlg.EstimateName, EstimateId = dlg.EstimateId, IssueDate = DateTime.Today.ToString("yyyy-MM-dd"), TaxRate = OptionsSettings.GetDefaultTaxRate(), IsHierarchy = true };
            _repo.Insert(n);
            Reload(n.Id);
        }

        private void DuplicateEstimate() {
            if (CurrentRow() is not { } row) return;
            // Prefixes the estimate ID when there is one, separated by two spaces; for example,
            // "A-01" and "Works" give "A-01  Works".
            var sourceLabel = string.IsNullOrEmpty(row.EstimateId) ? row.Name : $"{row.EstimateId}  {row.Name}";
            using var dlg = new NewEstimateDialog(row.Name, title: "見積の複製", okText: "複製", description: $"複製元: {sourceLabel}");
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // A blank or whitespace-only name from the dialog falls back to the source estimate's
            // name.
            var newName = string.IsNullOrWhiteSpace(dlg.EstimateName) ? row.Name : dlg.EstimateName;
            var newEid = dlg.EstimateId;
            try {
                // The duplication runs inside the progress dialog. The id it returns is used to
                // select the copy; any exception ends in an error message and leaves the list
                // unchanged.
                var newId = ProgressDialog.Run(
                    this,
                    "見積を複製しています...",
                    () => EstimateService.DuplicateEstimate(_repo, row.Id, newName, newEid));
                Reload(newId);
            } catch (Exception ex) {
                MessageBox.Show($"複製失敗: {ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>強制終了等で印が残ったとき、
        /// この PC で残した印も含め手動で外す。</summary>
        private void ReleaseInUseMark() {
            if (CurrentRow() is not { } r) return;
            // Queries the lock fresh instead of trusting InUseBy, so a mark this user left behind
            // can also be found and removed.
            var info = LockService.PeekEstimate(r.Id);
            if (info is null) {
                CenteredMessage.Show($"「{r.Name}」に使用中の印は付いていません。そのまま開けます。", "使用中を解除", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var sb = new StringBuilder();
            sb.Append(info.IsSameComputer
                ? "このパソコンで前に開いたときの印が残っています。\nアプリが強制終了したときなどに起こります。"
                : "この見積は他の人が使用中です。\n相手が本当に編集している場合、印を外して 2 人で同時に編集すると、\n後から保存した方の内容で上書きされます。");
            sb.Append("\n\n");
            sb.Append($"見積: {r.Name}\n");
            sb.Append($"使用者: {info.Owner}\n");
            sb.Append($"印が付いた時刻: {info.AcquiredAtUtc.ToLocalTime():yyyy/MM/dd HH:mm}\n");
            // Idle minutes are truncated by the int cast, so 5.9 minutes idle shows as 5.
            sb.Append($"最後の動き: {info.HeartbeatAtUtc.ToLocalTime():yyyy/MM/dd HH:mm} ({(int)info.Idle.TotalMinutes} 分前)\n\n");
            sb.Append("使用中の印を外しますか?");
            // Uses a question icon for a leftover mark from this computer and a warning icon for
            // another person's lock. Any answer but Yes leaves the lock untouched.
            if (CenteredMessage.Show(sb.ToString(), "使用中を解除", MessageBoxButtons.YesNo, info.IsSameComputer ? MessageBoxIcon.Question : MessageBoxIcon.Warning) != DialogResult.Yes) return;
            if (!LockService.ForceReleaseEstimate(r.Id)) { CenteredMessage.Show("使用中の印を外せませんでした。", "使用中を解除", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Reloads before the confirmation so the grid no longer shows the owner when the
            // message appears.
            Reload(r.Id);
            CenteredMessage.Show($"「{r.Name}」の使用中を解除しました。", "使用中を解除", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// この見積を別のデータベースへコピーする。コピーであって移動ではない ─ 元
        /// の見積はそのまま残り、コピー先には新しい見積として追加される。
        /// </summary>
        private void CopyToOtherDatabase() {
            if (CurrentRow() is not { } row) return;
            using var picker = new DatabaseCopyTargetDialog(row.Name);
            if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedPath is not { } target) return;
            var label = string.IsNullOrEmpty(row.EstimateId) ? row.Name : $"{row.EstimateId}  {row.Name}";
            if (CenteredMessage.Show($"次の見積をコピーします。\n\n{label}\n\nコピー先:\n{target}\n\n" +
                "コピー先には新しい見積として追加します。\nコピー先の既存の見積と、この見積はそのまま残ります。",
                "他のデータベースへコピー", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            try {
                // The inner finally restores the cursor before any success or failure message is
                // shown, including when CopyTo throws.
                Cursor.Current = Cursors.WaitCursor;
                EstimateCopyOutcome outcome;
                try {
                    outcome = EstimateCopyService.CopyTo(row.Id, target);
                } finally {
                    Cursor.Current = Cursors.Default;
                }
                var lines = new List<string> {
                    "コピーしました。",
                    "",
                    $"見積: {outcome.EstimateName}",
                    $"見積ID: {(string.IsNullOrEmpty(outcome.EstimateId) ? "(なし)" : outcome.EstimateId)}" +
                        (outcome.EstimateIdChanged ? $"  ← コピー先に {outcome.SourceEstimateId} があったため付け替えました" : ""),
                    $"行数: {outcome.NodeCount:N0}",
                    $"コピー先: {outcome.TargetPath}",
                };
                if (outcome.CustomerAttached) lines.Add("宛名の顧客もコピー先に用意しました。");
                CenteredMessage.Show(string.Join("\n", lines), "コピー完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                // Any failure, including one from building the summary, is turned into text by
                // DescribeFailure.
                CenteredMessage.Show("コピーできませんでした。\n\n" + EstimateCopyService.DescribeFailure(ex), "コピー失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EditCover() {
            if (CurrentRow() is not { } row) return;
            // Blocks editing when another user holds the estimate, using the owner captured at the
            // last Reload.
            if (row.InUseBy.Length > 0) {
                CenteredMessage.Show($"この見積は他の人が使用中のため編集できません。\n\n使用者: {row.InUseBy}\n\n相手が見積を閉じると編集できるようになります。\n\n誰も開いていないはずなのにこの表示が出るときは、\nツールバーの「使用中を解除」で印を外してください。", "使用中", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Fetches the root fresh from the repository. If it has been deleted since the last
            // Reload, the user is told and the list is reloaded so the stale row disappears.
            var node = _repo.GetRoots().FirstOrDefault(n => n.Id == row.Id);
            if (node is null) { CenteredMessage.Show("この見積は見つかりませんでした。", "情報", MessageBoxButtons.OK, MessageBoxIcon.Information); Reload(); return; }
            // Passes EditCustomerMaster as a callback, so the cover form can open customer master
            // editing and receive the refreshed customer list.
            using var dlg = new EstimateCoverForm(node, _custRepo.GetAll(), EditCustomerMaster, false);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result is null) return;
            try {
                _repo.Update(dlg.Result);
                Reload(row.Id);
            } catch (Exception ex) {
                MessageBox.Show($"保存失敗: {ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens master editing only while holding the master lock, and the finally releases it
        /// even if the dialog throws. On both paths the caller gets a freshly read customer list.
        /// When the lock is refused, the lock info is assumed to be set so the current owner can be
        /// named.
        /// </summary>
        internal static List<Customer> EditCustomerMaster(IWin32Window? owner) {
            if (!LockService.TryAcquire(LockService.MasterResource, out var info)) {
                CenteredMessage.Show($"マスタは他の人が編集中のため開けません。\n\n使用者: {info!.Describe()}\n\n相手がマスタ管理を閉じると開けるようになります。", "使用中", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return new CustomerRepository().GetAll();
            }
            try {
                using var dlg = new MasterForm();
                dlg.ShowDialog(owner);
            } finally {
                LockService.Release(LockService.MasterResource);
            }
            return new CustomerRepository().GetAll();
        }

        private void DeleteEstimate() {
            if (CurrentRow() is not { } row) return;
            if (row.InUseBy.Length > 0) {
                CenteredMessage.Show($"この見積は他の人が使用中のため削除できません。\n\n使用者: {row.InUseBy}\n\n相手が見積を閉じると削除できるようになります。\n\n誰も開いていないはずなのにこの表示が出るときは、\nツールバーの「使用中を解除」で印を外してください。", "使用中", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The default button is Cancel, so pressing Enter on this prompt does not delete.
            if (MessageBox.Show($"見積「{row.Name}」と配下すべて（工種/種別/細目/明細）を削除します。\nこの操作は取り消せません。よろしいですか？", "削除確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            // Reload without an id selects the first remaining row after the deletion.
            try { _repo.Delete(row.Id); Reload(); }
            catch (Exception ex) { MessageBox.Show($"削除失敗: {ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }

    /// <summary>アプリの入口。</summary>
    internal static class Program {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Licensing is set up, the database is opened and samples are seeded, in that order,
            // before any window is created.
            LicenseService.Initialize(args);
            Database.Open(Database.DefaultPath);
            SampleEstimateSeeder.ImportIfEmpty();
            // A Windows Forms timer ticks on the UI thread and only while Application.Run is
            // pumping messages. It sends the lock heartbeat once per 60,000 ms, which is one
            // minute.
            using var heartbeat = new Timer { Interval = 60_000 };
            heartbeat.Tick += (_, _) => LockService.Heartbeat();
            heartbeat.Start();
            try {
                Application.Run(new MainForm());
            } finally {
                // Runs even when the main form throws, so locks this process holds are released on
                // exit.
                LockService.ReleaseAll();
            }
        }
    }
}
