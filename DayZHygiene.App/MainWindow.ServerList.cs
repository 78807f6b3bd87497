/*
 * Drives the server-list side of the main window: tab switching, click handling on list rows,
 * routing each selection change to the right-hand pane for the current tab, copy-to-clipboard
 * buttons, the per-host mod list on the Find tab, and the searchable map filter popup. Selection
 * changes made in code are wrapped in _suppressServerSelection so that ServerList_SelectionChanged
 * ignores them. The map filter is built in stages. RebuildMapFilterItems fills _mapFilterAllItems
 * and _mapFilterSelected. The chosen flags, the caption and the visible, search-ordered list are
 * then derived from those two fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow
{
    /// <summary>
    /// Fills the Find-tab mod panel for one host. It uses the service's mod-list resolver first and
    /// falls back to the cached query result for the same IP and port. The panel is made visible in
    /// every case, even when nothing about the host's mods is known.
    /// </summary>
    void PopulateFindPackModsList(ActiveServerEntry entry)
    {
        var info = _service.ResolveModList(entry) ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
        // An unknown, unresolved or empty mod list takes a single path: the header is hidden, the
        // list is cleared and an empty panel is shown.
        if (info is null || !info.ModListKnown || info.ModIds.Count == 0)
        {
            FindPackModsHeader.Visibility = Visibility.Collapsed;
            FindPackModsList.ItemsSource = null;
            FindPackModsPanel.Visibility = Visibility.Visible;
            return;
        }

        // Ids reported missing by the service are put into a set, so each per-row check below is a
        // constant-time lookup.
        var missingIds = _service.GetMissingMods(entry, null).Select(m => m.Id).ToHashSet();
        var okBrush = (Brush)FindResource("ModUpToDateBrush");
        var missingBrush = new SolidColorBrush(Color.FromRgb(255, 176, 120));
        // Freezing makes the brush read-only, so one instance can back every missing row.
        missingBrush.Freeze();
        var rows = new List<FindPackModRow>(info.ModIds.Count);
        foreach (var id in info.ModIds)
        {
            // The display name falls back to the numeric id when the name map has no entry or only
            // whitespace. For example, id 12345 with no name shows "12345" in both Name and
            // IdLine.
            var name = info.ModNames.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n.Trim()
                : id.ToString();
            var missing = missingIds.Contains(id);
            rows.Add(new FindPackModRow
            {
                TagLabel = missing ? "MISSING" : "OK",
                TagBrush = missing ? missingBrush : okBrush,
                TagWeight = missing ? FontWeights.Bold : FontWeights.SemiBold,
                Name = name,
                IdLine = id.ToString()
            });
        }

        // The header text is emptied when the list is not truncated, so text from a previous host
        // does not linger.
        FindPackModsHeader.Visibility = info.ModListTruncated ? Visibility.Visible : Visibility.Collapsed;
        FindPackModsHeader.Text = info.ModListTruncated ? "Host mod list may be cut off" : "";
        // Missing rows come first, because true sorts before false under descending order, and
        // then rows sort by name ignoring case. For example, OK "alpha", MISSING "Zeta" and
        // MISSING "beta" appear as beta, Zeta, alpha.
        FindPackModsList.ItemsSource = rows
            .OrderByDescending(r => r.TagLabel == "MISSING")
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        FindPackModsPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Groups conflicts by their third element, ignoring case, and prints one bullet per group
    /// followed by the mods in that group. Empty input returns an empty string rather than the
    /// heading text.
    /// </summary>
    static string FormatPackConflictLines(IReadOnlyList<(ulong, string, string)> conflicts, int maxLines)
    {
        if (conflicts.Count == 0)
            return "";
        var groups = conflicts.GroupBy(c => c.Item3, StringComparer.OrdinalIgnoreCase).ToList();
        var lines = groups.Take(maxLines).Select(g =>
        {
            var mods = string.Join(", ", g.Select(x =>
            {
                // The label is the trimmed second element, or the first element when that is
                // blank. Labels longer than 28 characters keep their first 25 characters plus an
                // ellipsis, so a 30-character name shows as 26 characters. Distinct then drops
                // repeated labels within a group, ignoring case.
                var label = string.IsNullOrWhiteSpace(x.Item2) ? x.Item1.ToString() : x.Item2.Trim();
                if (label.Length > 28)
                    label = label.Substring(0, 25) + "…";
                return label;
            }).Distinct(StringComparer.OrdinalIgnoreCase));
            return "• " + g.Key + " — " + mods;
        });
        var text = "Not missing but these mods can overlap the same file (DayZ can kick “Missing PBO”):\n" + string.Join("\n", lines);
        // With 7 groups and maxLines 5, five bullets are printed and then "…and 2 more". When
        // maxLines is at least the group count, more is zero or negative and no extra line is
        // added.
        var more = groups.Count - maxLines;
        if (more > 0)
            text += $"\n…and {more} more";
        text += "\n\nHost list / overlapping mods. Download won’t fix this.";
        return text;
    }

    void SetFavDeskDetailTone(bool warningNotMissing)
    {
        // The muted brush is used when the detail list holds only warnings, and the accent brush
        // when it lists missing mods.
        FavDeskMissingList.Foreground = warningNotMissing
            ? (Brush)FindResource("MutedBrush")
            : (Brush)FindResource("AccentBrush");
    }

    void FaqToggle_Click(object sender, RoutedEventArgs e) => SetCenterFaq(!_centerFaqOpen);

    /// <summary>
    /// The FAQ pane and the browser header are shown one at a time, never together. Opening the FAQ
    /// resets it to the audience for the current desk, and pane chrome is refreshed in both
    /// directions.
    /// </summary>
    void SetCenterFaq(bool open)
    {
        _centerFaqOpen = open;
        FaqBtn.IsChecked = open;
        FaqPane.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        CenterBrowserHeader.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        if (open)
            ShowFaqAudience(_ownerDesk);
        UpdatePaneChrome();
    }

    void FaqDrop_Expanded(object sender, RoutedEventArgs e)
    {
        // Acts as an accordion: opening one expander collapses every sibling expander in the same
        // panel. It does nothing when the sender is not an Expander whose direct parent is a
        // Panel.
        if (sender is not Expander opened || opened.Parent is not Panel panel)
            return;
        foreach (var child in panel.Children)
        {
            if (child is Expander other && other != opened)
                other.IsExpanded = false;
        }
    }

    /// <summary>
    /// Shows exactly one of the player and owner bodies, then scrolls back to the top so a switch
    /// never lands mid-page.
    /// </summary>
    void ShowFaqAudience(bool owner)
    {
        FaqPlayerBody.Visibility = owner ? Visibility.Collapsed : Visibility.Visible;
        FaqOwnerBody.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;
        FaqAudienceHint.Text = owner
            ? "Server owner tips — switch desk on the left for player."
            : "Player tips — switch desk on the left for server owner.";
        FaqScroll.ScrollToTop();
    }

    void ServerTab_Click(object sender, RoutedEventArgs e)
    {
        // Any tab click closes the FAQ first. On the owner desk the tab buttons do nothing else.
        if (_centerFaqOpen)
            SetCenterFaq(false);
        if (_ownerDesk)
            return;
        // Any sender that matches none of the first three buttons is treated as the Favourites
        // tab.
        var tab = sender == TabActive ? ServerListTab.Active
            : sender == TabLastJoined ? ServerListTab.LastJoined
            : sender == TabFind ? ServerListTab.Find
            : ServerListTab.Favourites;
        // Clicking the tab that is already current only resynchronises the tab buttons. The list,
        // selection and pane stay as they are.
        if (tab == _serverTab)
        {
            SyncServerTabButtons();
            return;
        }
        _serverTab = tab;
        // The old selection is cleared under suppression so the selection handler does not rebuild
        // the pane for the tab being left. Marks, the Find focus key and the host note are then
        // reset before the list reloads.
        _suppressServerSelection = true;
        ServerList.UnselectAll();
        _suppressServerSelection = false;
        ClearAllMarks();
        _findFocusKey = null;
        CancelHostNoteLoad();
        ClearHostNoteUi();
        ReloadServers();
        SetPane(PaneMode.Empty);
        if (IsFindTab)
            ServerSearchBox.Focus();
    }

    void ServerList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Runs before the ListView's own selection logic to give click-to-toggle behaviour. Clicks
        // on buttons, scrollbars, thumbs or column headers, or clicks outside any item, are left
        // to default handling.
        if (e.OriginalSource is not DependencyObject d)
            return;
        if (FindVisualAncestor<ButtonBase>(d) is not null)
            return;
        if (FindVisualAncestor<System.Windows.Controls.Primitives.ScrollBar>(d) is not null)
            return;
        if (FindVisualAncestor<System.Windows.Controls.Primitives.Thumb>(d) is not null)
            return;
        if (FindVisualAncestor<GridViewColumnHeader>(d) is not null)
            return;
        if (FindVisualAncestor<ListViewItem>(d) is not { } listItem)
            return;
        // Cluster header rows are never selected. A click toggles the header's IP in
        // _expandedClusterIps, where Add returns false when the IP is already present and the IP
        // is then removed. A null IP is stored as "". The rows are then refolded, and Handled
        // stops the ListView from selecting the header.
        if (listItem.DataContext is ServerRow { IsClusterHeader: true } header)
        {
            var ipKey = header.Entry.Ip ?? "";
            if (!_expandedClusterIps.Add(ipKey))
                _expandedClusterIps.Remove(ipKey);
            FoldClusterRows(DetachClusterRows(), false);
            e.Handled = true;
            return;
        }

        // Only Ctrl and Shift count as modifiers here. Alt or no key both leave noModifier true.
        var noModifier = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0;
        // On Favourites and Find, a plain click on the only selected row does one of two things.
        // If that server is being watched and the tracker is closed, it opens the download
        // tracker. Otherwise it deselects the row. Focus() keeps keyboard focus on the row even
        // though default handling is suppressed.
        if ((_serverTab == ServerListTab.Favourites || _serverTab == ServerListTab.Find)
            && noModifier
            && listItem.IsSelected
            && ServerList.SelectedItems.Count == 1)
        {
            if (listItem.DataContext is ServerRow { } watchRow && IsWatchingServer(watchRow.Entry)
                && !_dlTrackerUiOpen)
            {
                OpenDownloadTrackerUi();
                e.Handled = true;
                listItem.Focus();
                return;
            }
            listItem.IsSelected = false;
            e.Handled = true;
            listItem.Focus();
            return;
        }
        // Last Joined ignores modifiers and acts as click-to-select-one. Clicking the sole
        // selected row toggles it off, or opens the tracker as above. Clicking any other row
        // replaces the selection. For example, with A and B selected, clicking B leaves only B.
        // Suppression means the handler reacts only to B being set.
        if (_serverTab == ServerListTab.LastJoined)
        {
            if (listItem.IsSelected && ServerList.SelectedItems.Count == 1)
            {
                if (listItem.DataContext is ServerRow { } watchRow && IsWatchingServer(watchRow.Entry)
                    && !_dlTrackerUiOpen)
                {
                    OpenDownloadTrackerUi();
                    e.Handled = true;
                    listItem.Focus();
                    return;
                }
                listItem.IsSelected = false;
            }
            else
            {
                _suppressServerSelection = true;
                ServerList.UnselectAll();
                _suppressServerSelection = false;
                listItem.IsSelected = true;
            }
            e.Handled = true;
            listItem.Focus();
            return;
        }
        // On Active and Mine, a plain click on the sole selected row just deselects it. Every
        // other click falls through to the ListView's default behaviour because Handled stays
        // false.
        if ((_serverTab == ServerListTab.Active || IsMineTab)
            && noModifier
            && listItem.IsSelected && ServerList.SelectedItems.Count == 1)
        {
            listItem.IsSelected = false;
            e.Handled = true;
            listItem.Focus();
        }
    }

    void CopyServerIp_Click(object sender, RoutedEventArgs e)
    {
        // Handled is set before any check, so the click stops here even when the sender has no
        // ServerRow context.
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: ServerRow row })
            return;
        // Clipboard access can throw when another process holds the clipboard. A failure shows an
        // alert instead of propagating.
        try
        {
            var ip = row.IpText;
            Clipboard.SetText(ip);
            BannerSubText.Text = "Copied " + ip;
        }
        catch
        {
            Alert("Copy IP", "Could not copy to clipboard.");
        }
    }

    void CopyServerPort_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: ServerRow row })
            return;
        // A blank port is skipped silently, with no banner and no alert.
        if (string.IsNullOrWhiteSpace(row.PortText))
            return;
        try
        {
            Clipboard.SetText(row.PortText);
            BannerSubText.Text = "Copied " + row.PortText;
        }
        catch
        {
            Alert("Copy port", "Could not copy to clipboard.");
        }
    }

    void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic selection changes are ignored entirely. Otherwise the left-hand actions are
        // refreshed, and then the pane is updated according to the current tab.
        if (_suppressServerSelection)
            return;
        UpdateLeftActions();

        if (IsMineTab)
        {
            // The owner focus key follows the most recently added row. It is cleared only when
            // nothing is left selected, so deselecting one of several rows keeps the earlier focus
            // key.
            if (e.AddedItems.Count > 0 && e.AddedItems[e.AddedItems.Count - 1] is ServerRow added)
                _ownerFocusKey = added.Key;
            else if (ServerList.SelectedItems.Count == 0)
                _ownerFocusKey = null;
            // In the owner mods view, unless the DiskAll pane is showing, the pane only switches
            // between Empty and Selection. When it is already on Selection it is refreshed in
            // place instead of calling SetPane again.
            if (_ownerMods && _pane != PaneMode.DiskAll)
            {
                if (ServerList.SelectedItems.Count == 0)
                {
                    SetPane(PaneMode.Empty);
                    return;
                }
                if (_pane == PaneMode.Selection)
                {
                    UpdatePaneChrome();
                    ApplyModView();
                    UpdateSelectionText();
                    return;
                }
                SetPane(PaneMode.Selection);
                return;
            }

            UpdateOwnerDesk();
            UpdatePaneChrome();
            UpdateSelectionText();
        }
        else if (IsDeskTab)
        {
            // When the focused favourite is a watched server, the download tracker opens and the
            // desk refresh is skipped.
            var focusRow = FocusFavouriteRow();
            if (focusRow != null && IsWatchingServer(focusRow.Entry))
            {
                OpenDownloadTrackerUi();
                UpdateSelectionText();
                return;
            }

            UpdateFavouriteDesk();
            UpdatePaneChrome();
            UpdateSelectionText();
            EnsureLiveModsForFocusAsync(false);
        }
        else if (IsFindTab)
        {
            // The pane is reset to Empty first. The focus row is the last added item, or the last
            // remaining selected item when this change only removed rows.
            SetPane(PaneMode.Empty);
            ServerRow? sel = null;
            if (e.AddedItems.Count > 0 && e.AddedItems[e.AddedItems.Count - 1] is ServerRow newest)
                sel = newest;
            else if (ServerList.SelectedItems.Count > 0
                && ServerList.SelectedItems[ServerList.SelectedItems.Count - 1] is ServerRow { } picked)
                sel = picked;
            // With nothing selected, any pending host-note load is cancelled and the home pane is
            // shown.
            if (sel is null)
            {
                _findFocusKey = null;
                CancelHostNoteLoad();
                ClearHostNoteUi();
                FillHomePane();
                UpdateFavouriteDesk();
                UpdatePaneChrome();
                UpdateSelectionText();
            }
            else
            {
                _findFocusKey = sel.Key;
                // A watched server opens the tracker. Otherwise the desk is refreshed and live
                // mods and the host note are loaded for it.
                if (IsWatchingServer(sel.Entry))
                {
                    OpenDownloadTrackerUi();
                    UpdateSelectionText();
                }
                else
                {
                    UpdateFavouriteDesk();
                    UpdatePaneChrome();
                    UpdateSelectionText();
                    EnsureLiveModsForFocusAsync(false);
                    LoadFindHostNoteAsync(sel);
                }
            }
        }
        else
        {
            // Remaining tabs clear marks. An empty selection keeps the Leftovers pane if it is
            // showing and otherwise shows Empty.
            ClearAllMarks();
            if (ServerList.SelectedItems.Count == 0)
                SetPane(_pane == PaneMode.Leftovers ? PaneMode.Leftovers : PaneMode.Empty);
            else
            {
                if (_pane == PaneMode.Selection)
                {
                    UpdatePaneChrome();
                    ApplyModView();
                    UpdateSelectionText();
                    return;
                }
                SetPane(PaneMode.Selection);
            }
        }
    }

    void UpdateLeftActions()
    {
        // Recomputes the visibility and captions of the left-hand actions from the current tab and
        // selection count. The unfav button appears only when at least one selected row looks
        // favourited according to HygieneService.LooksFavourited.
        UpdateServerActionButtons();
        var selectedCount = ServerList.SelectedItems.Count;
        var showRemoveActive = IsActiveTab && selectedCount > 0;
        var showUnfav = _serverTab == ServerListTab.Favourites && selectedCount > 0
            && ServerList.SelectedItems.Cast<ServerRow>().Any(r => HygieneService.LooksFavourited(r.Entry));
        RemoveFromActiveBtn.Visibility = showRemoveActive ? Visibility.Visible : Visibility.Collapsed;
        UnfavSelectedBtn.Visibility = showUnfav ? Visibility.Visible : Visibility.Collapsed;

        var showMine = _ownerDesk && !_ownerPaths && selectedCount > 0;
        MineServerBtn.Visibility = showMine ? Visibility.Visible : Visibility.Collapsed;

        // The count is appended only above one, for example "Unfav selected (3)". A count of 0 or
        // 1 gives the plain caption.
        UnfavSelectedBtn.Content = selectedCount <= 1 ? "Unfav selected" : $"Unfav selected ({selectedCount})";
        ActiveActions.Visibility = Visibility.Collapsed;
        // Find actions need either a cache or at least one loaded server. Otherwise there is
        // nothing to act on.
        FindActions.Visibility = IsFindTab && (_service.Cache != null || _servers.Count > 0)
            ? Visibility.Visible
            : Visibility.Collapsed;

        MineServerBtn.Content = selectedCount <= 1 ? "Remove" : $"Remove ({selectedCount})";
        // The marked chip shows on Active, Favourites and Mine when anything is selected, using
        // the singular "1 marked" for a single row.
        if ((IsActiveTab || _serverTab == ServerListTab.Favourites || IsMineTab) && selectedCount > 0)
        {
            ActiveMarkedChip.Text = selectedCount == 1 ? "1 marked" : $"{selectedCount} marked";
            ActiveMarkedChip.Visibility = Visibility.Visible;
            return;
        }
        ActiveMarkedChip.Visibility = Visibility.Collapsed;
    }

    void UpdateServerActionButtons()
    {
        // Sync shows on Active and Favourites, update only on Active, and ping on Favourites, Last
        // Joined and Find. Column widths are saved before the live columns are reconfigured. Live
        // sorting is kept only on Favourites and Find, and is reset to None elsewhere before the
        // headers are redrawn.
        var showSync = _serverTab is ServerListTab.Active or ServerListTab.Favourites;
        var showUpdate = _serverTab == ServerListTab.Active;
        var showPing = _serverTab is ServerListTab.Favourites or ServerListTab.LastJoined or ServerListTab.Find;
        var keepSort = _serverTab is ServerListTab.Favourites or ServerListTab.Find;

        SyncBtn.Visibility = showSync ? Visibility.Visible : Visibility.Collapsed;
        MatchBtn.Visibility = showUpdate ? Visibility.Visible : Visibility.Collapsed;
        PingBtn.Visibility = showPing ? Visibility.Visible : Visibility.Collapsed;
        PersistServerListColumnWidths();
        UpdateServerListLiveColumns();
        PingBtn.ToolTip = "Refresh player counts + ping (ms) for servers on this tab";
        if (!keepSort && _liveListSort != LiveListSort.None)
            _liveListSort = LiveListSort.None;
        UpdateLiveSortHeaders();
    }

    void ServerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ServerSearchPlaceholder.Visibility = string.IsNullOrEmpty(ServerSearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Every keystroke reloads the list with the new search text.
        ReloadServers();
    }

    /// <summary>
    /// A null text becomes "", so callers can always test Length.
    /// </summary>
    string CurrentServerSearch() => ServerSearchBox.Text?.Trim() ?? "";

    /// <summary>
    /// An empty string means no map filter, which is the Any item with a null key.
    /// </summary>
    string CurrentMapFilter()
    {
        var key = _mapFilterSelected.MapKey;
        return string.IsNullOrEmpty(key) ? "" : key;
    }

    /// <summary>
    /// Demo entries count as the chernarusplus map, so only an empty filter or that map name
    /// matches them.
    /// </summary>
    static bool DemoMatchesMapFilter(string mapFilter) =>
        mapFilter.Length == 0 || string.Equals(mapFilter, "chernarusplus", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A server matches a non-empty filter only when the cache has info for its IP and port and the
    /// trimmed map equals the filter, ignoring case. A missing cache or a missing entry excludes
    /// the server.
    /// </summary>
    bool EntryMatchesMapFilter(ActiveServerEntry entry, string mapFilter)
    {
        if (mapFilter.Length == 0)
            return true;
        var info = _service.Cache?.Resolve(entry.Ip, entry.Port);
        return info is not null
            && string.Equals(info.Map?.Trim(), mapFilter, StringComparison.OrdinalIgnoreCase);
    }

    void RebuildMapFilterItems()
    {
        // Rebuilds the full list in this order: Any, then up to five normalised favourites, which
        // are also written back to settings, then discovered maps that are not already favourites.
        // The current selection is kept by key. With none selected, the saved setting is tried
        // instead, and a key that matches nothing falls back to Any.
        var keep = CurrentMapFilter();
        if (keep.Length == 0)
            keep = _settings.SelectedMapFilter?.Trim() ?? "";
        var favs = NormalizeFavouriteMaps(_settings.FavouriteMaps);
        _settings.FavouriteMaps = favs;
        var discovered = _service.ListDistinctMaps();
        var seen = new HashSet<string>(favs, StringComparer.OrdinalIgnoreCase);
        var all = new List<MapFilterItem> { MapFilterItem.Any };
        foreach (var name in favs)
            all.Add(new MapFilterItem(name, true));
        foreach (var name in discovered)
        {
            if (!seen.Contains(name))
                all.Add(new MapFilterItem(name, false));
        }

        _mapFilterAllItems = all;

        MapFilterItem? pick = null;
        if (keep.Length > 0)
        {
            pick = all.FirstOrDefault(i =>
                i.MapKey is not null
                && string.Equals(i.MapKey, keep, StringComparison.OrdinalIgnoreCase));
        }

        _mapFilterSelected = pick ?? MapFilterItem.Any;

        SyncMapFilterChosenFlags();
        SyncMapFilterCaption();
        ApplyMapFilterListView(preserveSelection: true);
    }

    void SyncMapFilterCaption()
    {
        // The caption, toggle border and chevron all switch to the chosen-map brush when a
        // specific map is selected. The star appears only when that map is a favourite.
        var item = _mapFilterSelected;
        var named = !string.IsNullOrEmpty(item.MapKey);
        var favStarred = named && item.IsFavourite;
        MapFilterCaption.Text = item.Display;
        MapFilterCaption.FontWeight = named ? FontWeights.SemiBold : FontWeights.Normal;
        MapFilterCaption.Foreground = named
            ? (Brush)FindResource("MapChosenBrush")
            : (Brush)FindResource("TextBrush");
        MapFilterCaptionStar.Visibility = favStarred ? Visibility.Visible : Visibility.Collapsed;
        MapFilterToggle.BorderBrush = named
            ? (Brush)FindResource("MapChosenBrush")
            : (Brush)FindResource("ButtonBorderBrush");
        MapFilterChevron.Stroke = named
            ? (Brush)FindResource("MapChosenBrush")
            : (Brush)FindResource("MutedBrush");
    }

    void SyncMapFilterChosenFlags()
    {
        foreach (var item in _mapFilterAllItems)
        {
            if (item.IsSeparator)
                continue;
            // && binds tighter than ||, so this reads as "both keys are null" or "the item key
            // matches the selected key, ignoring case". Separators are skipped and keep their
            // flag.
            item.IsChosen = item.MapKey is null && _mapFilterSelected.MapKey is null
                || item.MapKey is { } key
                && string.Equals(key, _mapFilterSelected.MapKey, StringComparison.OrdinalIgnoreCase);
        }
    }

    static int MapSearchRank(MapFilterItem item, string q)
    {
        // Returns 0 for prefix matches, and for the Any item or an empty query. It returns 1
        // otherwise. For example, query "ch" ranks "Charlie" 0 and "Delta" 1. This ranking only
        // orders maps and never hides them.
        if (q.Length == 0 || item.MapKey is null)
            return 0;
        var d = item.Display ?? item.MapKey;
        return d.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    }

    static IEnumerable<MapFilterItem> OrderMapsForSearch(IEnumerable<MapFilterItem> maps, string q)
        => maps.OrderBy(i => MapSearchRank(i, q))
            .ThenBy(i => i.Display ?? "", StringComparer.OrdinalIgnoreCase);

    void ApplyMapFilterListView(bool preserveSelection)
    {
        // Lays out Any first, then favourites, then the other maps. A separator is added only when
        // both blocks are non-empty. The query reorders items within each block but removes none.
        var q = MapFilterSearch.Text?.Trim() ?? "";
        var any = _mapFilterAllItems.Where(i => i.MapKey is null && !i.IsSeparator).ToList();

        var favBlock = OrderMapsForSearch(_mapFilterAllItems.Where(i => i.IsFavourite), q).ToList();
        var recentBlock = OrderMapsForSearch(
            _mapFilterAllItems.Where(i => !i.IsFavourite && i.MapKey is not null), q).ToList();

        var filtered = new List<MapFilterItem>();
        filtered.AddRange(any);
        filtered.AddRange(favBlock);
        if (favBlock.Count > 0 && recentBlock.Count > 0)
            filtered.Add(MapFilterItem.Separator);
        filtered.AddRange(recentBlock);

        // _suppressMapFilterUi is raised around setting ItemsSource and SelectedItem, and is
        // cleared in finally even if either assignment throws.
        _suppressMapFilterUi = true;
        try
        {
            MapFilterList.ItemsSource = filtered;
            if (preserveSelection)
            {
                // The selection is restored by key, ignoring case. When nothing matches,
                // SelectedItem becomes null.
                var hit = filtered.FirstOrDefault(i =>
                    i.MapKey is null && _mapFilterSelected.MapKey is null
                    || i.MapKey is { } k && string.Equals(k, _mapFilterSelected.MapKey, StringComparison.OrdinalIgnoreCase));
                MapFilterList.SelectedItem = hit;
            }
        }
        finally
        {
            _suppressMapFilterUi = false;
        }
    }

    static List<string> NormalizeFavouriteMaps(List<string>? raw)
    {
        // Trims entries, drops null or blank ones, removes duplicates ignoring case while keeping
        // the first spelling, and stops at five. For example, [" A ", "a", "", "B"] gives ["A",
        // "B"]. Null input gives an empty list.
        var outList = new List<string>();
        if (raw is null)
            return outList;
        foreach (var s in raw)
        {
            var t = s?.Trim() ?? "";
            if (t.Length == 0)
                continue;
            if (outList.Any(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase)))
                continue;
            outList.Add(t);
            if (outList.Count >= 5)
                break;
        }

        return outList;
    }

    void MapFilterToggle_Click(object sender, RoutedEventArgs e)
    {
        // Opening clears the search and rebuilds the list before showing the popup. Focus is
        // queued on the dispatcher at Input priority instead of being set directly, so it runs
        // after the current click handling finishes.
        if (MapFilterToggle.IsChecked == true)
        {
            MapFilterSearch.Text = "";
            MapFilterSearchPlaceholder.Visibility = Visibility.Visible;
            ApplyMapFilterListView(preserveSelection: true);
            MapFilterPopup.IsOpen = true;
            Dispatcher.BeginInvoke(
                new Func<bool>(() => MapFilterSearch.Focus()),
                System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            MapFilterPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// However the popup closes, including a click outside it, the toggle is unchecked so the two
    /// stay in step.
    /// </summary>
    void MapFilterPopup_Closed(object? sender, EventArgs e) =>
        MapFilterToggle.IsChecked = false;

    void MapFilterSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        MapFilterSearchPlaceholder.Visibility = string.IsNullOrEmpty(MapFilterSearch.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Text changes before the window has loaded still update the placeholder, but the list is
        // rebuilt only once IsLoaded is true.
        if (!IsLoaded)
            return;
        ApplyMapFilterListView(preserveSelection: true);
    }
}
