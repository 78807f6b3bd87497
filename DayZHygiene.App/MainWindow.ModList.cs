/*
 * Builds and maintains the mod list in the main window. ApplyModView rebuilds the displayed _mods
 * collection from _allMods using the current pane, owner mode, selection slice, search text and
 * sort column, then refreshes the headers, owner notes and Steam scan. The click and text handlers
 * change the pane, the sort, the search or the marks, then rebuild the view or recount the
 * selection. DescribeOwnerMod and OwnerDownloadBlockReason produce status text for server-owner
 * rows. ListedModRows merges _allMods and _mods without duplicates, so marking operations reach
 * rows whether or not they are currently shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Velopack;
using Forms = System.Windows.Forms;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null for local builds, server-side rows and id 0. Otherwise the first matching
    /// branch sets the activity: a pending or running update, a fresh copy, or a copy held by a
    /// running server. A played, unique row then gets a suffix. Example: an Updating row with no
    /// block reason, no active download session and owner auto update on gives "Will download when
    /// DayZ is closed and Steam is free". If the row is also played and unique, " · Also on a
    /// server you play" is appended.
    /// </summary>
    private string? DescribeOwnerMod(ModRow row, string? block, HashSet<ulong> played,
        IReadOnlyList<string> roots, string? workshop)
    {
        if (row.IsLocalBuild || row.IsServerSide || row.Id == 0) return null;

        string? activity = null;
        if (row.UpdateStatus is ModSteamFreshness.WorkshopOnDiskNotCopied or ModSteamFreshness.Updating)
        {
            activity = block != null ? block
                : IsDownloadSessionActive ? "Downloading"
                : _settings.OwnerAutoUpdateMods ? "Will download when DayZ is closed and Steam is free"
                : "Auto update for your server is off";
        }
        else if (_ownerJustCopied.Contains(row.Id))
        {
            // The upload wording is used only when some root is not a server install and no root
            // is one. Empty roots make both flags false, so the server-folder message is shown.
            bool serverHere = roots.Any(ServerFolderMods.IsServerInstall);
            bool uploadPending = roots.Any(r => !ServerFolderMods.IsServerInstall(r));
            activity = uploadPending && !serverHere
                ? "Copied into the folder on this PC. Upload it to the host when you restart there."
                : "Copied into the server folder. Restart the server when you choose.";
        }
        else if (roots.Any(r =>
                     ServerFolderMods.IsServerInstall(r) &&
                     CopyHeldBecauseServerIsRunning(r) &&
                     ServerFolderMods.WorkshopCopyPending(r, workshop, row.Id)))
            activity = "Workshop file is here. Copy waits until the server stops.";

        if (played.Contains(row.Id) && row.SelectionRole == SelectionRole.UniqueToSelection)
            activity = activity is null ? "Also on a server you play" : activity + " · Also on a server you play";

        return activity;
    }

    /// <summary>
    /// Checks are ordered and the first hit wins: DayZ client, then Steam, then blocking processes,
    /// then the watch note. Null means nothing is blocking.
    /// </summary>
    private string? OwnerDownloadBlockReason()
    {
        if (ProcessLock.IsDayZClientRunning())
            return "DayZ is open, so the download waits";
        if (!WorkshopDownloader.IsSteamRunning())
            return "Steam is not running";

        // Processes whose names start with DayZServer (any case) are dropped, so a running
        // dedicated server never blocks an owner download here.
        var blockers = ProcessLock.GetBlockingProcesses()
            .Where(b => !b.StartsWith("DayZServer", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (blockers.Count > 0)
            return $"Steam is busy ({blockers[0]}), so the download waits";

        if (!string.IsNullOrWhiteSpace(_ownerWatchNote))
        {
            // Only the first line of the watch note is used. Lines starting with "Copied" or "Mods
            // match" are not treated as blocks.
            var first = _ownerWatchNote.Split('\n', 2)[0].Trim();
            // Longer lines are cut to 87 characters plus an ellipsis, so a returned note is at
            // most 88 characters.
            if (first.Length > 0 &&
                !first.StartsWith("Copied", StringComparison.OrdinalIgnoreCase) &&
                !first.StartsWith("Mods match", StringComparison.OrdinalIgnoreCase))
                return first.Length <= 90 ? first : first[..87] + "…";
        }

        return null;
    }

    /// <summary>
    /// _mods is cleared first, so every call fully rebuilds the visible list. The pane-specific
    /// filtering runs first, then search, then sorting, and the after-fill refreshes come last.
    /// </summary>
    private void ApplyModView()
    {
        _mods.Clear();
        IEnumerable<ModRow> source = _allMods;
        // With Always-keep hidden, pinned rows are also unmarked, so a hidden row cannot stay
        // marked.
        if (!_settings.ShowAlwaysKeep)
        {
            foreach (var pinned in _allMods.Where(m => m.Tag == ModTag.Pinned || m.Model.IsPinned))
                pinned.IsSelected = false;
            source = source.Where(m => m.Tag != ModTag.Pinned && !m.Model.IsPinned);
        }

        // With no pane open, the list stays empty and the method returns before notes, the
        // outdated chip and the Steam scan are updated.
        if (_pane == PaneMode.None)
        {
            UpdateSortHeaders();
            return;
        }

        if (_pane == PaneMode.DiskAll)
        {
            if (_ownerDesk)
            {
                // Owner desk shows only mods used by the owner's servers, plus local-build rows
                // for servers flagged IsMine.
                var ownerIds = OwnerServerModIds();
                source = source.Where(m => ownerIds.Contains(m.Id));
                source = source.Concat(LocalBuildRowsFor(_service.ActiveState.Servers.Where(s => s.IsMine)));
            }
            // Roles are reset here so values left over from a Selection view do not drive slices,
            // Uncheck shared or owner notes while viewing all disk mods.
            foreach (var row in source)
            {
                row.SelectionRole = SelectionRole.None;
                row.SameIpOnly = false;
            }
        }
        else if (_pane == PaneMode.Leftovers)
        {
            source = source.Where(m => m.Tag == ModTag.Unused);
        }
        else
        {
            if (_ownerMods)
            {
                // OwnerSelectionMods replaces the earlier source, so the pinned filter has to be
                // applied again.
                source = OwnerSelectionMods();
                if (!_settings.ShowAlwaysKeep)
                    source = source.Where(m => m.Tag != ModTag.Pinned && !m.Model.IsPinned);

                // Unique excludes local builds, server-side rows, same-IP-only rows and pinned
                // rows. Shared includes same-IP-only rows alongside truly shared ones.
                source = _selSlice switch
                {
                    SelectionSlice.UniqueToSelection => source.Where(m => m is
                    {
                        IsLocalBuild: false, IsServerSide: false,
                        SelectionRole: SelectionRole.UniqueToSelection,
                        SameIpOnly: false, Tag: not ModTag.Pinned, Model.IsPinned: false
                    }),
                    SelectionSlice.SharedWithOtherActive => source.Where(m => m is
                    {
                        IsLocalBuild: false, IsServerSide: false
                    } && (m.SelectionRole == SelectionRole.SharedWithOtherActive || m.SameIpOnly) &&
                    m.Tag != ModTag.Pinned && !m.Model.IsPinned),
                    _ => source
                };
            }
            else
            {
                var selectedEndpoints = SelectedEndpoints();
                var keepEndpoints = KeepEndpoints();
                var otherKeepServers = keepEndpoints.Where(k => !selectedEndpoints.Contains(k)).ToList();
                var selectedIps = selectedEndpoints.Select(e => e.Ip).ToHashSet(StringComparer.OrdinalIgnoreCase);
                HashSet<EndpointKey> shownEndpoints = EndpointsIncludingCutOffSiblings(selectedEndpoints, keepEndpoints);
                // Keeps only mods used by at least one endpoint in the selection, widened by
                // EndpointsIncludingCutOffSiblings.
                source = source.Where(m => m.Model.UsedBy.Any(shownEndpoints.Contains));

                // The Select mutates each row's role as a side effect. Because it is lazy, roles
                // are assigned when the later slice or sort enumerates the sequence.
                source = source.Select(m =>
                {
                    if (m.Tag == ModTag.Pinned || m.Model.IsPinned)
                    {
                        m.SelectionRole = SelectionRole.None;
                        m.SameIpOnly = false;
                        return m;
                    }

                    var keptHere = m.Model.UsedBy.Where(keepEndpoints.Contains).ToList();
                    // A mod counts as shared when a keep endpoint using it belongs to an
                    // unselected keep server whose IP is not an IP of any selected server.
                    var shared = keptHere.Any(u => otherKeepServers.Any(o => o.Equals(u)) && !selectedIps.Contains(u.Ip));
                    var sameIp = otherKeepServers.Any(o =>
                                     selectedEndpoints.Any(s => o.Ip.Equals(s.Ip, StringComparison.OrdinalIgnoreCase) && ShortListCannotRuleOut(o, s)))
                                 || keptHere.Any(u => selectedIps.Contains(u.Ip) && !selectedEndpoints.Contains(u));

                    m.SelectionRole = shared ? SelectionRole.SharedWithOtherActive : SelectionRole.UniqueToSelection;
                    // SameIpOnly can be true only for rows that are not shared.
                    m.SameIpOnly = !shared && sameIp;
                    return m;
                });

                source = _selSlice switch
                {
                    SelectionSlice.UniqueToSelection => source.Where(m =>
                        m.SelectionRole == SelectionRole.UniqueToSelection && m is
                        {
                            Tag: not ModTag.Pinned, Model.IsPinned: false
                        }),
                    SelectionSlice.SharedWithOtherActive => source.Where(m =>
                        m.SelectionRole == SelectionRole.SharedWithOtherActive && m is
                        {
                            Tag: not ModTag.Pinned, Model.IsPinned: false
                        }),
                    _ => source
                };
            }
        }

        // UpdateRank is always the primary sort key, whatever the column or direction. Updating
        // rows come first, then not-copied, folder-outdated and failed checks, then other rows,
        // with local builds and server-side rows last.
        static int UpdateRank(ModRow m)
        {
            if (m.IsLocalBuild || m.IsServerSide) return 5;
            return m.UpdateStatus switch
            {
                ModSteamFreshness.Updating => 0,
                ModSteamFreshness.WorkshopOnDiskNotCopied => 1,
                ModSteamFreshness.ServerFolderOutdated => 2,
                ModSteamFreshness.CheckFailed => 3,
                _ => 4
            };
        }

        if (!string.IsNullOrWhiteSpace(_modSearch))
        {
            // Search matches a case-insensitive substring of the name or of the decimal mod id.
            var q = _modSearch.Trim();
            source = source.Where(m =>
                m.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                m.Id.ToString().Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        // Undated mods sort last in both directions, because ascending uses DateTime.MaxValue and
        // descending uses MinValue. Most columns break ties by Name. The default order is largest
        // size first.
        IEnumerable<ModRow> sorted = _sortColumn switch
        {
            "Kind" when _sortAscending => source.OrderBy(UpdateRank).ThenBy(m => m.FriendlyTag)
                .ThenBy(m => m.Name),
            "Kind" => source.OrderBy(UpdateRank).ThenByDescending(m => m.FriendlyTag)
                .ThenBy(m => m.Name),
            "Name" when _sortAscending => source.OrderBy(UpdateRank).ThenBy(m => m.Name),
            "Name" => source.OrderBy(UpdateRank).ThenByDescending(m => m.Name),
            "Id" when _sortAscending => source.OrderBy(UpdateRank).ThenBy(m => m.Id),
            "Id" => source.OrderBy(UpdateRank).ThenByDescending(m => m.Id),
            "Size" when _sortAscending => source.OrderBy(UpdateRank).ThenBy(m => m.Model.SizeBytes)
                .ThenBy(m => m.Name),
            "Size" => source.OrderBy(UpdateRank).ThenByDescending(m => m.Model.SizeBytes)
                .ThenBy(m => m.Name),
            "Updated" when _sortAscending => source.OrderBy(UpdateRank).ThenBy(m => m.Model.UpdatedUtc ?? DateTime.MaxValue)
                .ThenBy(m => m.Name),
            "Updated" => source.OrderBy(UpdateRank).ThenByDescending(m => m.Model.UpdatedUtc ?? DateTime.MinValue)
                .ThenBy(m => m.Name),
            _ => source.OrderBy(UpdateRank).ThenByDescending(m => m.Model.SizeBytes).ThenBy(m => m.Name)
        };

        foreach (var row in sorted)
            _mods.Add(row);
        // Notes are stamped only after _mods is filled, since they are written onto the listed
        // rows.
        StampOwnerModNotes();

        UpdateSortHeaders();
        if (_pane == PaneMode.Leftovers || _pane == PaneMode.DiskAll || _pane == PaneMode.Selection)
            ApplyModsPaneContext();
        UpdateModsOutdatedChip();
        // _suppressModScan lets callers rebuild the view without starting a Steam freshness scan.
        if (!_suppressModScan)
            KickModSteamScan();
    }

    private void ApplyDiskModsButton()
    {
        if (_settingsOpen)
        {
            DiskModsBtn.Visibility = Visibility.Collapsed;
            return;
        }

        // Outside settings, the button shows on the owner desk or the Active tab. Its label
        // differs between owner and player mode.
        DiskModsBtn.Visibility = _ownerDesk || IsActiveTab
            ? Visibility.Visible : Visibility.Collapsed;
        DiskModsBtn.Content = _ownerDesk ? "Mods on disk" : "All Mods on disk";
    }

    private void ApplyDiskListFade(bool showDiskAll)
    {
        // When all disk mods are shown in player mode, the center pane is dimmed to 35% and stops
        // taking clicks. Owner mode never fades it.
        var fade = showDiskAll && !_ownerDesk;
        CenterPane.Opacity = fade ? 0.35 : 1.0;
        CenterPane.IsHitTestVisible = !fade;
    }

    private void DiskMods_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsOpen)
            CloseSettings(refreshFind: false);
        if (_dlTrackerUiOpen)
            ShowDownloadPane(false);

        // Outside the owner desk and the Active tab, the toggle is undone and nothing else
        // happens.
        if (!_ownerDesk && !IsActiveTab)
        {
            DiskModsBtn.IsChecked = false;
            return;
        }

        if (_pane == PaneMode.DiskAll)
        {
            // A second click leaves DiskAll. It returns to Selection only when servers are
            // selected on the Active tab or in owner mods, otherwise to no pane.
            var back = (IsActiveTab || _ownerMods) && ServerList.SelectedItems.Count > 0
                ? PaneMode.Selection
                : PaneMode.None;
            SetPane(back);
            return;
        }

        SetPane(PaneMode.DiskAll);
        BannerSubText.Text = _ownerDesk
            ? "Mods on disk for the servers you run."
            : "Workshop folders on this PC.";
        if (_ownerDesk)
            RefreshOwnerDiskModsAsync();
    }

    private void MarkVisible_Click(object sender, RoutedEventArgs e)
    {
        if (_pane == PaneMode.None)
        {
            Alert("DayZ Hygiene", "Open Unused mods, Mods on disk, or select Active server(s) first.");
            return;
        }

        var activeCount = _service.ActiveState.Servers.Count(s => s.IsActive);
        // The warning fires only when more than one server is active, at least as many rows are
        // selected as there are active servers, and the slice is not Unique. Cancelling aborts the
        // marking.
        if (_pane == PaneMode.Selection &&
            _selSlice != SelectionSlice.UniqueToSelection &&
            ServerList.SelectedItems.Count >= activeCount &&
            activeCount > 1 &&
            !Confirm("Large mark set",
                     "Every Active server is selected and you’re not on Unique.\n\n" +
                     "Mark visible can cover most of your keep pile (100GB+).\n\n" +
                     "OK = mark anyway\nCancel = prefer Unique or Unused mods"))
            return;

        if (_pane == PaneMode.DiskAll)
        {
            // The disk-wide confirmation is asked only when 20 or more rows can be marked.
            var markable = _mods.Count(m => m.CanSelect);
            if (markable >= 20 &&
                !Confirm("Mark all on disk",
                         $"Mark {markable} Workshop mods for Steam cleanup?\n\n" +
                         "Always-keep stays unmarked (DayZ Editor Loader, etc.).\n" +
                         "Shared with Favourites can still be removed — Unfav first if you still play those packs.\n\n" +
                         "OK = mark · Cancel = leave unmarked"))
                return;
        }

        foreach (var m in _mods)
        {
            if (!_settings.ShowAlwaysKeep && (m.Tag == ModTag.Pinned || m.Model.IsPinned))
            {
                m.IsSelected = false;
                continue;
            }

            // Marking sets each visible row to its CanSelect value, so rows that cannot be
            // selected are also cleared.
            m.IsSelected = m.CanSelect;
        }
        UpdateSelectionText();
    }

    private void UncheckShared_Click(object sender, RoutedEventArgs e)
    {
        // Uses ListedModRows, so shared rows that are marked but currently hidden are also
        // unchecked.
        var toUncheck = ListedModRows()
            .Where(x => x.IsSelected && x.SelectionRole == SelectionRole.SharedWithOtherActive)
            .ToList();

        foreach (var m in toUncheck)
            m.IsSelected = false;

        UpdateSelectionText();
        // The message overwrites the count text set just above, only when nothing was unchecked.
        if (toUncheck.Count == 0)
            SelectionText.Text = "No shared mods were marked.";
    }

    private void ClearMarks_Click(object sender, RoutedEventArgs e)
    {
        ClearAllMarks();
        // The view is rebuilt after clearing, and the selection text is refreshed after the
        // rebuild.
        ApplyModView();
        UpdateSelectionText();
    }

    private void ClearAllMarks()
    {
        foreach (var m in ListedModRows())
            m.IsSelected = false;
    }

    private void ModCheck_Changed(object sender, RoutedEventArgs e) => UpdateSelectionText();

    private void ModSearch_Changed(object sender, TextChangedEventArgs e)
    {
        _modSearch = ModSearchBox.Text ?? "";
        ApplyModView();
    }

    private void ModHeader_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader header || header.Column is null) return;
        var key = header.Column == ColKind ? "Kind"
            : header.Column == ColSize ? "Size"
            : header.Column == ColUpdated ? "Updated"
            : header.Column == ColName ? "Name"
            : header.Column == ColId ? "Id"
            : null;
        if (key is null) return;

        // Clicking the current column flips direction. A new column starts ascending only for Name
        // and Kind, and descending for Size, Updated and Id.
        if (string.Equals(_sortColumn, key, StringComparison.Ordinal))
            _sortAscending = !_sortAscending;
        else
        {
            _sortColumn = key;
            _sortAscending = key is "Name" or "Kind";
        }

        ApplyModView();
    }

    private void UpdateSortHeaders()
    {
        string Mark(string title, string key) =>
            string.Equals(_sortColumn, key, StringComparison.Ordinal)
                ? $"{title} {(_sortAscending ? "▲" : "▼")}" : title;

        ColKind.Header = Mark("Kind", "Kind");
        ColSize.Header = Mark("Size", "Size");
        ColUpdated.Header = Mark("Updated", "Updated");
        ColName.Header = Mark("Name", "Name");
        // The Id header is only refreshed while the Id column has a width above zero.
        if (ColId.Width > 0)
            ColId.Header = Mark("Id", "Id");
    }

    /// <summary>
    /// _allMods is yielded first, then rows that appear only in _mods. The set stops a row held in
    /// both from being yielded twice.
    /// </summary>
    private IEnumerable<ModRow> ListedModRows()
    {
        var seen = new HashSet<ModRow>();
        foreach (var r in _allMods)
            if (seen.Add(r)) yield return r;
        foreach (var r in _mods)
            if (seen.Add(r)) yield return r;
    }

    /// <summary>
    /// Pinned rows are left out even when IsSelected is true.
    /// </summary>
    private List<ModRow> MarkedModRows() =>
        ListedModRows().Where(m => m.IsSelected && m.Tag != ModTag.Pinned && !m.Model.IsPinned).ToList();
}
