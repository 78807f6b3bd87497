/*
 * Builds the Find tab's server rows and keeps the centre filter bar in step with the current tab.
 * ReloadFindServers first decides the hint text. It then either lists servers from the cached
 * public list through the search service, or, when the owner-card filter is on, lists servers from
 * known note IPs: local ones at once and the index ones after an asynchronous fetch. Each row gets
 * disk and pack scores, any cached live-query result and a host-note mark. Rows are added to the
 * shared _servers collection, and background tasks later update their note marks. The rest handles
 * the audience toggles, scroll position, name fallbacks and the mod summary text shown for
 * favourites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using DayZHygiene.Core;
using Forms = System.Windows.Forms;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DayZHygiene.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Appends rows to _servers without clearing it, so the caller is expected to start from an
        /// empty list. The hint is set in several passes and the last assignment wins, so the
        /// live-filter message at the end overrides every earlier one.
        /// </summary>
        private void ReloadFindServers(HashSet<ulong> disk)
        {
            FavouritesLegend.Visibility = Visibility.Collapsed;
            ServerList.ToolTip = "Click one server for mods / Play. Click it again to close. Ctrl+click to mark more, then Add selected to Fav.";
            var q = CurrentServerSearch();
            // The owner-card filter counts as a demo query here, so the missing-cache check below
            // does not block it.
            bool demoQuery = ServerHostNote.IsDemoSearch(q) || FindHostNotesOnly;
            bool noteOnlyFind = FindHostNotesOnly;

            // Without a downloaded cache only the demo search and the owner-card filter can
            // produce rows, so every other query stops here with a hint.
            if (_service.Cache == null && !demoQuery && !noteOnlyFind)
            {
                ServersHintText.Text = "No server list yet — click Sync or Refresh to download the public list (same source DZSA uses).";
                ServersHintText.Visibility = Visibility.Visible;
                return;
            }

            // Owner-card mode replaces the normal search entirely. The typed query only narrows
            // the note-IP rows inside PopulateFindHostNoteFilter.
            if (noteOnlyFind)
            {
                ServersHintText.Text = "Servers with owner cards (✓). Tip footer hides while this filter is on.";
                ServersHintText.Visibility = Visibility.Visible;
                PopulateFindHostNoteFilter(disk, q);
                return;
            }

            var mapFilter = CurrentMapFilter();
            var audienceFilter = CurrentAudienceFilter();

            // The branches are checked in order and the first match wins. For example, a demo
            // search combined with a map filter still gets the demo hint, because that branch
            // comes before the map-only one.
            if (q.Length == 0 && mapFilter.Length == 0 && audienceFilter == ServerAudienceFilter.All)
            {
                ServersHintText.Text = "All / Official / Community · type 2–3 letters to narrow · Add to Fav.";
                ServersHintText.Visibility = Visibility.Visible;
            }
            else if (ServerHostNote.IsDemoSearch(q))
            {
                ServersHintText.Text = "Demo server card — click to preview. Owners: How-to on server-howto.example";
                ServersHintText.Visibility = Visibility.Visible;
            }
            else if (mapFilter.Length > 0 && q.Length == 0)
            {
                ServersHintText.Text = $"Map · {mapFilter} · type a name to narrow · Add to Fav.";
                ServersHintText.Visibility = Visibility.Visible;
            }
            else if (audienceFilter != ServerAudienceFilter.All && q.Length == 0 && mapFilter.Length == 0)
            {
                ServersHintText.Text = audienceFilter == ServerAudienceFilter.Official
                    ? "Official hive only · type a name or pick a map · Add to Fav."
                    : "Community only · type a name or pick a map · Add to Fav.";
                ServersHintText.Visibility = Visibility.Visible;
            }
            else
            {
                ServersHintText.Text = "Mark rows · Add selected to Fav · Favourites for Download / Play.";
                ServersHintText.Visibility = Visibility.Visible;
            }

            // The demo row is shown only if its map passes the map filter. It is hidden under the
            // Official audience filter, because it is not an official server.
            if (ServerHostNote.IsDemoSearch(q) && DemoMatchesMapFilter(mapFilter) &&
                audienceFilter != ServerAudienceFilter.Official)
            {
                _servers.Add(CreateFindDemoRow(disk));
            }

            // A longer query narrows the results more, so it may return more rows. "chern" (5
            // letters) allows 750 rows, while "che" allows 500.
            int limit = q.Length >= 5 ? 750 : 500;
            // With no cache (the demo-only path) the list is empty, so only the demo row can
            // appear.
            var list = _service.Cache != null
                ? _service.SearchServers(q, mapFilter, audienceFilter, limit)
                : Array.Empty<ServerInfo>();
            foreach (var info in list)
            {
                var entry = new ActiveServerEntry
                {
                    Ip = info.Endpoint.Ip,
                    Port = info.Endpoint.Port,
                    Name = string.IsNullOrWhiteSpace(info.Name)
                        ? $"{info.Endpoint.Ip}:{info.Endpoint.Port}"
                        : info.Name,
                    IsActive = false,
                    Source = "dayz-servers-cache"
                };
                var diskScore = _service.ScoreAgainstDisk(entry, disk);
                var pack = _service.GetPackPresence(entry, disk);
                var lk = $"{entry.Ip}:{entry.Port}";
                var liveCached = ResolveLiveQuery(entry.Ip, entry.Port);
                // Tri-state value. It is null until a live-query pass has finished, then true or
                // false depending on whether this ip:port answered during that pass.
                bool? liveAnswered = _liveQueryPassDone
                    ? _liveAnsweredKeys.Contains(lk)
                    : null;

                var row = new ServerRow(
                    entry,
                    pack,
                    diskScore,
                    false,
                    false,
                    false,
                    liveCached?.Players,
                    liveCached?.Max,
                    liveCached?.Ping,
                    info.Map,
                    findPlain: true,
                    liveOnline: liveAnswered);

                // Only a known true sets the mark. A false or unknown peek leaves the row unmarked
                // until RefreshFindHostNoteMarksAsync returns.
                var peekHost = ServerHostNoteService.PeekHasNote(entry.Ip);
                if (peekHost == true)
                    row.SetHasHostNote(true);

                // The trust cue needs a finished pass, an answer from this endpoint and a cached
                // result. A stale cached result from a host that did not answer this pass is not
                // used.
                if (liveCached is { } liveFind && _liveQueryPassDone && liveAnswered == true)
                {
                    ApplyFindTrustCue(row, liveFind.Hostname, liveFind.Players, true);
                }

                _servers.Add(row);
            }

            // The count includes any demo row. Because of that, a demo search never shows the "no
            // matches" message.
            if (_servers.Count == 0 && q.Length > 0)
            {
                ServersHintText.Text = "No matches in the DZSA cache for that search.";
                ServersHintText.Visibility = Visibility.Visible;
            }
            else if (demoQuery && list.Count == 0)
            {
                ServersHintText.Text = "Demo server card — click to preview. Owners: How-to on server-howto.example";
                ServersHintText.Visibility = Visibility.Visible;
            }

            // Fire-and-forget: note marks arrive after this method returns. Failures inside that
            // task are swallowed.
            _ = RefreshFindHostNoteMarksAsync();
            if (AnyFindLiveFilter)
            {
                ServersHintText.Text = "Filters on · checking hosts…";
                ServersHintText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Adds rows in three stages: the demo row, then rows for note IPs stored locally, then,
        /// asynchronously, rows for IPs from the notes index. The demo row goes in first so it is
        /// already counted by the duplicate check in AddFindRowsForNoteIps.
        /// </summary>
        private void PopulateFindHostNoteFilter(HashSet<ulong> disk, string q)
        {
            var mapFilter = CurrentMapFilter();
            var audienceFilter = CurrentAudienceFilter();
            if (DemoMatchesMapFilter(mapFilter) && audienceFilter != ServerAudienceFilter.Official)
                _servers.Add(CreateFindDemoRow(disk));

            var localIps = ServerHostNoteService.ListLocalNoteIps();
            AddFindRowsForNoteIps(disk, localIps, q, mapFilter);

            // Only real rows count; the demo row may already be listed.
            if (_servers.All(r => ServerHostNote.IsDemoEntry(r.Entry)))
            {
                ServersHintText.Text = "No server cards cached yet — open servers in Find to discover them, or check back after the index updates.";
                ServersHintText.Visibility = Visibility.Visible;
            }

            // Not awaited. The list shows the local results immediately, and index results are
            // appended when the fetch completes.
            _ = RefreshFindHostNoteFilterAsync(disk, q);
        }

        /// <summary>Owner-published IPs from the notes index — show in Find when filter is on.</summary>
        private async Task RefreshFindHostNoteFilterAsync(HashSet<ulong> disk, string q)
        {
            IReadOnlyList<string> indexIps;
            try
            {
                // Any failure while fetching the index leaves the locally built list and hint
                // unchanged.
                indexIps = await ServerHostNoteService.ListKnownNoteIpsAsync().ConfigureAwait(true);
            }
            catch
            {
                return;
            }

            // The user may have switched tab, cleared the filter or changed the search during the
            // await, so rows are not added into a different view.
            if (!IsFindTab || !FindHostNotesOnly || q != CurrentServerSearch())
                return;

            // The count is taken before adding rows so the check below can tell whether the index
            // fetch contributed any rows.
            int before = _servers.Count;
            AddFindRowsForNoteIps(disk, indexIps, q, CurrentMapFilter());

            // The hint changes if new rows arrived or if more than the demo row alone is listed.
            // Otherwise the "no cards cached" hint from PopulateFindHostNoteFilter stays.
            if (_servers.Count > before || _servers.Count > 1)
            {
                ServersHintText.Text =
                    $"Servers with owner cards (✓) · {_servers.Count} listed. Tip hidden while this filter is on.";
                ServersHintText.Visibility = Visibility.Visible;
            }
            // Starts a live-player pass that re-sorts the Find list afterwards, so the newly added
            // rows get player counts.
            KickLivePlayerRefresh(findResortAfterPass: true);
        }

        /// <summary>
        /// Creates at most one row per IP from the cache's best entry for that IP, so a host with
        /// several ports appears once. IPs already in _servers are skipped using a case-insensitive
        /// comparison.
        /// </summary>
        private void AddFindRowsForNoteIps(
            HashSet<ulong> disk,
            IEnumerable<string> ips,
            string q,
            string mapFilter)
        {
            var existing = new HashSet<string>(
                _servers.Select(s => s.Entry.Ip),
                StringComparer.OrdinalIgnoreCase);

            foreach (var ip in ips)
            {
                // Caps the whole list, not just this call, at 500 rows. Rows already present count
                // towards the cap.
                if (_servers.Count >= 500) break;
                // The demo address is excluded because CreateFindDemoRow supplies that row
                // separately.
                if (ip.Equals("203.0.113.15", StringComparison.OrdinalIgnoreCase)) continue;
                if (!existing.Add(ip)) continue;

                var info = _service.Cache?.BestByIp(ip);
                // IPs with no entry in the downloaded cache cannot be shown, since the row needs
                // the endpoint, name and map.
                if (info == null) continue;

                // The map filter needs an exact match after trimming, ignoring case. The search
                // text below, by contrast, matches substrings.
                if (mapFilter.Length > 0 &&
                    !string.Equals(info.Map?.Trim(), mapFilter, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!HygieneService.MatchesAudience(info, CurrentAudienceFilter()))
                    continue;

                // A normal query keeps the row if it appears in the name, the map or the IP. A
                // demo search skips this text filter entirely.
                if (q.Length > 0 && !ServerHostNote.IsDemoSearch(q) &&
                    !info.Name.Contains(q, StringComparison.OrdinalIgnoreCase) &&
                    info.Map?.Contains(q, StringComparison.OrdinalIgnoreCase) != true &&
                    !ip.Contains(q, StringComparison.OrdinalIgnoreCase))
                    continue;

                var entry = new ActiveServerEntry
                {
                    Ip = info.Endpoint.Ip,
                    Port = info.Endpoint.Port,
                    Name = string.IsNullOrWhiteSpace(info.Name)
                        ? $"{info.Endpoint.Ip}:{info.Endpoint.Port}"
                        : info.Name,
                    IsActive = false,
                    Source = "dayz-servers-cache"
                };
                var diskScore = _service.ScoreAgainstDisk(entry, disk);
                var pack = _service.GetPackPresence(entry, disk);
                var lk = $"{entry.Ip}:{entry.Port}";
                var liveCached = ResolveLiveQuery(entry.Ip, entry.Port);
                bool? liveAnswered = _liveQueryPassDone
                    ? _liveAnsweredKeys.Contains(lk)
                    : null;

                var row = new ServerRow(
                    entry,
                    pack,
                    diskScore,
                    false,
                    false,
                    false,
                    liveCached?.Players,
                    liveCached?.Max,
                    liveCached?.Ping,
                    info.Map,
                    findPlain: true,
                    liveOnline: liveAnswered);
                // Every IP passed in here comes from a note list, so the mark is set without
                // peeking.
                row.SetHasHostNote(true);

                if (liveCached is { } liveFind && _liveQueryPassDone && liveAnswered == true)
                    ApplyFindTrustCue(row, liveFind.Hostname, liveFind.Players, true);

                _servers.Add(row);
            }
        }

        /// <summary>
        /// Turning the filter off also drops the focused server, any host-note load in progress and
        /// the selection, so no card from the filtered view stays open. In both directions the list
        /// is rebuilt and the side pane is emptied.
        /// </summary>
        private void FindHostNotesFilter_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsFindTab)
                return;
            if (!FindHostNotesOnly)
            {
                _findFocusKey = null;
                CancelHostNoteLoad();
                ClearHostNoteUi();
                ServerList.UnselectAll();
            }
            ReloadServers();
            SetPane(PaneMode.Empty);
            UpdatePaneChrome();
        }

        /// <summary>
        /// Builds a fixed preview row. It has no pack presence, a zero disk score, fixed player,
        /// maximum and ping values, is marked online and has an owner card, so it shows whether or
        /// not a live pass has run.
        /// </summary>
        private static ServerRow CreateFindDemoRow(HashSet<ulong> disk)
        {
            var demo = new ActiveServerEntry
            {
                Ip = "203.0.113.15",
                Port = 27016,
                Name = "Hygiene Cluster | PvE | Chernarus",
                IsActive = false,
                Source = "hygiene-demo"
            };
            var row = new ServerRow(
                demo,
                PackPresence.None,
                default,
                false,
                false,
                false,
                0,
                60,
                12,
                "chernarusplus",
                findPlain: true,
                liveOnline: true);
            row.SetHasHostNote(true);
            return row;
        }

        /// <summary>
        /// Queries note status for at most 40 distinct non-demo IPs. Rows beyond those keep
        /// whatever mark they already had.
        /// </summary>
        private async Task RefreshFindHostNoteMarksAsync()
        {
            if (!IsFindTab || _servers.Count == 0)
                return;

            var ips = _servers
                .Where(s => !ServerHostNote.IsDemoEntry(s.Entry))
                .Select(s => s.Entry.Ip)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(40)
                .ToList();
            if (ips.Count == 0)
                return;

            Dictionary<string, bool> notes;
            try
            {
                notes = new Dictionary<string, bool>(
                    await ServerHostNoteService.QueryHasNotesAsync(ips).ConfigureAwait(true),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return;
            }

            // The user may have left Find during the await. Marks are then not written into
            // another tab's rows.
            if (!IsFindTab)
                return;

            foreach (var row in _servers)
            {
                // Both true and false are applied, so a mark set earlier from a peek can be
                // cleared. Every row sharing an IP gets the same value.
                if (notes.TryGetValue(row.Entry.Ip, out var has))
                    row.SetHasHostNote(has);
            }
        }

        /// <summary>
        /// Derives each tab toggle from _serverTab and the owner-desk flags, so only the active
        /// view is checked. The Find-only controls are shown just on the Find tab.
        /// </summary>
        private void SyncServerTabButtons()
        {
            TabActive.IsChecked = _serverTab == ServerListTab.Active;
            TabFavourites.IsChecked = _serverTab == ServerListTab.Favourites;
            TabLastJoined.IsChecked = _serverTab == ServerListTab.LastJoined;
            // The owner Servers tab counts as checked only when none of the owner sub-views
            // (paths, mods, builder) is open.
            OwnerTabServers.IsChecked = _ownerDesk && _serverTab == ServerListTab.Mine && !_ownerPaths && !_ownerMods && !_ownerBuilder;
            OwnerTabMods.IsChecked = _ownerDesk && _ownerMods;
            if (OwnerTabBuilder != null)
            {
                OwnerTabBuilder.Visibility = _settings.ShowDevBuilder ? Visibility.Visible : Visibility.Collapsed;
                OwnerTabBuilder.IsChecked = _ownerDesk && _ownerBuilder;
            }
            TabFind.IsChecked = _serverTab == ServerListTab.Find;
            FindHostNotesFilter.Visibility = IsFindTab ? Visibility.Visible : Visibility.Collapsed;
            GroupClusterRailToggle.Visibility = IsFindTab ? Visibility.Visible : Visibility.Collapsed;
            if (IsFindTab && GroupClusterRailToggle.IsChecked != _settings.FindGroupSameIp)
            {
                // The flag is raised only around the programmatic assignment, which marks the
                // change as coming from settings rather than from the user.
                _suppressGroupClusterUi = true;
                GroupClusterRailToggle.IsChecked = _settings.FindGroupSameIp;
                _suppressGroupClusterUi = false;
            }
            DirectConnectBtn.Visibility = IsFindTab ? Visibility.Visible : Visibility.Collapsed;
            UpdateCenterFilterChrome();
        }

        private void UpdateCenterFilterChrome()
        {
            // The owner paths and builder views have no server list, so every filter control is
            // hidden.
            if (_ownerPaths || _ownerBuilder)
            {
                ServerSearchHost.Visibility = Visibility.Collapsed;
                MapFilterHost.Visibility = Visibility.Collapsed;
                AudienceAllBtn.Visibility = Visibility.Collapsed;
                AudienceOfficialBtn.Visibility = Visibility.Collapsed;
                AudienceCommunityBtn.Visibility = Visibility.Collapsed;
                SyncBtn.Visibility = Visibility.Collapsed;
                PingBtn.Visibility = Visibility.Collapsed;
                return;
            }

            // Search is hidden only on Last joined. The map and audience filters appear on
            // Favourites and Find.
            bool showSearch = _serverTab != ServerListTab.LastJoined;
            bool showMap = _serverTab is ServerListTab.Favourites or ServerListTab.Find;
            ServerSearchHost.Visibility = showSearch ? Visibility.Visible : Visibility.Collapsed;
            MapFilterHost.Visibility = showMap ? Visibility.Visible : Visibility.Collapsed;
            var audienceVis = showMap ? Visibility.Visible : Visibility.Collapsed;
            AudienceAllBtn.Visibility = audienceVis;
            AudienceOfficialBtn.Visibility = audienceVis;
            AudienceCommunityBtn.Visibility = audienceVis;
            // A map popup left open would float over a tab that has no map filter, so it is closed
            // and its toggle is reset.
            if (!showMap && MapFilterPopup.IsOpen)
            {
                MapFilterPopup.IsOpen = false;
                MapFilterToggle.IsChecked = false;
            }

            if (showMap)
                SyncAudienceFilterButtons();

            FitCenterFilterHosts();
        }

        /// <summary>
        /// The audience choice is stored in settings, so it persists across tabs and sessions.
        /// </summary>
        private ServerAudienceFilter CurrentAudienceFilter()
        {
            return _settings.ServerAudience;
        }

        private void SyncAudienceFilterButtons()
        {
            var audience = CurrentAudienceFilter();
            AudienceAllBtn.IsChecked = audience == ServerAudienceFilter.All;
            AudienceOfficialBtn.IsChecked = audience == ServerAudienceFilter.Official;
            AudienceCommunityBtn.IsChecked = audience == ServerAudienceFilter.Community;
        }

        /// <summary>
        /// The three toggles act as radio buttons. Clicking the button that is already checked
        /// would uncheck it, so it is re-checked. Choosing the current value only resynchronises
        /// the buttons, with no save or reload.
        /// </summary>
        private void AudienceFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton button)
                return;

            var picked = button == AudienceOfficialBtn
                ? ServerAudienceFilter.Official
                : button == AudienceCommunityBtn
                    ? ServerAudienceFilter.Community
                    : ServerAudienceFilter.All;

            if (button.IsChecked != true)
                button.IsChecked = true;

            if (_settings.ServerAudience == picked)
            {
                SyncAudienceFilterButtons();
                return;
            }

            _settings.ServerAudience = picked;
            _settings.Save();
            SyncAudienceFilterButtons();
            ReloadServers();
        }

        /// <summary>
        /// Reads the offset from the ScrollViewer inside the list's first visual child. It returns
        /// 0 when the template has not been built yet or has a different shape.
        /// </summary>
        private double GetServerScrollOffset()
        {
            if (VisualTreeHelper.GetChildrenCount(ServerList) == 0)
                return 0;

            if (VisualTreeHelper.GetChild(ServerList, 0) is Decorator border &&
                border.Child is ScrollViewer viewer)
                return viewer.VerticalOffset;

            return 0;
        }

        private void SetServerScrollOffset(double offset)
        {
            // Deferred to Loaded priority, so the scroll runs after the rebuilt list has been laid
            // out. Otherwise the offset could be clamped against an empty extent.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (VisualTreeHelper.GetChildrenCount(ServerList) == 0)
                    return;

                if (VisualTreeHelper.GetChild(ServerList, 0) is Decorator border &&
                    border.Child is ScrollViewer viewer)
                    viewer.ScrollToVerticalOffset(offset);
            }), DispatcherPriority.Loaded);
        }

        private void EnrichName(ActiveServerEntry entry)
        {
            var info = _service.Cache?.Resolve(entry.Ip, entry.Port);
            if (info == null || string.IsNullOrWhiteSpace(info.Name))
                return;

            // The cache name replaces a placeholder. It also replaces a shorter stored name, but
            // only when the cache name has no colon. For example, "Hive 3" becomes "Hive 3 | PvE",
            // while a cache name of the form ip:port is never used.
            if (IsPlaceholderName(entry.Name) ||
                (entry.Name.Length < info.Name.Length && !info.Name.Contains(':')))
                entry.Name = info.Name;
        }

        private static bool IsPlaceholderName(string? name)
        {
            return string.IsNullOrWhiteSpace(name) ||
                   (name.Contains(':') &&
                    name.Split(':').Length == 2 &&
                    IPAddress.TryParse(name.Split(':')[0], out _));
        }

        private static string FriendlyName(ActiveServerEntry e)
        {
            return IsPlaceholderName(e.Name) ? "Unknown server" : e.Name;
        }

        /// <summary>
        /// Acts only on blank names or names containing a colon. The mod-list lookup is preferred,
        /// and the plain cache lookup is the fallback.
        /// </summary>
        private void TryEnrichServerNameFromCache(ActiveServerEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.Name) && !entry.Name.Contains(':'))
                return;

            var info = _service.ResolveModList(entry) ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
            if (!string.IsNullOrWhiteSpace(info?.Name))
                entry.Name = info!.Name;
        }

        /// <summary>
        /// Each mod takes two lines: a bullet with its name or ID, then the ID indented. Names over
        /// 42 characters are cut to 39 plus an ellipsis. For example, 10 missing mods with maxLines
        /// 8 give 8 entries followed by "…and 2 more".
        /// </summary>
        private static string FormatMissingModLines(IReadOnlyList<(ulong Id, string Name)> missing, int maxLines)
        {
            if (missing.Count == 0)
                return "";
            var take = missing.Take(maxLines)
                .Select(m =>
                {
                    var label = string.IsNullOrWhiteSpace(m.Name)
                        ? m.Id.ToString()
                        : m.Name!.Trim();
                    if (label.Length > 42)
                        label = label[..39] + "…";
                    return $"• {label}\n  {m.Id}";
                });
            var body = string.Join("\n", take);
            if (missing.Count > maxLines)
                body += $"\n…and {missing.Count - maxLines} more";
            return body;
        }

        private static string FormatPresentModSummary(
            IReadOnlyList<(ulong Id, string Name)> present,
            int maxLines)
        {
            if (present.Count == 0)
                return "";
            // Up to eight present mods use the two-line bullet format. Larger sets switch to a
            // compact comma-separated list.
            if (present.Count <= 8)
            {
                return $"Already on disk ({present.Count}):\n{FormatMissingModLines(present, maxLines)}";
            }

            var names = string.Join(", ", present.Take(maxLines).Select(m =>
            {
                var label = string.IsNullOrWhiteSpace(m.Name)
                    ? m.Id.ToString()
                    : m.Name!.Trim();
                // Compact labels over 28 characters become 25 plus an ellipsis. For example, 20
                // present mods with maxLines 12 list 12 names followed by " …+8 more".
                return label.Length > 28 ? label[..25] + "…" : label;
            }));
            var body = $"Already on disk ({present.Count}):\n{names}";
            if (present.Count > maxLines)
                body += $" …+{present.Count - maxLines} more";
            return body;
        }

        /// <summary>
        /// Joins the present, missing and conflict sections with blank lines and leaves out any
        /// empty section. If all three are empty, the result is an empty string.
        /// </summary>
        private static string FormatFavPackGapBlock(
            IReadOnlyList<(ulong Id, string Name)> missing,
            IReadOnlyList<(ulong Id, string Name)> present,
            string conflictBlock)
        {
            var parts = new List<string>();
            if (present.Count > 0)
                parts.Add(FormatPresentModSummary(present, 12));
            if (missing.Count > 0)
                parts.Add("Need download:\n" + FormatMissingModLines(missing, 8));
            if (!string.IsNullOrWhiteSpace(conflictBlock))
                parts.Add(conflictBlock);
            return string.Join("\n\n", parts);
        }
    }
}
