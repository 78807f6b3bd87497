/*
 * Keeps the mods pane's hint line and its outdated/missing chip in step with the pane mode and the
 * current mod rows, and checks those rows against Steam. KickModSteamScan bumps a generation
 * counter and starts a debounced scan. The scan either queries Steam or falls back to seeding
 * freshness from disk, writes each row's status through ApplySteamStateToRow, then redraws the
 * view. A scan whose generation is no longer current drops its results, so only the latest request
 * touches the rows. Refresh, verify and repair handlers re-read server mod lists before
 * reclassifying and starting verification, and the host-note helpers cancel and clear the host
 * info block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DayZHygiene.Core;

namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Picks the hint text from the pane mode. DiskAll and Leftovers return early after
        /// refreshing the chip, and DiskAll also syncs the kind column. Selection and any other
        /// mode fall through to the chip update at the end.
        /// </summary>
        private void ApplyModsPaneContext()
        {
            if (_pane == PaneMode.DiskAll)
            {
                if (_ownerDesk)
                {
                    // On the owner desk the hint depends on how many tracked servers are marked
                    // IsMine; with none, the user is told to add a server first, whatever _mods
                    // holds.
                    var serverCount = System.Linq.Enumerable.Count(
                        _service.ActiveState.Servers,
                        static (ActiveServerEntry s) => s.IsMine);
                    // Local and server-side rows have no Workshop copy, so they are left out of
                    // the outdated total. Both Outdated and Missing count here.
                    var needsUpdate = System.Linq.Enumerable.Count(
                        _mods,
                        static (ModRow m) => !m.IsLocalBuild && !m.IsServerSide
                            && m.UpdateStatus is ModSteamFreshness.Outdated or ModSteamFreshness.Missing);
                    var localBuilds = System.Linq.Enumerable.Count(_mods, static (ModRow m) => m.IsLocalBuild);
                    var serverOnly = System.Linq.Enumerable.Count(_mods, static (ModRow m) => m.IsServerSide);
                    // Worked example: localBuilds = 2 and serverOnly = 1 gives " 2 are local
                    // builds, not on Workshop yet. 1 is server-side only."
                    var localNote =
                        localBuilds == 1 ? " 1 is a local build, not on Workshop yet." :
                        localBuilds == 0 ? "" :
                        $" {localBuilds} are local builds, not on Workshop yet.";
                    if (serverOnly > 0)
                        localNote += serverOnly == 1
                            ? " 1 is server-side only."
                            : $" {serverOnly} are server-side only.";

                    ModsHintText.Text = serverCount > 0
                        ? (_mods.Count > 0
                            ? (needsUpdate > 0
                                ? $"{_mods.Count} mods your server uses, on this PC. {needsUpdate} outdated or missing.{localNote}"
                                : $"{_mods.Count} mods your server uses, on this PC.{localNote}")
                            : "No mod list yet. Hygiene reads it from the running server.")
                        : "Add a server first. This list is the mods that server uses, not every Workshop folder.";
                }
                else
                {
                    // Outside the owner desk the list is every Workshop folder, and b sums
                    // SizeBytes across all rows for the FormatGb total.
                    var n = _mods.Count;
                    var b = System.Linq.Enumerable.Sum(_mods, static (ModRow m) => m.Model.SizeBytes);
                    ModsHintText.Text = n > 0
                        ? $"Every Workshop folder on this PC · {n} · {FormatGb(b)}. Not one server's list. Always-keep stays unmarked."
                        : "No Workshop folders found under your Steam content path.";
                }

                UpdateModsOutdatedChip();
                SyncDiskKindColumn();
                return;
            }

            if (_pane == PaneMode.Leftovers)
            {
                // With no classification result yet, the count falls back to 0, so the explanatory
                // text shows instead of a total.
                var n = _lastClassify?.UnusedCount ?? 0;
                ModsHintText.Text = n > 0
                    ? $"{n} unused · {FormatGb(_lastClassify?.UnusedBytes ?? 0)}."
                    : (_ownerMods
                        ? "Unused = not on any Active server. Server-side mods stay protected."
                        : "Unused = not on any Active server.");
                UpdateModsOutdatedChip();
                return;
            }

            if (_pane == PaneMode.Selection)
            {
                var selected = ServerList.SelectedItems.Count;
                // unique leaves out local builds and server-side rows, the same rule as the
                // outdated count, while shared counts every row with the shared role.
                var unique = System.Linq.Enumerable.Count(
                    _mods,
                    static (ModRow m) => !m.IsLocalBuild && !m.IsServerSide
                        && m.SelectionRole == SelectionRole.UniqueToSelection);
                var shared = System.Linq.Enumerable.Count(
                    _mods,
                    static (ModRow m) => m.SelectionRole == SelectionRole.SharedWithOtherActive);
                var local = System.Linq.Enumerable.Count(_mods, static (ModRow m) => m.IsLocalBuild);
                var serverOnly = System.Linq.Enumerable.Count(_mods, static (ModRow m) => m.IsServerSide);
                var localNote = local == 1 ? " · 1 local build" : local == 0 ? "" : $" · {local} local builds";
                if (serverOnly > 0)
                    localNote += serverOnly == 1 ? " · 1 server-side" : $" · {serverOnly} server-side";

                if (_ownerMods)
                {
                    // The owner view splits out SameIpOnly rows as Linked. uniqueOnly is unique
                    // minus those rows, so a linked row is counted under Linked and not under
                    // Unique.
                    var linked = System.Linq.Enumerable.Count(_mods, static (ModRow m) => m.SameIpOnly);
                    var uniqueOnly = System.Linq.Enumerable.Count(
                        _mods,
                        static (ModRow m) => !m.IsLocalBuild && !m.IsServerSide
                            && m.SelectionRole == SelectionRole.UniqueToSelection
                            && !m.SameIpOnly);
                    if (_selSlice == SelectionSlice.UniqueToSelection)
                        ModsHintText.Text = uniqueOnly > 0
                            ? (selected > 1
                                ? $"Unique across {selected} servers you run · {uniqueOnly} in view."
                                : $"Unique = only this server · {uniqueOnly} in view.")
                            : "Unique = only this server. Linked / Shared sit on the Shared filter.";
                    else if (_selSlice == SelectionSlice.SharedWithOtherActive)
                    {
                        // Example: 3 linked and 2 shared gives "5 in view (3 Linked · 2 different
                        // address)"; when only one kind is present, the message names just that
                        // kind.
                        var anyShared = linked + shared;
                        ModsHintText.Text = anyShared > 0
                            ? (linked > 0 && shared > 0
                                ? $"Also on another server you run · {anyShared} in view ({linked} Linked · {shared} different address)."
                                : linked > 0
                                    ? $"Linked = other maps on this address · {linked} in view."
                                    : $"Shared with a different address · {shared} in view.")
                            : "Shared = also on another server you run (Linked same address, or a different address).";
                    }
                    else
                    {
                        var linkNote = linked > 0 ? $" · {linked} linked" : "";
                        ModsHintText.Text = selected > 1
                            ? $"{selected} servers · {_mods.Count} mods ({uniqueOnly} Unique{linkNote} · {shared} Shared{localNote})."
                            : $"This server · {_mods.Count} mods ({uniqueOnly} Unique{linkNote} · {shared} Shared{localNote}).";
                    }
                }
                else if (_selSlice == SelectionSlice.UniqueToSelection)
                {
                    var linked = System.Linq.Enumerable.Count(_mods, static (ModRow m) => m.SameIpOnly);
                    // When _cutOffSiblingList is set, every Unique message gets a note that the
                    // other maps on this address were included.
                    var withCutoffNote = _cutOffSiblingList
                        ? " Some mods are missing from this server's list, so the other maps on this address are included."
                        : "";
                    ModsHintText.Text = unique == 0
                        ? "Nothing here is only yours. A different server still needs the rest, so those sit on Shared." + withCutoffNote
                        : linked > 0
                            ? $"Unique · {unique} in view · {linked} linked (other maps on this address)." + withCutoffNote
                            : $"Unique · {unique} in view. No other server needs these." + withCutoffNote;
                }
                else if (_selSlice == SelectionSlice.SharedWithOtherActive)
                    ModsHintText.Text = shared > 0
                        ? $"Shared with a different server · {shared} in view."
                        : "Shared = a server on a different address still needs these.";
                else
                    ModsHintText.Text = selected > 1
                        ? $"{selected} marked · {_mods.Count} mods ({unique} Unique · {shared} Shared)."
                        : $"Marked server · {_mods.Count} mods ({unique} Unique · {shared} Shared).";
            }

            UpdateModsOutdatedChip();
        }

        /// <summary>Pane notice — Steam outdated or missing counts.</summary>
        private void UpdateModsOutdatedChip()
        {
            // The chip can be null before the control tree exists, so the method returns without
            // touching it.
            if (ModsOutdatedChip == null) return;

            // The chip is hidden outside the three mods panes. On a tab that is not active it is
            // also hidden, unless the pane is DiskAll or the owner mods view is on;
            // KickModSteamScan uses the same gate.
            var inModsPane = _pane is PaneMode.DiskAll or PaneMode.Leftovers or PaneMode.Selection;
            if (!inModsPane || (!IsActiveTab && _pane != PaneMode.DiskAll && !_ownerMods))
            {
                ModsOutdatedChip.Visibility = Visibility.Collapsed;
                return;
            }

            // With ShowAlwaysKeep off, rows pinned by tag or by model are left out, so the counts
            // match a list without always-keep rows.
            var rows = _settings.ShowAlwaysKeep ? _mods : System.Linq.Enumerable.Where(_mods, m => m.Tag != ModTag.Pinned && !m.Model.IsPinned);
            var outdated = System.Linq.Enumerable.Count(rows, m => m.UpdateStatus == ModSteamFreshness.Outdated);
            var missing = System.Linq.Enumerable.Count(rows, m => m.UpdateStatus == ModSteamFreshness.Missing);
            // The text is cleared as well as hidden, so an old count cannot reappear when the chip
            // is next shown.
            if (outdated <= 0 && missing <= 0)
            {
                ModsOutdatedChip.Visibility = Visibility.Collapsed;
                ModsOutdatedChip.Text = "";
                return;
            }

            var parts = new List<string>();
            if (outdated > 0) parts.Add(outdated == 1 ? "1 outdated" : $"{outdated} outdated");
            if (missing > 0) parts.Add(missing == 1 ? "1 missing" : $"{missing} missing");
            // Example: 2 outdated and 1 missing gives "2 outdated · 1 missing".
            ModsOutdatedChip.Text = string.Join(" · ", parts);
            ModsOutdatedChip.Visibility = Visibility.Visible;
        }

        private void KickModSteamScan()
        {
            // Starts a Steam freshness check for the current rows. When Steam is not running,
            // freshness is seeded from disk and the chip is redrawn synchronously instead.
            var diskAll = _pane == PaneMode.DiskAll;
            if ((!IsActiveTab && !diskAll && !_ownerMods) || _pane is not (PaneMode.DiskAll or PaneMode.Leftovers or PaneMode.Selection))
                return;
            if (_mods.Count == 0) return;
            if (!WorkshopDownloader.IsSteamRunning())
            {
                SeedDiskModFreshness(_mods);
                UpdateModsOutdatedChip();
                return;
            }

            // Ids are de-duplicated, and local builds, server-side rows and id 0 are skipped,
            // because they have no Workshop item to query.
            var ids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(_mods, m => !m.IsLocalBuild && !m.IsServerSide && m.Id != 0),
                m => m.Id)));
            // Each kick bumps _modScanGen and discards the returned task. Any earlier scan still
            // waiting or querying then sees a newer generation and stops.
            var gen = ++_modScanGen;
            var _ = DebouncedScanModsSteamStatusAsync(ids, gen);
        }

        private async System.Threading.Tasks.Task DebouncedScanModsSteamStatusAsync(List<ulong> ids, int gen)
        {
            try
            {
                // The 400 ms wait lets a burst of kicks collapse into one scan; if the delay
                // throws, this scan is simply abandoned.
                await System.Threading.Tasks.Task.Delay(400).ConfigureAwait(true);
            }
            catch
            {
                return;
            }
            // Only the newest kick gets past the delay.
            if (gen != _modScanGen) return;
            await ScanModsSteamStatusAsync(ids, gen).ConfigureAwait(true);
        }

        private async System.Threading.Tasks.Task ScanModsSteamStatusAsync(List<ulong> ids, int gen)
        {
            try
            {
                // In a Steam quiet period, with blocking processes and no open DayZ Steam session,
                // or when Steam cannot be made ready, the scan seeds freshness from disk for the
                // requested ids across _allMods and skips the query. The chip is redrawn only if
                // this scan is still the newest.
                if (SteamHostInQuietPeriod(out var quietReason))
                {
                    SeedDiskModFreshness(System.Linq.Enumerable.Where(_allMods, x => ids.Contains(x.Id)));
                    if (gen == _modScanGen) UpdateModsOutdatedChip();
                    return;
                }

                if (ProcessLock.GetBlockingProcesses().Count > 0 && !WorkshopDownloader.HasDayZSteamSession)
                {
                    SeedDiskModFreshness(System.Linq.Enumerable.Where(_allMods, x => ids.Contains(x.Id)));
                    if (gen == _modScanGen) UpdateModsOutdatedChip();
                    return;
                }
                IReadOnlyList<ModSteamState> raw;
                // An open DayZ Steam session is queried directly; otherwise
                // EnsureSteamReadyForWorkshop(false) must return null before the query runs.
                if (WorkshopDownloader.HasDayZSteamSession)
                    raw = await WorkshopDownloader.QueryModSteamStateAsync(ids).ConfigureAwait(true);
                else
                {
                    var openErr = WorkshopDownloader.EnsureSteamReadyForWorkshop(false);
                    if (openErr != null)
                    {
                        SeedDiskModFreshness(System.Linq.Enumerable.Where(_allMods, x => ids.Contains(x.Id)));
                        if (gen == _modScanGen) UpdateModsOutdatedChip();
                        return;
                    }
                    raw = await WorkshopDownloader.QueryModSteamStateAsync(ids).ConfigureAwait(true);
                }

                // A newer kick during the await makes these results stale, so they are dropped
                // before any row is changed.
                if (gen != _modScanGen) return;

                // Results are keyed by id and applied to every row in _allMods, not only the
                // visible _mods. A row with no returned state keeps its current status.
                var states = System.Linq.Enumerable.ToDictionary(raw, s => s.Id);
                foreach (var row in _allMods)
                {
                    if (!states.TryGetValue(row.Id, out var st)) continue;
                    var diskOk = _service.WorkshopModReadyOnDisk(row.Id);
                    ApplySteamStateToRow(row, st, diskOk);
                }

                if (_pane is PaneMode.DiskAll or PaneMode.Leftovers or PaneMode.Selection)
                {
                    // The flag is held true while ApplyModView rebuilds the view and is cleared in
                    // finally, so an exception from the rebuild cannot leave it set.
                    _suppressModScan = true;
                    try
                    {
                        ApplyModView();
                    }
                    finally
                    {
                        _suppressModScan = false;
                    }
                }
                else
                    UpdateModsOutdatedChip();
            }
            catch
            {
            }
            finally
            {
                // This runs on every path, including the early returns and swallowed errors, so
                // the DayZ Steam session release is never skipped.
                ReleaseDayZSteamSessionUnlessDownloading();
            }
        }

        private void ApplySteamStateToRow(ModRow row, ModSteamState st, bool diskOk)
        {
            // The row status comes from Steam's reported state combined with three on-disk checks
            // from _service: a stale ACF record, a local copy behind the remote time or size, and
            // a staging folder.
            var acfStale = _service.WorkshopModAcfStale(row.Id);
            var localBehind = _service.WorkshopLocalBehindRemote(row.Id, st.RemoteUpdatedUtc, st.RemoteSizeBytes);
            var stagingBusy = st.Freshness == ModSteamFreshness.Updating
                || _service.WorkshopDownloadStagingPresent(row.Id);

            // The checks run in priority order: an active download or staging folder wins over
            // missing, and missing wins over outdated. A half-downloaded mod therefore never shows
            // as Missing or Outdated.
            if (stagingBusy)
            {
                row.UpdateStatus = ModSteamFreshness.Updating;
                row.JustUpdatedFlash = false;
                return;
            }
            if (!diskOk)
            {
                row.UpdateStatus = ModSteamFreshness.Missing;
                row.JustUpdatedFlash = false;
                return;
            }

            // Any one of four signals marks the row Outdated: Steam's NeedsUpdate, Steam's own
            // Outdated freshness, a stale ACF record, or a local copy behind the remote.
            if (st.NeedsUpdate || st.Freshness == ModSteamFreshness.Outdated || acfStale || localBehind)
            {
                row.UpdateStatus = ModSteamFreshness.Outdated;
                row.JustUpdatedFlash = false;
                return;
            }

            // For an up-to-date row, the flash is shown once when its id was in
            // _modJustUpdatedIds. Remove consumes the id, so later scans do not flash the row
            // again.
            row.UpdateStatus = ModSteamFreshness.UpToDate;
            if (_modJustUpdatedIds.Remove(row.Id))
                row.JustUpdatedFlash = true;
            else
                row.JustUpdatedFlash = false;
        }

        private List<ModRow> ModsForVerifyAction()
        {
            // Checkbox-marked rows win. If none are marked, the focused list row is used, and with
            // neither the result is an empty list.
            var marked = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_mods, m => m.IsSelected));
            if (marked.Count > 0) return marked;
            if (ModList.SelectedItem is ModRow one) return new List<ModRow> { one };
            return new List<ModRow>();
        }

        private async void RefreshModLists_Click(object sender, RoutedEventArgs e)
        {
            await RefreshModListsAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Deliberate mod-list re-read from the running / selected server, then Steam recheck.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshModListsAsync()
        {
            BannerSubText.Text = "Refreshing mod lists…";
            SeedLocalServerFromInstall();

            // The roster is the multi-selected servers, or the focused server when none are
            // multi-selected.
            var roster = new List<ServerRow>();
            foreach (ServerRow row in ServerList.SelectedItems)
                roster.Add(row);
            if (roster.Count == 0 && ServerList.SelectedItem is ServerRow focused)
                roster.Add(focused);

            foreach (var row in roster)
            {
                // Each server's list is re-read with force, and a failure on one server does not
                // stop the rest. For an own server, the local server seed runs again after the
                // read.
                try { await EnsureLiveModsForEntryAsync(row.Entry, force: true).ConfigureAwait(true); }
                catch { /* best effort */ }
                if (row.Entry.IsMine)
                    SeedLocalServerFromInstall();

                // For an own server whose folder is a server install, the start command is
                // rewritten with the freshly cached mod ids. It uses the game port read from the
                // folder when there is one, otherwise the entry's port.
                var folder = FolderForServer(row.Entry);
                if (row.Entry.IsMine && !string.IsNullOrWhiteSpace(folder) && ServerFolderMods.IsServerInstall(folder))
                {
                    try
                    {
                        var port = ServerFolderMods.TryReadGamePort(folder) ?? row.Entry.Port;
                        ServerLaunch.RewriteStartCmd(folder, port, row.Entry.CachedModIds);
                    }
                    catch { /* ignore */ }
                }
            }

            // Apply the refreshed lists without stuffing every row into _modJustUpdatedIds.
            _modJustUpdatedIds.Clear();
            foreach (var m in _allMods)
                m.JustUpdatedFlash = false;
            // Reclassify and ReloadServers run before KickModSteamScan, so the scan reads _mods
            // after the new lists are applied.
            Reclassify();
            ReloadServers();
            if (IsMineTab) UpdateOwnerDesk();
            KickModSteamScan();
            BannerSubText.Text =
                "Mod list refreshed from disk / server. Steam OK means Workshop file matches Steam — not that the mod author fixed a script error.";
        }

        private async void VerifySelectedMods_Click(object sender, RoutedEventArgs e)
        {
            // Verifies without repair, using the ids of the marked rows or else the focused row.
            await VerifyModsAsync(ModsForVerifyAction().Select(m => m.Id).ToList(), forceRepair: false).ConfigureAwait(true);
        }

        /// <summary>Download missing / broken Workshop folders for the marked or selected rows.</summary>
        private async void RepairSelectedMods_Click(object sender, RoutedEventArgs e)
        {
            // Marked ids are taken before the refresh, because the refresh calls Reclassify and
            // ReloadServers.
            var marked = ModsForVerifyAction().Select(m => m.Id).ToHashSet();

            // Pull the selected server's current mod list first. If a mod is gone from the server,
            // drop it from the marked set and say so.
            var dropped = await RefreshSelectedServerPacksAsync().ConfigureAwait(true);
            if (dropped.Count > 0)
                BannerSubText.Text = "No longer on this server: "
                    + string.Join(", ", dropped.Select(d => d.Name));

            // Example: marked {1, 2, 3} with id 2 dropped gives ids [1, 3].
            var ids = marked.Where(id => dropped.All(d => d.Id != id)).ToList();
            // If every marked id was dropped, the banner already explains it and the method stops.
            // If nothing was marked at all, VerifyModsAsync is still called with an empty list and
            // forceRepair true.
            if (ids.Count == 0)
            {
                if (dropped.Count > 0) return;
                await VerifyModsAsync(new List<ulong>(), forceRepair: true).ConfigureAwait(true);
                return;
            }
            await VerifyModsAsync(ids, forceRepair: true).ConfigureAwait(true);
        }

        /// <summary>
        /// Re-read the mod lists of the selected servers and return the mods that are no longer on them.
        /// </summary>
        private async System.Threading.Tasks.Task<List<(ulong Id, string Name)>> RefreshSelectedServerPacksAsync()
        {
            var selected = ServerList.SelectedItems.Cast<ServerRow>().ToList();
            var dropped = new List<(ulong Id, string Name)>();
            // With no selected servers, nothing is re-read and Reclassify is not called.
            if (selected.Count == 0) return dropped;

            foreach (var row in selected)
            {
                // The ids are copied into a new list before the forced read, so the comparison
                // uses the list as it was before the read.
                var beforeIds = row.Entry.CachedModIds?.ToList() ?? new List<ulong>();
                var beforeNames = row.Entry.CachedModNames;

                await EnsureLiveModsForEntryAsync(row.Entry, force: true).ConfigureAwait(true);

                var after = new HashSet<ulong>(row.Entry.CachedModIds ?? new List<ulong>());
                foreach (var id in beforeIds)
                {
                    // Id 0 is never reported. A dropped mod without a cached name is reported by
                    // its id text, so id 123 with no name shows as "123".
                    if (id == 0 || after.Contains(id)) continue;
                    var name = beforeNames != null && beforeNames.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n) ? n : id.ToString();
                    dropped.Add((id, name));
                }
            }

            Reclassify();
            ReloadServers();
            return dropped;
        }

        /// <summary>Steam UI to verify game files, then verify every Workshop mod Hygiene knows for Active + pinned.</summary>
        private async void VerifyAllActiveMods_Click(object sender, RoutedEventArgs e)
        {
            // The Steam game-file verify request must succeed first; on error the alert is shown
            // and no Workshop verify runs.
            var gameVerifyError = WorkshopDownloader.RequestDayZGameFileVerify();
            if (gameVerifyError != null)
            {
                Alert("Verify Steam mods", gameVerifyError);
                return;
            }

            TryOpenSteamUri("steam://validate/221100");

            var ids = CollectActiveAndPinnedModIds();
            CloseSettings(false);
            BannerSubText.Text = "Steam is verifying DayZ game files… then Workshop mods on Active + always-keep.";
            // With no ids, the game verify is already requested from Steam, but no Workshop verify
            // follows.
            if (ids.Count == 0)
            {
                Alert("Verify Steam mods", "Steam’s DayZ file verify is open.\n\nNo Active server mods (or always-keep) to check on the Workshop side.");
                return;
            }

            await VerifyModsAsync(ids, forceRepair: false).ConfigureAwait(true);
        }

        private List<ulong> CollectActiveAndPinnedModIds()
        {
            var ids = new HashSet<ulong>();
            foreach (var m in _allMods)
            {
                // A row counts when it is pinned by tag, or when any server using it matches an
                // Active server by IP (ignoring case) and port. The HashSet drops duplicate ids.
                var active = m.Tag == ModTag.Pinned
                    || System.Linq.Enumerable.Any(m.Model.UsedBy, u =>
                        _service.ActiveState.Servers.Any(s =>
                            s.IsActive && s.Ip.Equals(u.Ip, StringComparison.OrdinalIgnoreCase) && s.Port == u.Port));
                if (active) ids.Add(m.Id);
            }

            return System.Linq.Enumerable.ToList(ids);
        }

        private void CancelVerifyMods_Click(object sender, RoutedEventArgs e)
        {
            // Cancel can throw if the source is already disposed, so the error is swallowed. The
            // buttons are hidden and the banner is set whether or not a verify was running.
            try { _modVerifyCts?.Cancel(); }
            catch { }
            CancelVerifyBtn.Visibility = Visibility.Collapsed;
            if (CancelVerifyAllBtn != null) CancelVerifyAllBtn.Visibility = Visibility.Collapsed;
            BannerSubText.Text = "Verify cancelled.";
        }

        private void FillHomePane()
        {
            // Outside the Find tab the host note is hidden; on both paths the pane chrome is
            // updated.
            if (!IsFindTab)
            {
                HostNoteBlock.Visibility = Visibility.Collapsed;
                UpdatePaneChrome();
                return;
            }

            FillFindCoachText();
            UpdatePaneChrome();
        }

        private void CancelHostNoteLoad()
        {
            // The source is cancelled, disposed and nulled, so the next load has to create a new
            // one and a repeat call does nothing.
            try { _hostNoteCts?.Cancel(); }
            catch { }
            _hostNoteCts?.Dispose();
            _hostNoteCts = null;
        }

        private void ClearHostNoteUi()
        {
            // Every text, visibility and link URL is reset, so the next server's note starts from
            // an empty block; footer tip visibility is recomputed last.
            HostNoteBlock.Visibility = Visibility.Collapsed;
            HostNoteServerName.Text = "";
            HostNoteTagline.Text = "";
            HostNoteTagline.Visibility = Visibility.Collapsed;
            HostNoteAbout.Text = "";
            HostNoteAbout.Visibility = Visibility.Collapsed;
            HostNoteDiscord.Visibility = Visibility.Collapsed;
            HostNoteWebsite.Visibility = Visibility.Collapsed;
            HostNoteMap.Visibility = Visibility.Collapsed;
            HostNoteRules.Text = "";
            HostNoteRulesBlock.Visibility = Visibility.Collapsed;
            _hostNoteDiscordUrl = null;
            _hostNoteWebsiteUrl = null;
            _hostNoteMapUrl = null;
            UpdateFooterTipVisibility();
        }
    }
}
