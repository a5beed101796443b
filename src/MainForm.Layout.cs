/*
 * Builds the main window's docking panels and ribbon, and handles adding, opening and deleting
 * hierarchy nodes in the estimate tree. BuildDocking wires the docking manager and creates the
 * three add-from pages, and PlaceDefaultLayout stacks them hidden on the right edge.
 * RestoreDockingLayout replaces that layout with the stored XML at startup, and SaveDockingLayout
 * writes it back. Sizing and tab layout share the flags _dockSizeDecided and
 * _autoHiddenTabLayoutQueued and the remembered _dockedWidth and _dockedHeight, and several steps
 * run later through BeginInvoke. The ribbon tabs are built by factory methods that bind buttons to
 * actions, and the palette choice is stored through OptionsSettings.
 */
using System.Drawing;
using System.Text;
using EstimationHelper.Data;
using EstimationHelper.Models;
using EstimationHelper.Licensing;
using Krypton.Docking;
using Krypton.Navigator;
using Krypton.Ribbon;
using Krypton.Toolkit;
using Krypton.Workspace;

namespace EstimationHelper;

/// <summary>
/// 全体の形（レイアウト・作り）を担当するファイルです。
/// 画面に「こう並ぶ」という決まりや、パネルの配置はここにあります。
/// </summary>
public partial class MainForm : KryptonForm
{
    /// <summary>
    /// Creates a parentless level-1 hierarchy node and stores it. It then reloads the tree on that
    /// node and opens it in the grid. Both calls use node.Id as read after _repo.Insert.
    /// </summary>
    private void InsertRoot()
    {
        var node = new EstimateNode
        {
            ParentId = null,
            Level = 1,
            Name = "新規見積",
            IsHierarchy = true,
        };
        _repo.Insert(node);
        ReloadTree(node.Id);
        DescendIntoNode(node.Id);
    }

    /// <summary>
    /// Reads from the cached _allNodes, so it must run after ReloadTree has refreshed that cache;
    /// an id not in the cache leaves the grid unchanged.
    /// </summary>
    private void DescendIntoNode(long nodeId)
    {
        var node = _allNodes.FirstOrDefault(x => x.Id == nodeId);
        if (node is null) return;

        _selectedNodeId = node.Id;

        // While the binding list is cleared and refilled, this flag tells the grid handlers to
        // ignore the rebuild; it is lowered once the list is complete.
        _suppressGridEvents = true;
        _childBinding.Clear();

        // Direct children only, ordered by SortOrder with ties broken by Id so equal sort values
        // still keep a fixed order.
        foreach (var c in _allNodes
            .Where(x => x.ParentId == node.Id)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Id))
        {
            _childBinding.Add(c);
        }
        // An empty entry row is appended only below MaxLevel, so a node at the deepest level shows
        // just its existing children and cannot take new ones here.
        if (node.Level < EstimateIntegrity.MaxLevel)
            _childBinding.Add(MakePlaceholder(node));

        _suppressGridEvents = false;

        UpdateSummary(node);
        _statusLabel.Text = $"新規階層 {LabelWithLevel(node)} — 下階層の明細を入力してください";
        // Focus is posted rather than set now, so it runs after the grid has processed the
        // rebinding and the placeholder cell exists.
        BeginInvoke(new Action(FocusPlaceholderNameCell));
    }

    /// <summary>
    /// Deletes a hierarchy node and its whole subtree, but only after passing several guards. The
    /// selection must be a node, the node must not be the level-1 root, and it must not be a
    /// subtotal or leaf row. The confirmation dialog defaults to Cancel.
    /// </summary>
    private void DeleteSelectedNode()
    {
        if (_tree.SelectedNode?.Tag is not EstimateNode node)
        {
            MessageBox.Show("削除する階層をツリーで選択してください。", "選択なし", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (node.Level == 1)
        {
            MessageBox.Show(
                "見積ルート自体はここから削除できません。\n見積全体を削除するには、メニュー「見積」→「現在の見積を削除」を使用してください。",
                "対象外", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (node.IsSubtotal || node.IsLeaf)
        {
            MessageBox.Show(
                "この操作は階層行のみで有効です。\n明細行や小計行はグリッドの「行削除」ボタンを使用してください。",
                "階層以外は削除不可",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        // LevelNames is indexed by the node's Level, so each level needs an entry there.
        var ans = MessageBox.Show(
            $"[{LevelNames[node.Level]}] {node.Name} と、その配下すべてを削除します。よろしいですか？",
            "削除確認",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (ans != DialogResult.OK) return;
        _repo.Delete(node.Id);
        // Reloading at the parent id moves the selection to the level above the removed node.
        ReloadTree(node.ParentId);
    }

    #region パネルの配置

    /// <summary>
    /// ドック一式を作る。パネルは3枚（マスタ・見積・積算ヘルパーから追加）。
    /// </summary>
    private void BuildDocking()
    {
        // ドックが作る操作ボタンを、メニュー・ツリーと同じ日本語にする。
        ApplyJapaneseDockingStrings();

        // The split container goes into the dock host before ManageControl hands that host to the
        // docking manager.
        _dockHost.Controls.Add(_split);
        // Each new auto-hidden tab strip has its end insets removed, and a tab-size pass is
        // queued, because the strip has not been laid out yet.
        _docking.AutoHiddenGroupAdding += (_, e) =>
        {
            TightenAutoHiddenTabs(e.AutoHiddenGroupControl);
            QueueAutoHiddenTabLayout();
        };
        _docking.AutoHiddenGroupRemoved += (_, _) => QueueAutoHiddenTabLayout();
        // パネルを隠すときに、そのときの大きさを覚える。
        _docking.PageAutoHiddenRequest += (_, _) => RememberDockedSize();
        // The name "Main" must match the one PlaceDefaultLayout passes to AddDockspace.
        _docking.ManageControl("Main", _dockHost);
        _docking.ManageFloating(this);

        // The pages are created only after the manager controls the host, because
        // PlaceDefaultLayout adds them right away.
        _pageMaster = BuildMasterPage();
        _pageEstimateRef = BuildEstimateRefPage();
        _pageMeasure = BuildMeasurePage();

        PlaceDefaultLayout();
    }

    /// <summary>
    /// Returns a fresh array on each read, and its entries are null until BuildDocking has run.
    /// </summary>
    private KryptonPage[] DockPages => [_pageMaster, _pageEstimateRef, _pageMeasure];

    /// <summary>
    /// 3枚を右端の1つの置き場所にまとめて置き、隠しておく。
    /// </summary>
    private void PlaceDefaultLayout()
    {
        var pages = DockPages;
        // All three pages share one dockspace on the right and start hidden, so none appears until
        // the user opens it.
        _docking.AddDockspace("Main", DockingEdge.Right, pages);
        _docking.HidePages(pages);
    }

    /// <summary>
    /// パネルの配置を既定に戻す。
    /// </summary>
    private void ResetDockingLayout()
    {
        // Removes the pages and lets PlaceDefaultLayout add the same three page objects back in
        // the default place.
        var pages = DockPages;
        _docking.RemovePages(pages, false);

        PlaceDefaultLayout();
        // Clearing the flag lets ApplyInitialDockSize below apply the initial width again.
        _dockSizeDecided = false;

        // Clearing the stored layout keeps the next start from restoring the old arrangement; if
        // that fails, the error only goes to the status bar.
        try { OptionsSettings.SetDockingLayout(null); }
        catch (Exception ex) { _statusLabel.Text = $"配置を消せませんでした: {ex.Message}"; }

        // In the trial the measure page is hidden first, and CanShowPage keeps the loop below from
        // showing it again.
        HideTrialOnlyPages();

        foreach (var page in pages)
        {
            if (!_docking.IsPageShowing(page) && CanShowPage(page))
                _docking.ShowPage(page);
        }
        ApplyInitialDockSize();

        // Brings the master page to the front of the cell it shares with the others.
        if (_pageMaster is not null && _docking.IsPageShowing(_pageMaster))
        {
            var cell = _docking.DockingCellForPage(_pageMaster.UniqueName);
            if (cell is not null) cell.SelectedPage = _pageMaster;
        }

        _statusLabel.Text = "パネルの配置を戻しました (右端に3枚まとめました)。";
    }

    /// <summary>積算ヘルパーから追加は有償版の機能。試用版では出さない。</summary>
    private bool CanShowPage(KryptonPage page)
        => !(LicenseService.IsTrial && ReferenceEquals(page, _pageMeasure));

    /// <summary>
    /// ドックに置いたページを、ほかのパネルがいるセルへ移して1つにまとめる。
    /// </summary>
    private void JoinOtherPanes(KryptonPage page)
    {
        // Only a docked page is merged; floating or auto-hidden pages keep their place.
        if (_docking.FindPageLocation(page) != DockingLocation.Docked) return;

        var cell = _docking.DockingCellForPage(page.UniqueName);
        if (cell is null) return;

        // Only the first other docked page with a cell decides the target. If that page already
        // shares the cell, nothing moves. Otherwise the page is moved out of its own cell into
        // that one. For example, a newly docked measure page in its own cell joins the master
        // page's cell.
        foreach (var other in DockPages)
        {
            if (ReferenceEquals(other, page)) continue;
            if (_docking.FindPageLocation(other) != DockingLocation.Docked) continue;

            var otherCell = _docking.DockingCellForPage(other.UniqueName);
            if (otherCell is null) continue;
            if (ReferenceEquals(cell, otherCell)) return;

            cell.Pages.Remove(page);
            otherCell.Pages.Add(page);
            return;
        }
    }

    /// <summary>
    /// Runs once per decision. The flag is set before the dockspace lookup, so later calls do
    /// nothing until ResetDockingLayout clears it. Side docks get InitialDockWidth and top or
    /// bottom docks get a height of 300.
    /// </summary>
    private void ApplyInitialDockSize()
    {
        if (_dockSizeDecided) return;
        _dockSizeDecided = true;

        var dockspace = FindDockspace(_dockHost);
        if (dockspace is null) return;

        if (dockspace.Dock is DockStyle.Left or DockStyle.Right)
            dockspace.Width = InitialDockWidth;
        else if (dockspace.Dock is DockStyle.Top or DockStyle.Bottom)
            dockspace.Height = 300;
    }

    #endregion

    #region つまみのきわに光らせる証を、形に合わせて太めに作る

    /// <summary>
    /// つまみの並びの両端の余白をなくす。
    /// </summary>
    private static void TightenAutoHiddenTabs(KryptonAutoHiddenGroup? group)
    {
        // Accepts null because the event may supply no group control.
        if (group is null) return;
        group.Bar.BarFirstItemInset = 0;
        group.Bar.BarLastItemInset = 0;
    }

    /// <summary>
    /// つまみを、パネルに合わせて同じ太さ・長さにそろえる。
    /// </summary>
    private void EqualiseAutoHiddenTabs()
    {
        // Gives each auto-hidden tab a square minimum of AutoHiddenTabThickness, then lays the
        // strips out. It then lengthens the tabs to fill the strip: a 600-pixel-tall right-edge
        // group with 3 visible pages gives a length of 200. The largest such length across groups
        // is used for every tab.
        var tabbed = DockingElements<KryptonDockingAutoHiddenGroup>(_docking).ToList();
        if (tabbed.Count == 0) return;

        foreach (var info in tabbed)
        {
            var bar = info.AutoHiddenGroupControl.Bar;
            bar.ItemSizing = BarItemSizing.SameWidthAndHeight;
            bar.ItemMinimumSize = new Size(AutoHiddenTabThickness, AutoHiddenTabThickness);
            info.AutoHiddenGroupControl.PerformLayout();
        }
        _dockHost.PerformLayout();

        // つまみがパネルに合わせて広げられる長さ
        var paneSize = 0;
        foreach (var info in tabbed)
        {
            var pages = info.VisiblePages().Length;
            if (pages > 0)
                paneSize = Math.Max(paneSize, (info.Edge is DockingEdge.Left or DockingEdge.Right
                    ? info.AutoHiddenGroupControl.Height : info.AutoHiddenGroupControl.Width) / pages);
        }
        if (paneSize <= 0) return;

        foreach (var info in tabbed)
            info.AutoHiddenGroupControl.Bar.ItemMinimumSize = new Size(paneSize, AutoHiddenTabThickness);

        // When the length changed, the layout may move again, so another pass is queued; passes
        // stop once the computed length repeats.
        if (paneSize == _autoHiddenTabLength) return;
        _autoHiddenTabLength = paneSize;
        QueueAutoHiddenTabLayout();
    }

    /// <summary>
    /// Walks the docking tree depth-first and stops descending at a match, so a T nested inside
    /// another T is not returned.
    /// </summary>
    private static IEnumerable<T> DockingElements<T>(IDockingElement element) where T : class
    {
        if (element is T match)
        {
            yield return match;
            yield break;
        }
        for (var i = 0; i < element.Count; i++)
            if (element[i] is { } child)
                foreach (var found in DockingElements<T>(child))
                    yield return found;
    }

    /// <summary>
    /// Several requests in a row are merged into one posted call. BeginInvoke needs a window
    /// handle, so nothing is queued before the handle exists.
    /// </summary>
    private void QueueAutoHiddenTabLayout()
    {
        if (_autoHiddenTabLayoutQueued || !IsHandleCreated) return;
        _autoHiddenTabLayoutQueued = true;
        BeginInvoke(() =>
        {
            // The flag is lowered before the pass runs, so EqualiseAutoHiddenTabs can queue a
            // follow-up itself.
            _autoHiddenTabLayoutQueued = false;
            EqualiseAutoHiddenTabs();
        });
    }

    #endregion

    #region パネルの大きさを覚える

    /// <summary>
    /// パネルを隠すときに、そのときの箱の大きさを覚える。
    /// </summary>
    private void RememberDockedSize()
    {
        // Only the dimension that matches the dock edge is updated; the other keeps its earlier
        // value.
        var dockspace = FindDockspace(_dockHost);
        if (dockspace is not null)
        {
            if (dockspace.Dock is DockStyle.Left or DockStyle.Right)
                _dockedWidth = dockspace.Width;
            else if (dockspace.Dock is DockStyle.Top or DockStyle.Bottom)
                _dockedHeight = dockspace.Height;
        }

        // 押して開いたときの大きさ
        foreach (var page in DockPages)
            if (page is not null)
                page.AutoHiddenSlideSize = new Size(_dockedWidth, _dockedHeight);
    }

    /// <summary>
    /// Depth-first search that returns the first dockspace found below the given control, or null
    /// when there is none.
    /// </summary>
    private static KryptonDockspace? FindDockspace(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            if (c is KryptonDockspace dockspace) return dockspace;
            if (FindDockspace(c) is { } found) return found;
        }
        return null;
    }

    #endregion

    #region 追加パネル

    private KryptonPage BuildMasterPage()
    {
        _viewMaster = new MasterPickerView();
        // The true argument is passed unchanged to InsertPickedFromMaster. Closing only hides the
        // page, so the same page can be shown again later.
        _viewMaster.PickRequested += () => InsertPickedFromMaster(true);
        _viewMaster.CloseRequested += () => _docking.HidePage(_pageMaster);

        return NewPage(PageNameMaster, "マスタから追加", PageNameMaster, _viewMaster);
    }

    private KryptonPage BuildEstimateRefPage()
    {
        _viewEstimateRef = new EstimateReferenceView(_repo);
        _viewEstimateRef.PasteRequested += PasteFromEstimateReference;
        _viewEstimateRef.CloseRequested += () => _docking.HidePage(_pageEstimateRef);
        // 表示されたら、いま開いている見積を渡す
        _viewEstimateRef.VisibleChanged += (_, _) =>
        {
            // The estimate id is passed each time the view becomes visible, so it uses whichever
            // estimate is open at that moment.
            if (_viewEstimateRef.Visible) _viewEstimateRef.SetCurrentEstimate(_currentEstimateId);
        };

        return NewPage(PageNameEstimateRef, "見積から追加", "new_estimate", _viewEstimateRef);
    }

    private KryptonPage BuildMeasurePage()
    {
        _viewMeasure = new MeasureImportView();
        _viewMeasure.PasteRequested += PasteFromMeasureHelper;
        _viewMeasure.CloseRequested += () => _docking.HidePage(_pageMeasure);
        _viewMeasure.OptionsChanged += SyncAddTab;

        return NewPage(PageNameMeasure, "積算ヘルパーから追加", PageNameMaster, _viewMeasure);
    }

    /// <summary>
    /// The same title fills all three page texts. The content control is the page's only child, and
    /// FocusPageContent relies on that.
    /// </summary>
    private static KryptonPage NewPage(string uniqueName, string title, string icon, Control content)
    {
        return new KryptonPage
        {
            UniqueName = uniqueName,
            Text = title,
            TextTitle = title,
            TextDescription = title,
            ImageSmall = (Bitmap)ToolbarIcons.LoadRibbon(icon, 16),
            Controls = { content },
        };
    }

    /// <summary>
    /// パネルを開いて前面に出し、内容の先頭へフォーカスを置く。
    /// </summary>
    private void ShowDockPage(KryptonPage page)
    {
        // もう開いていれば開き直さない。
        if (!_docking.IsPageShowing(page))
            _docking.ShowPage(page);
        // If the page has no location after being shown, it is asked to dock so it does not stay
        // unplaced.
        if (_docking.FindPageLocation(page) == DockingLocation.None)
            _docking.MakeDockedRequest(page.UniqueName);

        ApplyInitialDockSize();
        // Merging happens before selection so that SelectedPage is set on the cell the page ends
        // up in.
        JoinOtherPanes(page);

        // 押したページを前面に出す
        if (_docking.IsPageShowing(page))
        {
            var cell = _docking.DockingCellForPage(page.UniqueName);
            if (cell is not null) cell.SelectedPage = page;
        }

        FocusPageContent(page);
    }

    /// <summary>
    /// Controls[0] is the view that NewPage placed on the page.
    /// </summary>
    private static void FocusPageContent(KryptonPage page)
    {
        // 内容の先頭コントロールへフォーカスを移す
        if (page.Controls.Count > 0) page.Controls[0].Focus();
    }

    #endregion

    #region パネルの配置を取っておく

    /// <summary>
    /// 前回終了時のパネルの配置を戻す。取っておきが無いか壊れていれば、既定の配置のまま開く。
    /// </summary>
    private void RestoreDockingLayout()
    {
        // When the stored text is empty or rejected, the default layout stays in place. Non-empty
        // rejected text is also erased, and trial hiding still applies.
        var xml = OptionsSettings.GetDockingLayout();
        if (string.IsNullOrWhiteSpace(xml) || LayoutLooksBroken(xml))
        {
            if (!string.IsNullOrWhiteSpace(xml)) OptionsSettings.SetDockingLayout(null);
            HideTrialOnlyPages();
            return;
        }

        // ここでは大きさを決めない。LoadConfigFromStream がパネルの大きさを戻す。
        _dockSizeDecided = true;

        try
        {
            // The stored string is turned back into UTF-8 bytes for the stream-based loader.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
            _docking.LoadConfigFromStream(stream);
        }
        catch (Exception)
        {
            // 壊れた取っておきは捨てる
            OptionsSettings.SetDockingLayout(null);
        }

        // After loading, trial pages are hidden again. The restored size is recorded as the
        // slide-out size, and the tab lengths are recomputed for the restored strips.
        HideTrialOnlyPages();
        RememberDockedSize();
        EqualiseAutoHiddenTabs();
    }

    private void HideTrialOnlyPages()
    {
        if (LicenseService.IsTrial && _pageMeasure is not null)
            _docking.HidePage(_pageMeasure);
    }

    /// <summary>
    /// 同じページがいくつも表示されている取っておきは、壊れているとみなす。
    /// </summary>
    private static bool LayoutLooksBroken(string xml)
    {
        try
        {
            var seen = new HashSet<string>();
            // The text can begin with a byte-order mark from the UTF-8 round trip, which
            // XDocument.Parse would reject. The check looks at every KP element and counts only
            // those whose V attribute is "True". For example, two such KP elements with UN="A"
            // make the layout count as broken.
            foreach (var page in System.Xml.Linq.XDocument.Parse(xml.TrimStart('\uFEFF')).Descendants("KP"))
            {
                if ((string?)page.Attribute("V") != "True") continue; // 中身を持たない写し
                var name = (string?)page.Attribute("UN");
                if (name is not null && name.Length > 0 && !seen.Add(name)) return true;
            }
            return false;
        }
        catch (System.Xml.XmlException)
        {
            // Text that is not valid XML counts as broken too, so the caller erases it.
            return true;
        }
    }

    private void SaveDockingLayout()
    {
        try
        {
            using var stream = new MemoryStream();
            // The manager writes its XML in UTF-8, and the bytes are stored as a string that
            // RestoreDockingLayout later re-encodes.
            _docking.SaveConfigToStream(stream, Encoding.UTF8);
            OptionsSettings.SetDockingLayout(Encoding.UTF8.GetString(stream.ToArray()));
        }
        catch (Exception)
        {
            // 保存できなくてもアプリは落とさない（次の起動で既定の並びに戻るだけ）
        }
    }

    #endregion

    #region ドックの日本語

    /// <summary>
    /// ドックのメニューの文言を日本語にする。
    /// </summary>
    private void ApplyJapaneseDockingStrings()
    {
        // The manager's shared Strings object is changed in place, before any page exists, so
        // every dock menu shows these texts.
        var strings = _docking.Strings;
        strings.TextClose = "閉じる";
        strings.TextCloseAllButThis = "これ以外を閉じる";
        strings.TextAutoHide = "自動的に隠す";
        strings.TextHide = "隠す";
        strings.TextDock = "貼り付ける";
        strings.TextFloat = "切り離す";
        strings.TextTabbedDocument = "タブにまとめる";
        strings.TextWindowLocation = "パネルの場所";
    }

    #endregion

    /// <summary>
    /// A new array is built on each read. Each entry pairs a key with a title and the action it
    /// runs, and F5 reloads at the current _selectedNodeId just like the ribbon's reload button.
    /// </summary>
    private (Keys Shortcut, string Title, Action Action)[] MenuShortcuts => new (Keys, string, Action)[]
    {
        (Keys.Control | Keys.O, "見積を選択", OpenEstimateSelector),
        (Keys.Control | Keys.N, "新規見積", CreateNewEstimate),
        (Keys.Control | Keys.E, "表紙情報を編集", OpenCoverEditor),
        (Keys.Control | Keys.P, "印刷プレビュー", ShowPrintPreview),
        (Keys.Control | Keys.H, "検索と置換", OpenFindReplace),
        (Keys.F1, "操作説明書を開く", OpenUserManual),
        (Keys.F3, "マスタから追加", AddChildFromMaster),
        (Keys.F4, "見積から追加", InsertFromEstimateReference),
        (Keys.F5, "再読込", () => ReloadTree(_selectedNodeId)),
        (Keys.F6, "積算ヘルパーから追加", InsertFromMeasureHelper),
        (Keys.Alt | Keys.Up, "上へ移動", () => MoveSelectedRow(-1)),
        (Keys.Alt | Keys.Down, "下へ移動", () => MoveSelectedRow(1)),
    };

    private void BuildRibbon()
    {
        // Krypton is initialised before the palette is applied. Passing save: false keeps startup
        // from rewriting the stored choice.
        KryptonSetup.Initialize();
        ApplyRibbonPalette(SavedPalette(), save: false);

        _ribbon.RibbonFileAppButton.AppButtonVisible = false;
        _ribbon.RibbonFileAppButton.FormCloseBoxVisible = true;
        _ribbon.QATLocation = QATLocation.Hidden;
        _ribbon.AllowMinimizedChange = true;
        _ribbon.ShowMinimizeButton = true;

        _ribbon.RibbonTabs.AddRange(new[]
        {
            HomeTab(),
            EditTab(),
            AddTab(),
            OutputTab(),
            ToolTab(),
            HelpTab(),
        });
        // Tabs appear in the order added, and the first one, Home, starts selected.
        _ribbon.SelectedTab = _ribbon.RibbonTabs[0];
    }

    #region ホーム（見積・行）

    private KryptonRibbonTab HomeTab()
    {
        var tab = new KryptonRibbonTab { Text = "ホーム" };

        tab.Groups.Add(Group("見積",
            Button("新規見積", "new_estimate", CreateNewEstimate),
            Button("見積を選択", "select_estimate", OpenEstimateSelector),
            Button("見積を複製", "duplicate_row", DuplicateCurrentEstimate),
            Button("見積を削除", "delete_level", DeleteCurrentEstimate),
            Button("見積を比較", "search", OpenEstimateCompare)));

        tab.Groups.Add(Group("表示",
            Button("再読込", "reload", () => ReloadTree(_selectedNodeId)),
            Button("検索と置換", "search", OpenFindReplace)));

        tab.Groups.Add(Group("終了",
            Button("終了", "app_exit", Close)));

        return tab;
    }

    private KryptonRibbonTab EditTab()
    {
        var tab = new KryptonRibbonTab { Text = "編集" };

        tab.Groups.Add(Group("階層",
            Button("下階層追加", "add_child_level", AddChildNode),
            Button("階層追加", "add_sibling_level", AddSiblingNode),
            Button("階層削除", "delete_level", DeleteSelectedNode),
            Button("ツリーで編集", "edit_level_drag_drop", OpenHierarchyTreeEditor)));

        tab.Groups.Add(Group("階層移動",
            Button("上階層に移動", "move_to_parent_level", PromoteSelectedHierarchy),
            Button("下階層に移動", "move_to_child_level", DemoteSelectedHierarchy)));

        tab.Groups.Add(Group("並べ替え",
            Button("上へ", "move_up", () => MoveSelectedRow(-1)),
            Button("下へ", "move_down", () => MoveSelectedRow(1))));

        // 取り消しボタン。最初は無効にしておく。
        _ribbonUndoDelete = Button("元に戻す", "undo", UndoLastDelete);
        // Kept in a field so that other code can enable undo after a delete; it starts disabled.
        _ribbonUndoDelete.Enabled = false;
        tab.Groups.Add(Group("行",
            Button("行挿入", "insert_row", InsertRowAbove),
            Button("行削除", "delete_row", DeleteSelectedGridRowGuarded),
            Button("行複製", "duplicate_row", DuplicateSelectedRow),
            Button("小計行挿入", "insert_subtotal_row", InsertSubtotalAbove),
            Button("経費行挿入", "insert_expense_row", InsertExpenseAbove),
            _ribbonUndoDelete));

        return tab;
    }

    /// <summary>
    /// Matches the stored text against each palette's enum name; a missing or unknown value falls
    /// back to the first palette in RibbonPalettes.
    /// </summary>
    private static PaletteMode SavedPalette()
    {
        var saved = OptionsSettings.GetRibbonPalette();
        foreach (var (_, mode) in RibbonPalettes)
            if (mode.ToString() == saved) return mode;
        return RibbonPalettes[0].Item2;
    }

    /// <summary>
    /// Sets the global palette. A failed save only shows in the status bar, and the menu checks are
    /// refreshed either way.
    /// </summary>
    private void ApplyRibbonPalette(PaletteMode mode, bool save = true)
    {
        _krypton.GlobalPaletteMode = mode;
        if (save)
        {
            try { OptionsSettings.SetRibbonPalette(mode.ToString()); }
            catch (Exception ex) { _statusLabel.Text = $"配色を覚えられませんでした: {ex.Message}"; }
        }
        UpdatePaletteMenuChecks();
    }

    /// <summary>
    /// The menu is null until PaletteButton builds it. An item is checked only when its Tag holds
    /// the palette mode that is now current.
    /// </summary>
    private void UpdatePaletteMenuChecks()
    {
        if (_paletteMenu is null) return;
        foreach (var item in _paletteMenu.Items.OfType<ToolStripMenuItem>())
            item.Checked = item.Tag is PaletteMode m && m == KryptonManager.CurrentGlobalPaletteMode;
    }

    /// <summary>
    /// リボンの配色をメニューから選べるようにする。
    /// </summary>
    private KryptonRibbonGroupButton PaletteButton()
    {
        // Each item stores its mode in Tag so UpdatePaletteMenuChecks can compare it; the button's
        // own click does nothing because the drop-down menu does the work.
        _paletteMenu = new ContextMenuStrip();
        foreach (var (name, mode) in RibbonPalettes)
        {
            var item = new ToolStripMenuItem(name, null, (_, _) => ApplyRibbonPalette(mode));
            item.Tag = mode;
            _paletteMenu.Items.Add(item);
        }
        UpdatePaletteMenuChecks();

        var button = SmallButton("リボンの配色", "palette", () => { });
        button.ButtonType = GroupButtonType.DropDown;
        button.ContextMenuStrip = _paletteMenu;
        return button;
    }

    /// <summary>
    /// Like PaletteButton, a drop-down whose empty click action leaves everything to the menu from
    /// BuildLinkContextMenu.
    /// </summary>
    private KryptonRibbonGroupButton LinkButton()
    {
        var button = SmallButton("リンク", "link", () => { });
        button.ButtonType = GroupButtonType.DropDown;
        button.ContextMenuStrip = BuildLinkContextMenu();
        return button;
    }

    #endregion
}
