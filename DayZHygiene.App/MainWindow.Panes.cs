/*
 * Drives the main window's map filter popup, server search matching, adding marked servers to
 * Favourites, switching into the unused-mods (Leftovers) pane, and the layout of the centre and
 * right workspace columns. SetPane stores the pane mode and mod slice, then UpdatePaneChrome reads
 * that together with the tab and owner flags (_ownerDesk, _ownerMods, _ownerPaths, _ownerBuilder)
 * to decide which right-rail panes, coach text, filter toggles and footer buttons show.
 * SetRightJobOpen and ClampWorkspaceColumns size the right column, and its width is kept in
 * _settings between openings. Programmatic UnselectAll calls are wrapped in
 * _suppressServerSelection so selection handlers can tell them apart from user clicks.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls.Primitives;
using EvnoZa.Range;
using System.Windows.Input;
using System.Linq;
using System.Net.Http;
using Velopack;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Enter in the map search box picks one item and sets it as SelectedItem; saving the filter
    /// and reloading happen in MapFilter_SelectionChanged, which that assignment raises.
    /// </summary>
    private void MapFilterSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Marking Enter handled stops the routed key event from going on to other handlers, even
        // when no map ends up chosen.
        e.Handled = true;

        // If the list is not bound to a sequence of MapFilterItem there is nothing to search, so
        // Enter does nothing.
        if (MapFilterList.ItemsSource is not IEnumerable<MapFilterItem> all)
            return;

        var query = MapFilterSearch.Text?.Trim() ?? "";
        // Search candidates are real map entries only: not separators and with a MapKey.
        var maps = all.Where(i => !i.IsSeparator && i.MapKey != null);
        // A typed query takes the first item in OrderMapsForSearch's ranking; an empty query falls
        // back to the first non-separator item, which may have a null MapKey.
        var pick = query.Length > 0
            ? OrderMapsForSearch(maps, query).FirstOrDefault()
            : all.FirstOrDefault(i => !i.IsSeparator);

        if (pick == null)
            return;

        MapFilterList.SelectedItem = pick;
    }

    private void MapFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes before the window has loaded and while _suppressMapFilterUi is set.
        if (!IsLoaded || _suppressMapFilterUi)
            return;

        if (MapFilterList.SelectedItem is not MapFilterItem item || item.IsSeparator)
            return;

        // The chosen item is stored first because the flag sync, the caption and CurrentMapFilter
        // below all read it.
        _mapFilterSelected = item;
        SyncMapFilterChosenFlags();
        SyncMapFilterCaption();

        var filter = CurrentMapFilter();
        // An empty filter string is stored as null, so "no filter" is saved as the absence of a
        // value.
        _settings.SelectedMapFilter = filter.Length == 0 ? null : filter;
        _settings.Save();
        // Closes the popup and unchecks its toggle before reloading the server list under the new
        // filter.
        MapFilterPopup.IsOpen = false;
        MapFilterToggle.IsChecked = false;
        ReloadServers();
    }

    private void MapFavStar_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the tunnelling mouse-down handled keeps the click from reaching the list item,
        // so clicking a star toggles a favourite without also choosing that map.
        e.Handled = true;
        if (sender is not FrameworkElement el || el.DataContext is not MapFilterItem item || item.MapKey == null)
            return;
        ToggleMapFavourite(item.MapKey);
    }

    private void ToggleMapFavourite(string map)
    {
        // Matching is case-insensitive, so one map stored as "Chernarus" and clicked as
        // "chernarus" is found and removed rather than added twice.
        var favs = NormalizeFavouriteMaps(_settings.FavouriteMaps);
        var idx = favs.FindIndex(f => string.Equals(f, map, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0)
            favs.RemoveAt(idx);
        else
        {
            // Adding is refused once five favourites exist: the user is alerted and settings stay
            // as they were. Removing is never blocked.
            if (favs.Count >= 5)
            {
                Alert("Map favourites", "Up to 5 favourite maps — unstar one first.");
                return;
            }

            favs.Add(map);
        }

        _settings.FavouriteMaps = favs;
        _settings.Save();
        // Rebuilds the filter items so the stars and list reflect the saved favourites.
        RebuildMapFilterItems();
    }

    /// <summary>Matches name, address or cached map.</summary>
    private bool EntryMatchesServerSearch(ActiveServerEntry entry, string q)
    {
        if (q.Length == 0)
            return true;
        if (!string.IsNullOrEmpty(entry.Name) && entry.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;
        if (entry.Ip.Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;
        if ($"{entry.Ip}:{entry.Port}".Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;
        // With no cache, or no resolved map for this endpoint, the map test yields false.
        var resolved = _service.Cache?.Resolve(entry.Ip, entry.Port);
        return resolved is not null && !string.IsNullOrEmpty(resolved.Map)
            && resolved.Map.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private void AddSelectedToFav_Click(object sender, RoutedEventArgs e)
    {
        // Needs at least one marked row; the alert tells the user Ctrl+click marks more.
        var rows = ServerList.SelectedItems.Cast<ServerRow>().ToList();
        if (rows.Count == 0)
        {
            Alert("Find", "Mark one or more servers first. Ctrl+click to mark more.");
            return;
        }
        // The demo card is filtered out; if only demo rows were marked nothing is sent to the
        // service.
        var cand = rows.Where(r => !ServerHostNote.IsDemoEntry(r.Entry)).Select(r => r.Entry).ToList();
        if (cand.Count == 0)
        {
            Alert("Find", "That’s the Hygiene demo card — not a real server. Owners can add their own info — see How-to on mod-cleaner.example.");
            return;
        }
        ApplyAddFavourites(cand);
    }

    private void ApplyAddFavourites(IEnumerable<ActiveServerEntry> entries)
    {
        // The service reports Ok/Error plus Added and Skipped counts; on failure its error text is
        // shown and nothing is reloaded.
        var r = _service.AddFavourites(entries);
        if (!r.Ok)
        {
            Alert("Add to Fav", $"Could not favourite servers.\n\n{r.Error}");
            return;
        }
        // Example: Added 2, Skipped 1 gives "Added 2 to Favourites · skipped 1 already favourited
        // · Download / Play from Favourites."; Added 0, Skipped 3 gives "Already favourited (3) —
        // nothing new."
        var msg = r.Added == 0
            ? (r.Skipped > 0
                ? $"Already favourited ({r.Skipped}) — nothing new."
                : "Nothing added.")
            : $"Added {r.Added} to Favourites"
              + (r.Skipped > 0 ? $" · skipped {r.Skipped} already favourited" : "")
              + " · Download / Play from Favourites.";
        // Reclassifies, then reloads the list before the banner text is set.
        Reclassify();
        ReloadServers();
        BannerSubText.Text = msg;

        // Only when something was added does the view move to the Favourites tab, clear the
        // selection, reload for that tab and show the empty pane, setting the banner text again at
        // the end.
        if (r.Added > 0)
        {
            _serverTab = ServerListTab.Favourites;
            // The suppress flag is raised only around UnselectAll so the selection handler skips
            // this programmatic change; it must be cleared right after.
            _suppressServerSelection = true;
            ServerList.UnselectAll();
            _suppressServerSelection = false;
            ReloadServers();
            SetPane(PaneMode.Empty);
            BannerSubText.Text = msg;
        }
    }

    private void BannerUnused_Click(object sender, RoutedEventArgs e)
    {
        // The banner does nothing while settings are open; during a download session it opens the
        // tracker instead of the unused-mods pane.
        if (_settingsOpen)
            return;
        if (IsDownloadSessionActive)
        {
            OpenDownloadTrackerUi();
            return;
        }

        LeftoversMode_Click(sender, e);
    }

    private void LeftoversMode_Click(object sender, RoutedEventArgs e)
    {
        // Owner desk not yet in mods mode: switches to the Mine tab in mods mode, closing the
        // centre FAQ, turning off Paths and Builder, and refreshing chrome and list before showing
        // Leftovers. This path returns before the resume keys below are captured.
        if (_ownerDesk && !_ownerMods)
        {
            if (_centerFaqOpen)
                SetCenterFaq(false);
            _ownerPaths = false;
            _ownerBuilder = false;
            _ownerMods = true;
            _serverTab = ServerListTab.Mine;
            ApplyDeskChrome();
            ReloadServers();
            _suppressServerSelection = true;
            ServerList.UnselectAll();
            _suppressServerSelection = false;
            ClearAllMarks();
            SetPane(PaneMode.Leftovers);
            return;
        }

        // Marked endpoints are captured before UnselectAll below empties SelectedItems.
        _leftoversResumeKeys = ServerList.SelectedItems.Cast<ServerRow>()
            .Select(r => new EndpointKey(r.Entry.Ip, r.Entry.Port)).ToList();

        // Already in owner mods mode: only the selection and marks are cleared; tab and list stay
        // as they are.
        if (_ownerMods)
        {
            _suppressServerSelection = true;
            ServerList.UnselectAll();
            _suppressServerSelection = false;
            ClearAllMarks();
            SetPane(PaneMode.Leftovers);
            return;
        }

        // Switch to Active only when not on it already — Back from Selection must stay on Active.
        if (!IsActiveTab)
        {
            // Leaving another tab requires a reload for Active; staying on Active only clears the
            // selection.
            _serverTab = ServerListTab.Active;
            _suppressServerSelection = true;
            ServerList.UnselectAll();
            _suppressServerSelection = false;
            ReloadServers();
        }
        else
        {
            _suppressServerSelection = true;
            ServerList.UnselectAll();
            _suppressServerSelection = false;
        }

        // Marks are cleared on every non-owner path before Leftovers is shown.
        ClearAllMarks();
        SetPane(PaneMode.Leftovers);
    }

    private void SetPane(PaneMode mode)
    {
        // Selection opens on the All slice in owner mods mode and on UniqueToSelection otherwise;
        // every other mode resets the slice to All.
        _pane = mode;
        if (mode == PaneMode.Selection)
            _selSlice = _ownerMods ? SelectionSlice.All : SelectionSlice.UniqueToSelection;
        else if (mode != PaneMode.Selection)
            _selSlice = SelectionSlice.All;
        // Chrome, mod view and selection text are refreshed in this order after the mode and slice
        // are stored.
        UpdatePaneChrome();
        ApplyModView();
        UpdateSelectionText();
    }

    private void UpdatePaneChrome()
    {
        ApplyDeskChrome();
        // An open download tracker takes the right rail and hides the desk panes and mod list,
        // ignoring the pane mode.
        if (_dlTrackerUiOpen)
        {
            SetRightJobOpen(true);
            HomePane.Visibility = FavouriteDeskPane.Visibility = OwnerDeskPane.Visibility = Visibility.Collapsed;
            ModList.Visibility = Visibility.Collapsed;
            UpdateFooterTipVisibility();
            return;
        }
        var onDesk = IsDeskTab;
        var onFind = IsFindTab;
        // The mods pane shows for DiskAll always, and for Selection or Leftovers only in owner
        // mods mode or on the Active tab.
        var modsPane = _pane == PaneMode.DiskAll
            || (_ownerMods && _pane is PaneMode.Selection or PaneMode.Leftovers)
            || (IsActiveTab && _pane is PaneMode.Selection or PaneMode.Leftovers);
        // Marked rows count only on desk and Find tabs; elsewhere selCount stays 0 and no
        // favourite row is focused.
        var selCount = onDesk || onFind ? ServerList.SelectedItems.Count : 0;
        if ((onDesk || onFind) && selCount > 0)
            FocusFavouriteRow();
        // The favourite pane needs marked rows on a desk or Find tab, not DiskAll, and the centre
        // FAQ closed.
        var favRow = (onDesk || onFind) && selCount > 0 && _pane != PaneMode.DiskAll && !_centerFaqOpen;
        // The owner pane needs the owner desk on Mine with Paths, Mods and Builder all off, a
        // marked row, not DiskAll, and the FAQ closed.
        var ownerDesk = _ownerDesk && IsMineTab && !_ownerPaths && !_ownerMods && !_ownerBuilder
            && _pane != PaneMode.DiskAll && ServerList.SelectedItems.Count > 0 && !_centerFaqOpen;
        var findHostNotes = IsFindTab && HostNoteBlock.Visibility == Visibility.Visible
            && _pane != PaneMode.DiskAll && !_centerFaqOpen;

        DiskModsBtn.IsChecked = _pane == PaneMode.DiskAll;
        ApplyDiskModsButton();
        ApplyDiskListFade(_pane == PaneMode.DiskAll);
        // The center column always hosts FAQ/About/Report; the right rail is servers/mods work only.
        var rightToolsOnly = _centerFaqOpen;
        // The right rail opens only when the FAQ is closed and one of the four panes wants it; the
        // centre idle coach is filled exactly when it stays closed.
        var wantRightJob = !rightToolsOnly && (modsPane || favRow || findHostNotes || ownerDesk);
        SetRightJobOpen(wantRightJob);
        FillCenterIdleCoach(!wantRightJob);
        HomePane.Visibility = findHostNotes ? Visibility.Visible : Visibility.Collapsed;
        FavouriteDeskPane.Visibility = favRow ? Visibility.Visible : Visibility.Collapsed;
        OwnerDeskPane.Visibility = ownerDesk ? Visibility.Visible : Visibility.Collapsed;
        if (ownerDesk)
            UpdateOwnerDesk();

        // Leftovers with zero unused mods, or no classification yet, shows the empty placeholder
        // instead of the list, search row and verify actions.
        var showUnusedEmpty = modsPane && _pane == PaneMode.Leftovers && (_lastClassify?.UnusedCount ?? 0) == 0;
        UnusedEmptyPane.Visibility = showUnusedEmpty ? Visibility.Visible : Visibility.Collapsed;
        ModList.Visibility = modsPane && !showUnusedEmpty ? Visibility.Visible : Visibility.Collapsed;
        ModFilterPanel.Visibility = modsPane && _pane != PaneMode.DiskAll ? Visibility.Visible : Visibility.Collapsed;
        FilterUnusedSel.Visibility = Visibility.Visible;
        // The slice tooltips use owner wording (servers you run) in owner mods mode and player
        // wording (Active servers) otherwise.
        if (_ownerMods)
        {
            FilterAllSel.ToolTip = "Every Workshop mod the marked server uses.";
            FilterUniqueSel.ToolTip = "Only this server — not Linked to another map you run.";
            FilterSharedSel.ToolTip = "Also on another server you run (same address = Linked, or a different address).";
            FilterUnusedSel.ToolTip = "Not on any Active server — safe Steam cleanup targets.";
        }
        else
        {
            FilterAllSel.ToolTip = "Every mod that marked Active server needs (Unique + Shared)";
            FilterUniqueSel.ToolTip = "Only that marked server needs these — safest to clean";
            FilterSharedSel.ToolTip = "Other Active servers still need these too";
            FilterUnusedSel.ToolTip = "No Active server needs these — safe Steam cleanup";
        }
        ModVerifyActions.Visibility = modsPane && !showUnusedEmpty ? Visibility.Visible : Visibility.Collapsed;
        ModSearchRow.Visibility = modsPane && !showUnusedEmpty ? Visibility.Visible : Visibility.Collapsed;
        UpdateModsOutdatedChip();
        // Cleanup footer belongs to the mods panes.
        var showFooterCta = modsPane;
        CleanupFooterRow.Visibility = showFooterCta ? Visibility.Visible : Visibility.Collapsed;
        // The Leftovers button is always hidden here; Uncheck shows only in Leftovers or DiskAll,
        // Uncheck-shared only in Selection.
        LeftoversCta.Visibility = Visibility.Collapsed;
        MarkVisibleCta.Visibility = showFooterCta ? Visibility.Visible : Visibility.Collapsed;
        UncheckCta.Visibility = showFooterCta && (_pane is PaneMode.Leftovers or PaneMode.DiskAll)
            ? Visibility.Visible : Visibility.Collapsed;
        DeleteCta.Visibility = showFooterCta ? Visibility.Visible : Visibility.Collapsed;
        UncheckSharedCta.Visibility = showFooterCta && _pane == PaneMode.Selection
            ? Visibility.Visible : Visibility.Collapsed;
        ModsHeaderStack.Visibility = modsPane || _dlTrackerUiOpen ? Visibility.Visible : Visibility.Collapsed;

        // The favourite pane fills its own content and takes precedence over the mods header text
        // below.
        if (favRow)
            UpdateFavouriteDesk();
        else if (modsPane)
        {
            if (_pane == PaneMode.DiskAll)
            {
                ModsTitleText.Text = _ownerDesk ? "Server mods on disk" : "All Mods on disk";
                ApplyModsPaneContext();
                SyncDiskKindColumn();
            }
            else
            {
                ModsTitleText.Text = "Mods on your PC";
                if (_ownerMods)
                    SyncDiskKindColumn();
                var activeCount = _service.ActiveState.Servers.Count(s => s.IsActive);
                var markedCount = ServerList.SelectedItems.Count;
                // Example: 3 Active servers and 3 marked in Selection gives allActive true and the
                // "All 3 Active marked" hint; 2 marked gives the normal context text.
                var allActive = _pane == PaneMode.Selection && markedCount > 0 && markedCount >= activeCount;
                if (_pane == PaneMode.Selection && allActive)
                    ModsHintText.Text = $"All {markedCount} Active marked — Unique ≈ keep pile. Prefer fewer servers.";
                else
                    ApplyModsPaneContext();
            }
        }
        else if (IsFindTab)
            FillFindCoachText();

        // The slice toggles are checked only in Selection, matching _selSlice; Unused is checked
        // only in Leftovers.
        FilterAllSel.IsChecked = _pane == PaneMode.Selection && _selSlice == SelectionSlice.All;
        FilterUniqueSel.IsChecked = _pane == PaneMode.Selection && _selSlice == SelectionSlice.UniqueToSelection;
        FilterSharedSel.IsChecked = _pane == PaneMode.Selection && _selSlice == SelectionSlice.SharedWithOtherActive;
        FilterUnusedSel.IsChecked = _pane == PaneMode.Leftovers;
        UpdateFooterTipVisibility();
    }

    private void SetRightJobOpen(bool open)
    {
        var wasOpen = _rightJobOpen;
        // The width is persisted on the open-to-closed change, before the column is zeroed below.
        if (wasOpen && !open)
            PersistRightWorkspaceWidth();
        _rightJobOpen = open;
        if (open)
        {
            // Active tab and DiskAll use a wider minimum (380 against 280) and default width.
            var wantWideDesk = IsActiveTab || _pane == PaneMode.DiskAll;
            RightSplitterCol.Width = new GridLength(6);
            RightCol.MinWidth = wantWideDesk ? 380 : 280;
            RightSplitter.Visibility = Visibility.Visible;
            // Width is restored only on a closed-to-open change, so a rail that stays open keeps
            // its current width; a saved width under 200 is ignored in favour of the defaults.
            if (!wasOpen)
            {
                var w = _settings.RightWorkspaceWidth is { } saved && saved >= 200
                    ? saved
                    : (wantWideDesk ? DefaultActiveRightWidth : DefaultDeskRightWidth);
                RightCol.Width = new GridLength(w);
            }

            ClampWorkspaceColumns();
            FitModNameColumnToViewport();
        }
        else
        {
            // Closing zeroes the splitter and right column, lifts the max width cap and restores
            // the centre's minimum.
            RightSplitterCol.Width = new GridLength(0);
            RightCol.MinWidth = 0;
            RightCol.MaxWidth = double.PositiveInfinity;
            RightCol.Width = new GridLength(0);
            RightSplitter.Visibility = Visibility.Collapsed;
            CenterCol.MinWidth = MinCenterWorkspaceWidth;
        }

        UpdateServerListLiveColumns();
    }

    private void MainWorkspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ClampWorkspaceColumns();
        FitCenterFilterHosts();
        FitModNameColumnToViewport();
    }

    private void CenterFilterWrap_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        FitCenterFilterHosts();
    }

    private void FitCenterFilterHosts()
    {
        // Before the wrap panel is measured, the centre column width minus 24 is used; with no
        // usable width the hosts are left alone.
        var panelW = CenterFilterWrap.ActualWidth;
        if (panelW <= 0)
            panelW = CenterCol.ActualWidth > 24 ? CenterCol.ActualWidth - 24 : 0;
        if (panelW <= 0)
            return;
        // Example: panel 300 wide gives search 168 and map 140; panel 150 gives 146 for both, as
        // long as that is not below each host's MinWidth.
        var wSearch = Math.Clamp(panelW - 4, ServerSearchHost.MinWidth, 168);
        var wMap = Math.Clamp(panelW - 4, MapFilterHost.MinWidth, 140);
        // Width changes under half a pixel are skipped so repeated size events do not reassign the
        // same value; the map host is sized only while visible.
        if (Math.Abs(ServerSearchHost.Width - wSearch) >= 0.5)
            ServerSearchHost.Width = wSearch;
        if (MapFilterHost.Visibility == Visibility.Visible && Math.Abs(MapFilterHost.Width - wMap) >= 0.5)
            MapFilterHost.Width = wMap;
    }

    private void RightSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        ClampWorkspaceColumns();
        // Clamping runs before the width is persisted, so the stored value is one the limits
        // allow.
        PersistRightWorkspaceWidth();
        FitModNameColumnToViewport();
    }

    private void PersistRightWorkspaceWidth()
    {
        // Stores the width only while the rail is open and at least 200; it uses the set width
        // when absolute, else the rendered width.
        if (!_rightJobOpen)
            return;
        var w = RightCol.Width.IsAbsolute ? RightCol.Width.Value : RightCol.ActualWidth;
        if (w >= 200)
            _settings.RightWorkspaceWidth = w;
    }

    /// <summary>Right max ≈ under 50% of window; center keeps ≥ ~320px visible.</summary>
    private void ClampWorkspaceColumns()
    {
        // Does nothing while the rail is closed or before the workspace has a measured width.
        if (!_rightJobOpen || MainWorkspace.ActualWidth <= 0)
            return;

        var left = LeftCol.ActualWidth > 0 ? LeftCol.ActualWidth : LeftCol.Width.Value;
        // The splitter allowance is 6 plus the splitter column width, so 12 with the usual 6px
        // column.
        var splitter = 6 + (RightSplitterCol.Width.IsAbsolute ? RightSplitterCol.Width.Value : 6);
        var maxRight = MainWorkspace.ActualWidth * 0.5;
        // Example: workspace 1600, left 300, splitter 12, right limited to 800 leaves centerRoom
        // 488, then clamped between the floor and target for the FAQ or filter layout.
        var centerRoom = MainWorkspace.ActualWidth - left - splitter - maxRight;
        var centerFloor = _centerFaqOpen ? MinCenterFaqFloor : MinCenterFilterFloor;
        var centerMinTarget = _centerFaqOpen ? Math.Max(MinCenterFaqFloor, MinCenterWorkspaceWidth) : MinCenterWorkspaceWidth;
        var centerMin = Math.Clamp(centerRoom, centerFloor, centerMinTarget);
        CenterCol.MinWidth = centerMin;

        // Whatever the centre keeps, the rest goes to the right column, never less than 160.
        var rightCap = MainWorkspace.ActualWidth - left - splitter - centerMin;
        if (rightCap < 160)
            rightCap = 160;

        double rightFloor;
        // The right floor is 360 on wide contexts and 260 elsewhere, both capped at rightCap;
        // below 180 it is raised to 180 or rightCap, whichever is lower.
        if (IsActiveTab || _pane == PaneMode.DiskAll || _ownerMods)
            rightFloor = Math.Min(360, rightCap);
        else
            rightFloor = Math.Min(260, rightCap);
        if (rightFloor < 180)
            rightFloor = Math.Min(180, rightCap);

        // The floor never exceeds rightCap, so the limit equals rightCap.
        var rightLimit = Math.Max(rightFloor, rightCap);
        RightCol.MinWidth = rightFloor;
        // Dragging right shrinks the middle list — left edge fixed; never grow center past the slice budget.
        RightCol.MaxWidth = rightLimit;

        // The current width is pulled into the floor-to-limit range; a width already inside it is
        // left alone.
        var desired = RightCol.Width.IsAbsolute ? RightCol.Width.Value : RightCol.ActualWidth;
        if (desired > rightLimit)
            RightCol.Width = new GridLength(rightLimit);
        else if (desired < rightFloor)
            RightCol.Width = new GridLength(rightFloor);
        FitCenterFilterHosts();
    }

    private void FillCenterIdleCoach(bool show)
    {
        // Hides every coach block when not asked to show it or when Paths or Builder is open.
        if (!show || _ownerPaths || _ownerBuilder)
        {
            CenterIdleCoach.Visibility = Visibility.Collapsed;
            ActiveCoachBlock.Visibility = Visibility.Collapsed;
            DeskCoachText.Visibility = Visibility.Collapsed;
            FindCoachText.Visibility = Visibility.Collapsed;
            return;
        }

        if (_ownerDesk && IsMineTab)
        {
            CenterIdleCoach.Visibility = Visibility.Visible;
            ActiveCoachBlock.Visibility = Visibility.Collapsed;
            FindCoachText.Visibility = Visibility.Collapsed;
            DeskCoachText.Visibility = Visibility.Visible;
            // Owner desk text depends on whether any servers exist and whether mods mode is on.
            DeskCoachText.Text = _servers.Count == 0
                ? "Add a server by address, or point Paths at the DayZ Server folder on this PC."
                : _ownerMods
                    ? "Mark a server to see Unique and Shared."
                    : "Click a server to see which mods need an update. Mark several, then Remove.";
            return;
        }

        CenterIdleCoach.Visibility = Visibility.Visible;
        // Otherwise each coach block shows only on its own tab, and the Active and Find blocks get
        // fresh text.
        ActiveCoachBlock.Visibility = IsActiveTab ? Visibility.Visible : Visibility.Collapsed;
        DeskCoachText.Visibility = IsDeskTab ? Visibility.Visible : Visibility.Collapsed;
        FindCoachText.Visibility = IsFindTab ? Visibility.Visible : Visibility.Collapsed;

        if (IsActiveTab)
            FillActiveCoach();
        if (IsFindTab)
            FillFindCoachText();
    }

    private void FillActiveCoach()
    {
        HomeTrimBlurb.Visibility = Visibility.Collapsed;
        HomeNextStep.Visibility = Visibility.Visible;
        // With unused mods the button shows the count, e.g. "Unused mods (4)", and marking a
        // server is offered as the alternative; with none the button hides.
        var n = _lastClassify?.UnusedCount ?? 0;
        if (n > 0)
        {
            HomeUnusedCta.Visibility = Visibility.Visible;
            HomeUnusedCta.Content = $"Unused mods ({n})";
            HomeNextStep.Text = "Or mark an Active server for Unique cleanup.";
        }
        else
        {
            HomeUnusedCta.Visibility = Visibility.Collapsed;
            HomeNextStep.Text = "Mark an Active server for Unique cleanup.";
        }
    }

    private void FillFindCoachText()
    {
        // Without host notes visible the text depends on the cards-only filter; with them visible
        // it names the demo card only when the focused row is the demo entry.
        FindCoachText.Text = HostNoteBlock.Visibility != Visibility.Visible
            ? (FindHostNotesOnly
                ? "Filter: server cards only · click a row for Discord / about."
                : "Mark → Add to Fav · map filter · or Direct connect by IP.")
            : (_findFocusKey != null
                && _servers.FirstOrDefault(s => s.Key == _findFocusKey) is { } demoCard
                && ServerHostNote.IsDemoEntry(demoCard.Entry)
                ? "Demo card — owners: add yours via How-to on mod-cleaner.example"
                : "Mark → Add selected to Fav → Download / Play on Favourites.");
    }
}
