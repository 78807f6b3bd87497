/*
 * Rebuilds the server list for the current tab and feeds live query answers into its rows.
 * ReloadServers first records the selection and scroll position and clears _servers. It then
 * either hands the Find tab to its own path or filters, scores and orders the manager entries into
 * ServerRow objects. After that it restores the selection and scroll and starts a live refresh and
 * a background mod-list heal. KickLivePlayerRefresh turns the rows into query targets and starts
 * RefreshLivePlayersAsync, which queries in two rounds, marshals each answer to the dispatcher,
 * and finally applies results, filters and sorts. The _livePlayerGen counter lets a newer pass
 * stop an older one from finishing its retry, filters and sorts, while _liveQuery,
 * _liveAnsweredKeys and _liveQueryPassDone are shared with the row-building code.
 */
using static DayZHygiene.App.HygieneAppUpdater;
using DayZHygiene.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace DayZHygiene.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds _servers from scratch on every call, so anything a row shows must be derivable
        /// from the service, the cache or the live-query state at that moment.
        /// </summary>
        private void ReloadServers()
        {
            _service.RememberModListsFromCache();
            if (_serverTab == ServerListTab.Mine || _ownerDesk)
                SyncMineNamesFromDisk();
            // Scroll offset and selected keys are captured before the clear, because clearing
            // _servers drops both; keys use the same case-insensitive comparison as
            // FindServerRowByKey.
            var scrollOffset = GetServerScrollOffset();
            // Stays true for the whole rebuild and is reset on both return paths, but only after
            // the previous selection has been re-added.
            _suppressServerSelection = true;
            var selectedKeys = ServerList.SelectedItems
                .Cast<ServerRow>()
                .Select(r => r.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _servers.Clear();
            var disk = _service.DiskWorkshopIds();
            UpdateServerActionButtons();

            IEnumerable<(ActiveServerEntry Entry, ServerDiskScore Disk, PackPresence Presence)> rows;

            // The Find tab builds its rows through ReloadFindServers and returns early, repeating
            // the same restore-and-kick steps as the end of this method, so none of the tab
            // filters below ever run for Find.
            if (IsFindTab)
            {
                BeginFindLivePass();
                ReloadFindServers(disk);
                SyncServerTabButtons();
                foreach (var r in _servers.Where(s => !s.IsClusterHeader && selectedKeys.Contains(s.Key)))
                    ServerList.SelectedItems.Add(r);
                _suppressServerSelection = false;
                SetServerScrollOffset(scrollOffset);
                UpdateLeftActions();
                UpdatePaneChrome();
                PreserveLiveListOrderAfterRebuild();
                KickLivePlayerRefresh();
                KickCutOffModListHeal();
                return;
            }

            // This query stays lazy: each Where added below is evaluated only when rows are
            // enumerated in the foreach, after the per-tab service calls have run.
            var fromManager = _service.ActiveState.Servers
                .Where(e => e.From == HygieneService.FromManager);
            // Each manager entry is enriched once here, before any tab filter narrows the set.
            foreach (var e in fromManager)
                EnrichName(e);

            if (_serverTab == ServerListTab.Active)
            {
                // Seeding and demotion happen before the Manageable filter is evaluated, so the
                // filter sees the demoted state.
                _service.SeedKeepSetFromInstalledPacks();
                _service.DemoteIncompleteActive();
                fromManager = fromManager.Where(e => e.Manageable);
                FavouritesLegend.Visibility = Visibility.Collapsed;
                ServersHintText.Text = "Mod cleanup · Favourites + packs you've played.";
                ServersHintText.Visibility = Visibility.Visible;
                ServerList.ToolTip = "Click one server. Ctrl+click to mark more for Unique cleanup.";
            }
            else if (_serverTab == ServerListTab.Mine)
            {
                // Mine shows only owner entries; the hint text is chosen by _ownerPaths first,
                // then _ownerMods.
                fromManager = fromManager.Where(e => e.Owner);
                FavouritesLegend.Visibility = Visibility.Collapsed;
                ServersHintText.Text = _ownerPaths
                    ? "DayZ Server is the dedicated server program. Switch to Player when you want to join and test."
                    : _ownerMods
                        ? "Mark a server. Unique is only that server. Linked is another map on the same address. Shared is a different address."
                        : "Click one server. Ctrl+click to mark more. Remove takes them off this list.";
                ServersHintText.Visibility = Visibility.Visible;
                ServerList.ToolTip = _ownerMods
                    ? "Click one server. Ctrl+click to mark more. Linked is another map on the same address. Shared is a different address."
                    : "Click one server. Ctrl+click to mark more. Shift+click for a range.";
            }
            else if (_serverTab == ServerListTab.Favourites)
            {
                fromManager = fromManager.Where(HygieneService.LooksFavourited);
                // With ShowAlwaysKeep off, any entry whose Keep state is not KeepStateNormal is
                // hidden.
                if (!_settings.ShowAlwaysKeep)
                    fromManager = fromManager.Where(e => e.Keep == HygieneService.KeepStateNormal);
                FavouritesLegend.Visibility = Visibility.Visible;
                ServersHintText.Text =
                    "Click one for Download / Play. Click it again to close. Ctrl+click to mark more, then Unfav.";
                ServersHintText.Visibility = Visibility.Visible;
                ServerList.ToolTip =
                    "Click one server for Download / Play. Click it again to close. Ctrl+click to mark more for Unfav.";
            }
            else
            {
                // Every tab not handled above ends up here, and only entries with History are
                // kept.
                fromManager = fromManager.Where(e => e.History);
                if (!_settings.ShowAlwaysKeep)
                    fromManager = fromManager.Where(e => e.Keep == HygieneService.KeepStateNormal);
                FavouritesLegend.Visibility = Visibility.Collapsed;
                ServersHintText.Text =
                    "Newest play first · DZSA joins + Hygiene Play.";
                ServersHintText.Visibility = Visibility.Visible;
                ServerList.ToolTip = "Click a recent play to open Download / Play.";
            }

            // The search box does not apply on LastJoined; elsewhere a non-empty query matches the
            // name or the IP as a case-insensitive substring, and entries with a null name can
            // match only on IP.
            if (_serverTab != ServerListTab.LastJoined)
            {
                var q = CurrentServerSearch();
                if (q.Length > 0)
                {
                    fromManager = fromManager.Where(e =>
                        (e.Name?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                        || e.Ip.Contains(q, StringComparison.OrdinalIgnoreCase));
                }
            }

            if (_serverTab == ServerListTab.Favourites || _serverTab == ServerListTab.Find)
            {
                // Entries with no cache record pass a null map to MapKey and must compare equal to
                // the filter to stay.
                var mapFilter = CurrentMapFilter();
                if (mapFilter.Length > 0)
                {
                    fromManager = fromManager.Where(e =>
                        string.Equals(
                            FilterPopulator.MapKey(_service.Cache?.Resolve(e.Ip, e.Port)?.Map),
                            mapFilter,
                            StringComparison.OrdinalIgnoreCase));
                }

                var audience = CurrentAudienceFilter();
                if (audience != ServerAudienceFilter.All)
                {
                    // Entries missing from the cache are judged as if their version string were
                    // empty.
                    fromManager = fromManager.Where(e => _service.Cache?.Resolve(e.Ip, e.Port) is { } info
                        ? HygieneService.MatchesAudience(info, audience)
                        : VersionFilterMatcher.MatchesAudience("", audience));
                }
            }

            // Scoring and pack presence are computed lazily per entry, during the foreach
            // enumeration.
            rows = fromManager.Select(e => (e, _service.ScoreAgainstDisk(e), _service.GetPackPresence(e)));
            // Every tab breaks ties by name. Mine puts entries that use this server folder first,
            // since true sorts above false when descending. The default case sorts by pack
            // presence, then by disk fraction, for example 0.9 before 0.4.
            rows = _serverTab switch
            {
                ServerListTab.Active => rows.OrderByDescending(x => x.Entry.EffectiveJoined).ThenBy(x => x.Entry.Name),
                ServerListTab.LastJoined => rows.OrderByDescending(x => x.Entry.LastJoined).ThenBy(x => x.Entry.Name),
                ServerListTab.Mine => rows.OrderByDescending(x => UsesThisServerFolder(x.Entry)).ThenBy(x => x.Entry.Name),
                _ => rows.OrderByDescending(x => x.Presence).ThenByDescending(x => x.Disk.Fraction).ThenBy(x => x.Entry.Name)
            };

            var colorByPack = _serverTab is ServerListTab.Active or ServerListTab.Favourites;
            var showJoinedAt = _serverTab == ServerListTab.LastJoined;
            var showPresence = _serverTab is ServerListTab.Active or ServerListTab.Favourites;
            var uniformStatusSlot = showPresence || _serverTab == ServerListTab.Mine;
            // Active rows never get live data; KickLivePlayerRefresh also returns early on Active.
            var showLive = _serverTab != ServerListTab.Active;

            foreach (var x in rows)
            {
                // Keys have the form "ip:port", the same form used by _liveQuery, the snapshot and
                // FindServerRowByKey.
                var k = $"{x.Entry.Ip}:{x.Entry.Port}";
                var live = !showLive ? null : ResolveLiveQuery(x.Entry.Ip, x.Entry.Port);
                // Tri-state: null until a pass has finished (or on Active), then true if the key
                // answered and false if it did not.
                var liveHit = !showLive || !_liveQueryPassDone ? (bool?)null : _liveAnsweredKeys.Contains(k);
                // The owner map label prefers the live map, falling back through
                // ResolveOwnerMapLabel's chain.
                var ownerMapLine = _serverTab == ServerListTab.Mine
                    ? ResolveOwnerMapLabel(x.Entry, live?.Map)
                    : null;
                _servers.Add(new ServerRow(
                    x.Entry,
                    x.Presence,
                    x.Disk,
                    colorByPack,
                    showJoinedAt,
                    showPresence,
                    live?.Players,
                    live?.Max,
                    live?.Ping,
                    ownerMapLine,
                    false,
                    liveHit,
                    _ownerDesk ? 16 : 13,
                    _serverTab == ServerListTab.Mine ? OwnerRowStatus(x.Entry) : null,
                    uniformStatusSlot));
            }

            SyncServerTabButtons();
            // Selection is restored by key, skipping cluster headers, before the suppression flag
            // is lowered.
            foreach (var r in _servers.Where(s => !s.IsClusterHeader && selectedKeys.Contains(s.Key)))
                ServerList.SelectedItems.Add(r);
            _suppressServerSelection = false;
            SetServerScrollOffset(scrollOffset);
            UpdateLeftActions();
            UpdatePaneChrome();

            // The live sort is reapplied before the refresh starts, so the rebuilt list keeps the
            // user's chosen order while answers arrive.
            PreserveLiveListOrderAfterRebuild();
            KickLivePlayerRefresh();
            KickCutOffModListHeal();
        }

        /// <summary>
        /// The busy flag allows one heal at a time. HealCutOffModListsThenRefreshAsync clears it
        /// before calling ReloadServers, so that reload can start another heal, and the cycle stops
        /// once a heal returns 0.
        /// </summary>
        private void KickCutOffModListHeal()
        {
            if (_cutOffHealBusy)
                return;
            _cutOffHealBusy = true;
            // Fire-and-forget; the async method catches its own exceptions from the heal call.
            _ = HealCutOffModListsThenRefreshAsync();
        }

        private async Task HealCutOffModListsThenRefreshAsync()
        {
            var healed = 0;
            try
            {
                // ConfigureAwait(true) resumes on the UI context, so the ReloadServers call below
                // can touch the controls.
                healed = await _service.HealCutOffModListsAsync().ConfigureAwait(true);
            }
            catch
            {
                // Best-effort.
            }
            finally
            {
                _cutOffHealBusy = false;
            }

            // A failed heal leaves healed at 0, so errors never trigger a reload.
            if (healed > 0)
                ReloadServers();
        }

        /// <summary>
        /// On Find, the live sort is reapplied only if the user picked one or the Online filter is
        /// on; every other tab always calls ApplyLiveListSort.
        /// </summary>
        private void PreserveLiveListOrderAfterRebuild()
        {
            if (IsFindTab)
            {
                if (_liveListSort != LiveListSort.None || _settings.FindFilterOnline)
                    ApplyLiveListSort();

                return;
            }

            ApplyLiveListSort();
        }

        /// <summary>Clear stale Online/Empty chips before a Find A2S pass.</summary>
        private void BeginFindLivePass()
        {
            // Marks the pass unfinished so rows built before the next pass ends show unknown
            // rather than offline.
            _liveQueryPassDone = false;
            foreach (var r in _servers)
            {
                if (r.IsClusterHeader)
                    continue;
                r.SetLiveOnline(null);
            }
        }

        private (int Players, int Max, int Ping, bool Password, string Map, string Hostname)? ResolveLiveQuery(string ip, int port)
        {
            // Returns null when no answer is recorded for this "ip:port" key, including keys just
            // cleared by a starting pass.
            return _liveQuery.TryGetValue($"{ip}:{port}", out var live) ? live : null;
        }

        /// <summary>
        /// Map label precedence: the live map, then the mission map read from the server folder,
        /// then the cached map, else null.
        /// </summary>
        private string? ResolveOwnerMapLabel(ActiveServerEntry entry, string? liveMap)
        {
            if (!string.IsNullOrWhiteSpace(liveMap))
                return ServerFolderMods.PrettyMapLabel(liveMap);

            var folder = FolderForServer(entry);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                var fromMission = ServerFolderMods.ReadMissionMap(folder);
                if (!string.IsNullOrWhiteSpace(fromMission))
                    return ServerFolderMods.PrettyMapLabel(fromMission!);
            }

            var cached = _service.Cache?.Resolve(entry.Ip, entry.Port)?.Map;
            return string.IsNullOrWhiteSpace(cached)
                ? null
                : ServerFolderMods.PrettyMapLabel(cached);
        }

        /// <summary>
        /// A min or max player count of 0 counts as off; any of these settings makes Find results
        /// depend on the live pass.
        /// </summary>
        private bool AnyFindLiveFilter =>
            _settings.FindFilterOnline
            || _settings.FindFilterNotFull
            || _settings.FindFilterNoPassword
            || _settings.FindFilterNotEmpty
            || _settings.FindFilterMinPlayers > 0
            || _settings.FindFilterMaxPlayers > 0;

        /// <summary>Kick A2S pass. <paramref name="findResortAfterPass"/> false for count-only ticks (keeps list order).</summary>
        private void KickLivePlayerRefresh(bool findResortAfterPass = true)
        {
            // With an empty list there is nothing to query; Find only refreshes its filter hint.
            if (_servers.Count == 0)
            {
                if (IsFindTab)
                    UpdateFindFilterHint();
                return;
            }
            if (_serverTab == ServerListTab.Active)
                return;

            // On Find, stale chips are cleared; the resort flag is only ever set here and is
            // consumed once when the pass finishes.
            if (IsFindTab)
            {
                BeginFindLivePass();
                if (findResortAfterPass)
                    _findResortAfterLivePass = true;
            }

            // Each call bumps the generation; an earlier pass compares its own gen against this
            // value and stops applying row hits, retries and final sorts.
            var gen = ++_livePlayerGen;
            var snapshot = new List<(string Key, string Ip, int Port, int? GamePort)>();
            // Cluster headers are expanded into their members; a header itself is never queried.
            foreach (var r in _servers)
            {
                if (r.IsClusterHeader)
                {
                    foreach (var m in r.ClusterMembers)
                        snapshot.Add(LiveQueryTarget(m));
                    continue;
                }
                snapshot.Add(LiveQueryTarget(r));
            }

            _liveRefreshTask = RefreshLivePlayersAsync(gen, snapshot);
        }

        /// <summary>
        /// Builds the query tuple (row key, host, port to query, game port), where the key stays
        /// the row's key even when the queried port differs.
        /// </summary>
        private (string Key, string Ip, int Port, int? GamePort) LiveQueryTarget(ServerRow r)
        {
            var cacheHit = _service.Cache?.Resolve(r.Entry.Ip, r.Entry.Port);
            if (_serverTab == ServerListTab.Mine)
            {
                // Owner rows: query the Steam query port read from the server folder,
                // not the client-cache join/query pair.
                var folder = FolderForServer(r.Entry);
                // Without a known server folder, Mine falls back to query port 27016; the entry's
                // own port is then passed as the game port.
                var queryPort = !string.IsNullOrWhiteSpace(folder)
                    ? ServerFolderMods.ReadSteamQueryPort(folder!)
                    : 27016;
                return (r.Key, r.Entry.Ip, queryPort, r.Entry.Port);
            }
            // Other tabs query the entry's port and pass the cached game port, which is null when
            // the cache has no record.
            return (r.Key, r.Entry.Ip, r.Entry.Port, cacheHit?.GamePort);
        }

        /// <summary>Query each row, retry the unanswered ones once, then push results into the rows.</summary>
        private async Task RefreshLivePlayersAsync(int gen, List<(string Key, string Ip, int Port, int? GamePort)> snapshot)
        {
            _liveQueryPassDone = false;
            // The rows' keys leave the answered batch, so only this pass's answers count as online.
            foreach (var s in snapshot) { _liveAnsweredKeys.Remove(s.Key); _liveQuery.Remove(s.Key); }
            // onResult only records keys here and marshals row work through the Dispatcher; this
            // set decides which targets go to the retry round.
            var answeredThisPass = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // First round: 900 ms timeout, up to 24 queries at once, burst off.
                await SourceQuery.QueryManyAsync(
                    snapshot,
                    timeoutMs: 900,
                    maxConcurrent: 24,
                    burst: false,
                    onResult: (key, info) =>
                    {
                        answeredThisPass.TryAdd(key, 0);
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            // Data is recorded even for a stale generation, but only the current
                            // pass applies the hit to the row and may remove it.
                            if (FindServerRowByKey(key) is { } row)
                                RecordLiveQuery(row, info);
                            if (gen == _livePlayerGen)
                                ApplyLiveHitToRow(key);
                        });
                    }).ConfigureAwait(true);

                // A newer pass has started, so this one skips its retry and its final apply.
                if (gen != _livePlayerGen)
                    return;

                // Give the unanswered rows one slower, lower-concurrency retry.
                var retry = snapshot.Where(t => !answeredThisPass.ContainsKey(t.Key)).ToList();
                if (retry.Count > 0)
                {
                    // Retry round for the targets that did not answer: longer 1400 ms timeout, 16
                    // at once, burst on.
                    await SourceQuery.QueryManyAsync(
                        retry,
                        onResult: (key, info) =>
                        {
                            answeredThisPass.TryAdd(key, 0);
                            _ = Dispatcher.InvokeAsync(() =>
                            {
                                if (FindServerRowByKey(key) is { } row)
                                    RecordLiveQuery(row, info);
                                if (gen == _livePlayerGen)
                                    ApplyLiveHitToRow(key);
                            });
                        },
                        timeoutMs: 1400,
                        maxConcurrent: 16,
                        burst: true).ConfigureAwait(true);
                }
            }
            catch
            {
                // A failure in the current generation falls through, so the pass still completes
                // and unanswered rows read as offline.
                if (gen != _livePlayerGen)
                    return;
            }

            if (gen != _livePlayerGen)
                return;

            // The final step runs on the UI thread and is awaited, so the task ends only after
            // results, filters and sorts are applied.
            await Dispatcher.InvokeAsync(() =>
            {
                // The pass is over: from here a key missing from the answered set reads as offline.
                _liveQueryPassDone = true;
                if (!AnyFindLiveFilter)
                    FilterPopulator.ClearLivePlayerFields(_servers);
                ApplyLiveQueryToRows();
                // With the pass over, Find hides the rows its live filters now rule out.
                if (IsFindTab && AnyFindLiveFilter)
                    ApplyFindFilters(resort: false);
                // A pending resort from KickLivePlayerRefresh is consumed once; on Find it sorts
                // by online population only when the user has no live sort chosen. Otherwise a
                // chosen live sort is reapplied.
                if (_findResortAfterLivePass)
                {
                    _findResortAfterLivePass = false;
                    if (IsFindTab && _liveListSort == LiveListSort.None)
                        ApplyFindOnlinePopulationSort();
                }
                else if (_liveListSort != LiveListSort.None)
                {
                    ApplyLiveListSort();
                }
            });
        }

        /// <summary>
        /// Called once per answer on the UI thread. It updates a row or cluster member with the
        /// live values, marks it online and refreshes its cluster header.
        /// </summary>
        private void ApplyLiveHitToRow(string key)
        {
            var row = FindServerRowByKey(key);
            if (row == null) return;
            if (_liveQuery.TryGetValue(key, out var live))
            {
                row.SetPlayers(live.Players, live.Max);
                row.SetPing(live.Ping);
                if (_serverTab == ServerListTab.Mine)
                    row.SetMap(ResolveOwnerMapLabel(row.Entry, live.Map));
                ApplyFindTrustCue(row, live.Hostname, live.Players, answered: true);
            }
            row.SetLiveOnline(true);
            RefreshClusterHeaderForMember(row);
            // Removal applies only after the pass is marked done, so it affects answers dispatched
            // late; demo entries are never removed here.
            if (IsFindTab
                && AnyFindLiveFilter
                && _liveQueryPassDone
                && !ServerHostNote.IsDemoEntry(row.Entry)
                && !PassesFindLiveFilters(row))
            {
                _servers.Remove(row);
                UpdateFindFilterHint();
            }
        }

        /// <summary>
        /// Full sweep after a pass. Rows with live data show it; rows without it show null before
        /// the pass ends, otherwise whether their key answered.
        /// </summary>
        private void ApplyLiveQueryToRows()
        {
            foreach (var r in _servers)
            {
                if (r.IsClusterHeader)
                {
                    foreach (var m in r.ClusterMembers)
                    {
                        var answeredM = _liveAnsweredKeys.Contains(m.Key);
                        if (_liveQuery.TryGetValue(m.Key, out var lv))
                        {
                            m.SetPlayers(lv.Players, lv.Max);
                            m.SetPing(lv.Ping);
                            m.SetLiveOnline(true);
                        }
                        else
                        {
                            // Members without data still get a tri-state online flag, and each
                            // header is summarised from its members afterwards.
                            m.SetLiveOnline(!_liveQueryPassDone ? null : answeredM);
                        }
                    }
                    ApplyClusterHeaderLiveGlance(r, r.ClusterMembers);
                    continue;
                }

                var answered = _liveAnsweredKeys.Contains(r.Key);
                if (_liveQuery.TryGetValue(r.Key, out var live))
                {
                    r.SetPlayers(live.Players, live.Max);
                    r.SetPing(live.Ping);
                    if (_serverTab == ServerListTab.Mine)
                        r.SetMap(ResolveOwnerMapLabel(r.Entry, live.Map));
                    ApplyFindTrustCue(r, live.Hostname, live.Players, answered);
                }
                else
                {
                    // Rows without live data lose any trust cue left from an earlier pass.
                    r.SetTrustCue(null);
                }

                r.SetLiveOnline(!_liveQueryPassDone ? null : answered);
            }
        }

        /// <summary>
        /// Linear search that looks inside each cluster header's members and never matches a
        /// header's own key; comparison is case-insensitive.
        /// </summary>
        private ServerRow? FindServerRowByKey(string key)
        {
            foreach (var row in _servers)
            {
                if (row.IsClusterHeader)
                {
                    var member = row.ClusterMembers.FirstOrDefault(m =>
                        string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase));
                    if (member != null)
                        return member;
                    continue;
                }

                if (string.Equals(row.Key, key, StringComparison.OrdinalIgnoreCase))
                    return row;
            }

            return null;
        }

        private void RefreshClusterHeaderForMember(ServerRow member)
        {
            var ip = member.Entry.Ip;
            // Headers are matched to members by IP alone, case-insensitively, and the first
            // matching header is used.
            var header = _servers.FirstOrDefault(r =>
                r.IsClusterHeader && string.Equals(r.Entry.Ip, ip, StringComparison.OrdinalIgnoreCase));
            if (header == null)
                return;
            ApplyClusterHeaderLiveGlance(header, header.ClusterMembers);
        }

        private void ApplyFindTrustCue(ServerRow row, string liveHostname, int livePlayers, bool answered)
        {
            // Trust cues exist only on Find and only for answered rows; every other case clears
            // the cue.
            if (!IsFindTab || !answered)
            {
                row.SetTrustCue(null);
                return;
            }

            var cacheHit = _service.Cache?.Resolve(row.Entry.Ip, row.Entry.Port);
            // Compares the entry name (empty if null) and cached player count against the live
            // hostname and live player count.
            row.SetTrustCue(JoinTrustEvaluator.FindSoftCue(
                row.Entry.Name ?? "",
                liveHostname,
                livePlayers,
                cacheHit?.Players));
        }
        private void ServerHeader_Click(object sender, RoutedEventArgs e)
        {
            // Column sorting is handled only on Favourites and Find.
            if (_serverTab is not (ServerListTab.Favourites or ServerListTab.Find))
                return;

            // Clicks that did not land on a column header, such as padding, are ignored.
            if (e.OriginalSource is not GridViewColumnHeader header || header.Column is null)
                return;

            if (header.Column == ColServer)
            {
                // The Server column resets the sort, while Players and Ping cycle their own sort
                // states.
                ResetServerSort();
            }
            else if (header.Column == ColPlayers)
            {
                CyclePlayersSort();
            }
            else if (header.Column == ColPing)
            {
                CyclePingSort();
            }
        }

        /// <summary>
        /// A no-op when no live sort is active; otherwise a full reload restores the tab's default
        /// ordering from ReloadServers.
        /// </summary>
        private void ResetServerSort()
        {
            if (_liveListSort == LiveListSort.None)
                return;

            _liveListSort = LiveListSort.None;
            UpdateLiveSortHeaders();
            ReloadServers();
        }
    }
}
