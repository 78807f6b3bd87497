/*
 * Reorders and regroups the main window's server list. DetachClusterRows flattens cluster headers
 * into plain rows, and ApplyLiveListSort copies the latest `_liveQuery` results onto those rows
 * and orders them by players, ping, online-first or default. FoldClusterRows and
 * BuildClusterDisplay then rebuild `_servers`, grouping rows that share an IP under collapsible
 * headers and restoring the selection and scroll position. On the Find tab, ApplyFindFilters and
 * CullFindFiltersInPlace drop rows that fail PassesFindLiveFilters, which judges each row from
 * `_liveQuery`, `_liveAnsweredKeys` and whether the live pass has finished. The state they share
 * is `_servers`, `_liveListSort`/`_liveListSortAsc`, `_expandedClusterIps` and
 * `_suppressServerSelection`.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Threading;
using DayZHygiene.Core;
using Velopack;

using Brush = System.Windows.Media.Brush;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// None means no column sort; ApplyLiveListSort then keeps rows in their current order unless
    /// the Find tab's online filter asks for online-first.
    /// </summary>
    private enum LiveListSort { None, Players, Ping }

    /// <summary>
    /// Three-click cycle: the first click sorts most players first, the second reverses it, the
    /// third clears the sort. When cleared, ApplyLiveListSort does not reorder the rows, so
    /// ReloadServers is called to rebuild the list.
    /// </summary>
    private void CyclePlayersSort()
    {
        if (_liveListSort != LiveListSort.Players)
        {
            _liveListSort = LiveListSort.Players;
            _liveListSortAsc = false;
        }
        else if (!_liveListSortAsc)
            _liveListSortAsc = true;
        else
            _liveListSort = LiveListSort.None;

        UpdateLiveSortHeaders();
        ApplyLiveListSort();
        if (_liveListSort == LiveListSort.None)
            ReloadServers();
    }

    /// <summary>
    /// Same cycle as the players column, but it starts ascending: lowest ping first, then highest,
    /// then cleared.
    /// </summary>
    private void CyclePingSort()
    {
        if (_liveListSort != LiveListSort.Ping)
        {
            _liveListSort = LiveListSort.Ping;
            _liveListSortAsc = true;
        }
        else if (_liveListSortAsc)
            _liveListSortAsc = false;
        else
            _liveListSort = LiveListSort.None;

        UpdateLiveSortHeaders();
        ApplyLiveListSort();
        if (_liveListSort == LiveListSort.None)
            ReloadServers();
    }

    /// <summary>
    /// The Server header lights up whenever either sort is active, because clicking it returns to
    /// the default order; ▲ marks ascending and ▼ descending on the active column.
    /// </summary>
    private void UpdateLiveSortHeaders()
    {
        var playersActive = _liveListSort == LiveListSort.Players;
        var pingActive = _liveListSort == LiveListSort.Ping;

        var mutedBrush = (Brush)FindResource("MutedBrush");
        var accentBrush = (Brush)FindResource("AccentHotBrush");

        var serverActive = playersActive || pingActive;
        HdrServer.FontWeight = serverActive ? FontWeights.SemiBold : FontWeights.Normal;
        HdrServer.Foreground = serverActive ? accentBrush : mutedBrush;
        HdrServer.ToolTip = serverActive ? "Back to default order" : "Default order";

        HdrPlayers.Text = playersActive
            ? _liveListSortAsc ? "Players ▲" : "Players ▼"
            : "Players";
        HdrPlayers.FontWeight = playersActive ? FontWeights.SemiBold : FontWeights.Normal;
        HdrPlayers.Foreground = playersActive ? accentBrush : mutedBrush;
        HdrPlayers.ToolTip = playersActive
            ? "Player sort active — click to reverse or clear"
            : "Sort by players — most first, then least, then clear";

        HdrPing.Text = pingActive
            ? _liveListSortAsc ? "Ping ▲" : "Ping ▼"
            : "Ping";
        HdrPing.FontWeight = pingActive ? FontWeights.SemiBold : FontWeights.Normal;
        HdrPing.Foreground = pingActive ? accentBrush : mutedBrush;
        HdrPing.ToolTip = pingActive
            ? "Ping sort active — click to reverse or clear"
            : "Sort by ping — lowest first, then highest, then clear";
    }

    /// <summary>Find tab with the online filter: online first, then by name. Player/ping sort overrides.</summary>
    private void ApplyLiveListSort()
    {
        // Rows are flattened first so the sort sees every member once rather than the cluster
        // headers.
        var flat = DetachClusterRows();
        foreach (var row in flat)
        {
            // Rows with no live entry keep whatever players, ping and online values they already
            // had.
            if (_liveQuery.TryGetValue(row.Key, out var live))
            {
                row.SetPlayers(live.Players, live.Max);
                row.SetPing(live.Ping);
                row.SetLiveOnline(true);
            }
        }

        var preferOnline = IsFindTab && _settings.FindFilterOnline;
        // The Mine and LastJoined tabs never sort by live data, whatever the header state.
        var useDefaultOrder = _serverTab is ServerListTab.Mine or ServerListTab.LastJoined
            || (_liveListSort == LiveListSort.None && !preferOnline);
        // On this path the rows are not reordered. Folding runs only when grouping and the list
        // disagree: grouping is on but there are no headers, or it is off but headers remain.
        // Otherwise `_servers` is left as it is, with the live values already written onto its
        // rows.
        if (useDefaultOrder || flat.Count < 2)
        {
            UpdateLiveSortHeaders();
            if (UseIpGrouping && !_servers.Any(r => r.IsClusterHeader))
                FoldClusterRows(flat, openSelected: true);
            else if (!UseIpGrouping && _servers.Any(r => r.IsClusterHeader))
                FoldClusterRows(flat, openSelected: true);
            return;
        }

        // Every branch below first sorts on IsOffline, so offline rows (true) fall below the rest.
        // They then sort on IsCheckingLivePlayers, so rows still being checked follow answered
        // ones. Each row is ranked by its cluster's best value, which keeps a host's servers
        // together.
        var groupIp = UseIpGrouping;
        // In the players-ascending branch a missing count becomes 0 when grouping by IP, but stays
        // null when not, and null sorts before any number. In the descending branches a missing
        // value becomes -1 or int.MinValue, and in ascending ping it becomes int.MaxValue, so rows
        // with no data end up last.
        IOrderedEnumerable<ServerRow> sorted;
        // Online-first order: online rows, then rows by name, ignoring case.
        if (_liveListSort == LiveListSort.None && preferOnline)
        {
            sorted = flat
                .OrderBy(r => ServerListOnline.IsOffline(r.LiveOnline))
                .ThenBy(r => r.Entry.Name, StringComparer.OrdinalIgnoreCase);
        }
        else
            sorted = _liveListSort switch
            {
            LiveListSort.Players when _liveListSortAsc => flat
                .OrderBy(r => ServerListOnline.IsOffline(r.LiveOnline))
                .ThenBy(r => ServerListOnline.IsCheckingLivePlayers(r.LivePingMs, r.LivePlayers, r.LiveOnline))
                .ThenBy(r => ClusterSortPlayers(flat, r) ?? (groupIp ? (r.LivePlayers ?? 0) : (int?)null))
                .ThenBy(r => r.Entry.Name, StringComparer.OrdinalIgnoreCase),
            LiveListSort.Players => flat
                .OrderBy(r => ServerListOnline.IsOffline(r.LiveOnline))
                .ThenBy(r => ServerListOnline.IsCheckingLivePlayers(r.LivePingMs, r.LivePlayers, r.LiveOnline))
                .ThenByDescending(r =>
                    ClusterSortAnswered(flat, r)
                    && (ClusterSortPlayers(flat, r) ?? (groupIp ? (r.LivePlayers ?? -1) : -1)) >= 0)
                .ThenByDescending(r => ClusterSortPlayers(flat, r) ?? (groupIp ? (r.LivePlayers ?? -1) : -1))
                .ThenBy(r => r.Entry.Name, StringComparer.OrdinalIgnoreCase),
            LiveListSort.Ping when _liveListSortAsc => flat
                .OrderBy(r => ServerListOnline.IsOffline(r.LiveOnline))
                .ThenBy(r => ServerListOnline.IsCheckingLivePlayers(r.LivePingMs, r.LivePlayers, r.LiveOnline))
                .ThenBy(r => ClusterSortPing(flat, r) ?? int.MaxValue)
                .ThenBy(r => r.Entry.Name, StringComparer.OrdinalIgnoreCase),
            _ => flat
                .OrderBy(r => ServerListOnline.IsOffline(r.LiveOnline))
                .ThenBy(r => ServerListOnline.IsCheckingLivePlayers(r.LivePingMs, r.LivePlayers, r.LiveOnline))
                .ThenByDescending(r => ClusterSortAnswered(flat, r) && ClusterSortPing(flat, r).HasValue)
                .ThenByDescending(r => ClusterSortPing(flat, r) ?? int.MinValue)
                .ThenBy(r => r.Entry.Name, StringComparer.OrdinalIgnoreCase)
            };
        // Folding keeps the sorted order: each cluster header takes the position of its first
        // member in that order.
        FoldClusterRows(sorted.ToList(), openSelected: true);
        UpdateLiveSortHeaders();
    }

    /// <summary>Pings in flat only (no folded duplicates) — best among this cluster's members.</summary>
    private static int? ClusterSortPing(List<ServerRow> flat, ServerRow row)
    {
        // A row with a null IP is compared as "", which never equals a null IP, so such a row
        // matches no member and falls back to its own ping. Example: same-IP pings 80, none and 45
        // give 45. Each call scans all of flat.
        var ip = row.Entry.Ip ?? "";
        int? best = null;
        foreach (var m in flat)
        {
            if (!string.Equals(m.Entry.Ip, ip, StringComparison.OrdinalIgnoreCase)) continue;
            if (m.LivePingMs is not { } ms) continue;
            if (best is null || ms < best.Value)
                best = ms;
        }
        return best ?? row.LivePingMs;
    }

    /// <summary>Player count for sort — same host only (same IP); max online across those rows.</summary>
    private static int? ClusterSortPlayers(List<ServerRow> flat, ServerRow row)
    {
        // Same matching as ClusterSortPing, but it keeps the highest count: member counts 12 and
        // 30 give 30 for every row on that IP.
        var ip = row.Entry.Ip ?? "";
        int? best = null;
        foreach (var m in flat)
        {
            if (!string.Equals(m.Entry.Ip, ip, StringComparison.OrdinalIgnoreCase)) continue;
            if (m.LivePlayers is not { } p) continue;
            if (best is null || p > best.Value)
                best = p;
        }
        return best ?? row.LivePlayers;
    }

    /// <summary>
    /// True when any row sharing this IP, or the row itself, has a key in `_liveAnsweredKeys`. This
    /// lets an unanswered port rank with its answered siblings.
    /// </summary>
    private bool ClusterSortAnswered(List<ServerRow> flat, ServerRow row)
    {
        var ip = row.Entry.Ip ?? "";
        foreach (var m in flat)
        {
            if (string.Equals(m.Entry.Ip, ip, StringComparison.OrdinalIgnoreCase)
                && _liveAnsweredKeys.Contains(m.Key))
            {
                return true;
            }
        }
        return _liveAnsweredKeys.Contains(row.Key);
    }

    /// <summary>Flatten cluster headers into their member rows, each key once.</summary>
    private List<ServerRow> DetachClusterRows()
    {
        // Keys are compared ignoring case, and the first occurrence wins. A member shown under an
        // open header and also inside that header's member list is therefore kept once, and
        // headers themselves never appear in the result.
        var flat = new List<ServerRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in _servers)
        {
            if (r.IsClusterHeader)
            {
                foreach (var m in r.ClusterMembers)
                    if (seen.Add(m.Key)) flat.Add(m);
            }
            else if (seen.Add(r.Key))
                flat.Add(r);
        }
        return flat;
    }

    /// <summary>Re-group one-host servers into collapsible cluster headers by IP.</summary>
    private void FoldClusterRows(List<ServerRow> flat, bool openSelected = true)
    {
        // The selection is captured before `_servers` is cleared, because clearing the collection
        // loses it.
        var selectedKeys = ServerList.SelectedItems.Cast<ServerRow>()
            .Select(r => r.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scrollBefore = GetServerScrollOffset();

        // Child titles and placement are reset on every row. Rows that no longer sit under an open
        // header then display as plain rows, and BuildClusterDisplay reapplies both for expanded
        // members.
        foreach (var r in flat)
        {
            r.SetClusterChildTitle(null);
            r.SetClusterPlacement(false, false);
        }

        // Any cluster holding a selected row is opened, so the reselected row is visible rather
        // than hidden inside a collapsed header.
        if (openSelected && selectedKeys.Count > 0)
        {
            foreach (var r in flat)
                if (selectedKeys.Contains(r.Key))
                    _expandedClusterIps.Add(r.Entry.Ip);
        }

        var display = UseIpGrouping ? BuildClusterDisplay(flat) : flat;
        // The flag is raised around the clear, re-add and reselect, so selection handlers that
        // check it can ignore these transient changes.
        _suppressServerSelection = true;
        _servers.Clear();
        foreach (var r in display)
            _servers.Add(r);
        foreach (var r in _servers)
        {
            // Only plain rows are reselected; a freshly built header is a new object and is never
            // in the selection.
            if (!r.IsClusterHeader && selectedKeys.Contains(r.Key))
                ServerList.SelectedItems.Add(r);
        }
        _suppressServerSelection = false;
        SetServerScrollOffset(scrollBefore);
    }

    private List<ServerRow> BuildClusterDisplay(List<ServerRow> flat)
    {
        var display = new List<ServerRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in flat)
        {
            var ip = row.Entry.Ip ?? "";
            if (!seen.Add(ip)) continue;

            var members = flat.Where(r => string.Equals(r.Entry.Ip, ip, StringComparison.OrdinalIgnoreCase)).ToList();
            if (members.Count < 2)
            {
                display.Add(row);
                continue;
            }

            var expanded = _expandedClusterIps.Contains(ip);
            display.Add(MakeClusterHeader(members, expanded));
            if (!expanded) continue;

            var brand = ClusterBrand(members);
            // The last member is marked so the row can draw the end of the cluster group.
            var lastMember = members[^1];
            foreach (var m in members)
            {
                m.SetClusterPlacement(true, ReferenceEquals(m, lastMember));
                var sub = ShortClusterName(m.Entry.Name, brand);
                // On the Mine tab, the map label replaces the short name when that name adds
                // nothing: it is blank, equals the brand, or is the unchanged full name.
                if (_serverTab == ServerListTab.Mine
                    && (string.IsNullOrWhiteSpace(sub)
                        || string.Equals(sub, brand, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(sub, m.Entry.Name?.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    var mapOnly = ResolveOwnerMapLabel(m.Entry, null);
                    if (!string.IsNullOrWhiteSpace(mapOnly))
                        sub = mapOnly;
                }

                m.SetClusterChildTitle(sub);
                // Expanded members get the live values, plus the owner map label on Mine, so open
                // rows match the header's glance.
                if (_liveQuery.TryGetValue(m.Key, out var live))
                {
                    m.SetPlayers(live.Players, live.Max);
                    m.SetPing(live.Ping);
                    if (_serverTab == ServerListTab.Mine)
                        m.SetMap(ResolveOwnerMapLabel(m.Entry, live.Map));
                    m.SetLiveOnline(true);
                }
                display.Add(m);
            }
        }
        return display;
    }

    private ServerRow MakeClusterHeader(IReadOnlyList<ServerRow> members, bool expanded)
    {
        var brand = ClusterBrand(members);

        // Collapsed status text: on Mine, how many members need an update; elsewhere, ready
        // counts. Example: 3 members with 2 Complete give "2 ready", and 3 of 3 give "3 ready".
        // Expanded headers show nothing, because the members are listed below.
        var readyCount = members.Count(m => m.Presence == PackPresence.Complete);
        string sub;
        if (expanded)
            sub = "";
        else if (_serverTab == ServerListTab.Mine)
        {
            var needUp = members.Count(m => OwnerNeedsCount(m.Entry) > 0);
            sub = needUp > 0
                ? needUp == 1 ? "1 needs an update" : $"{needUp} need an update"
                : "";
        }
        else if (readyCount == members.Count && readyCount > 0)
            sub = $"{members.Count} ready";
        else if (readyCount > 0)
            sub = $"{readyCount} ready";
        else if (members.Any(m => m.Presence == PackPresence.CutOff))
            sub = "Mod list incomplete";
        else
            sub = "";

        // Aggregate presence: Complete only if all members are complete, else Partial beats
        // CutOff beats None.
        var agg = members.All(m => m.Presence == PackPresence.Complete)
            ? PackPresence.Complete
            : members.Any(m => m.Presence == PackPresence.Partial)
                ? PackPresence.Partial
                : members.Any(m => m.Presence == PackPresence.CutOff)
                    ? PackPresence.CutOff
                    : PackPresence.None;

        // The header reuses the first member's entry and score. The status slot is shown only on
        // the Mine and Community tabs.
        var ownerTab = _serverTab is ServerListTab.Mine or ServerListTab.Community;
        var header = new ServerRow(
            members[0].Entry,
            agg,
            members[0].Score,
            showPackStatus: ownerTab,
            titleFontSize: _ownerDesk ? 16 : 13,
            statusOverride: ownerTab ? sub : null,
            uniformStatusSlot: ownerTab);
        // The title is the shared name prefix, else the first member's IP, else "Cluster".
        header.MarkAsCluster(members, brand.Length > 0 ? brand : (members[0].Entry.Ip ?? "Cluster"), "", expanded);
        ApplyClusterHeaderLiveGlance(header, members);
        return header;
    }

    /// <summary>
    /// The header shows the highest player count with its max, and the lowest ping. A live result
    /// is used where present; otherwise the row's stored count is used with max 0. Example: live
    /// 10/60 and stored 25 give 25 with max 0, in either order.
    /// </summary>
    private void ApplyClusterHeaderLiveGlance(ServerRow header, IReadOnlyList<ServerRow> members)
    {
        int? bestPlayers = null;
        int bestMax = 0;
        int? bestPing = null;
        var anyAnswered = false;

        foreach (var m in members)
        {
            if (_liveQuery.TryGetValue(m.Key, out var live))
            {
                anyAnswered = true;
                m.SetPlayers(live.Players, live.Max);
                m.SetPing(live.Ping);
                m.SetLiveOnline(true);
                if (bestPlayers is null || live.Players > bestPlayers.Value)
                {
                    bestPlayers = live.Players;
                    bestMax = live.Max;
                }
                if (bestPing is null || live.Ping < bestPing.Value)
                    bestPing = live.Ping;
                continue;
            }

            if (m.LivePlayers is not { } p) continue;
            if (bestPlayers is null || p > bestPlayers.Value)
            {
                bestPlayers = p;
                bestMax = 0;
            }
            if (m.LivePingMs is { } pm && (bestPing is null || pm < bestPing.Value))
                bestPing = pm;
        }

        if (bestPlayers is { } bp)
            header.SetPlayers(bp, bestMax);
        if (bestPing is { } bpm)
            header.SetPing(bpm);

        // The online flag has three states: true if any member answered, false once the pass ended
        // with no answers, null while checking.
        if (anyAnswered)
            header.SetLiveOnline(true);
        else if (_liveQueryPassDone)
            header.SetLiveOnline(false);
        else
            header.SetLiveOnline(null);
    }

    /// <summary>
    /// Takes the case-insensitive common prefix of the trimmed, non-empty names, keeping the first
    /// name's casing. Example: "Alpha | Chernarus" and "Alpha | Livonia" share "Alpha | ", which
    /// trims to "Alpha". It returns "" when fewer than two names exist, when the prefix drops under
    /// 2 characters, or when the prefix parses as an IP address.
    /// </summary>
    private static string ClusterBrand(IReadOnlyList<ServerRow> members)
    {
        var names = members.Select(m => (m.Entry.Name ?? "").Trim()).Where(n => n.Length > 0).ToList();
        if (names.Count < 2) return "";
        var prefix = names[0];
        foreach (var n in names.Skip(1))
        {
            var i = 0;
            while (i < prefix.Length && i < n.Length
                   && char.ToUpperInvariant(prefix[i]) == char.ToUpperInvariant(n[i]))
                i++;
            prefix = prefix[..i];
            if (prefix.Length < 2) return "";
        }
        prefix = prefix.Trim().TrimEnd('|', '-', '·', ':', '/').Trim();
        if (prefix.Length < 2 || System.Net.IPAddress.TryParse(prefix, out _)) return "";
        return prefix;
    }

    /// <summary>
    /// Strips the brand and its separators: "Alpha | Livonia" with brand "Alpha" becomes "Livonia".
    /// If nothing would remain, the full trimmed name is kept.
    /// </summary>
    private static string ShortClusterName(string name, string brand)
    {
        var n = name?.Trim() ?? "";
        if (brand.Length == 0 || !n.StartsWith(brand, StringComparison.OrdinalIgnoreCase)) return n;
        var rest = n[brand.Length..].TrimStart(' ', '|', '-', '·').Trim();
        return rest.Length > 0 ? rest : n;
    }

    /// <summary>
    /// Find tab: apply the live filters (not full, no password, player counts) to the list.
    /// Demo entries always stay. Without a re-sort, rows are culled in place.
    /// </summary>
    private void ApplyFindFilters(bool resort = true)
    {
        if (!IsFindTab) return;

        if (AnyFindLiveFilter)
        {
            if (resort)
            {
                // Rows are flattened and filtered into `_servers` as plain rows; ApplyLiveListSort
                // below then flattens them again and folds them back into clusters.
                var flat = DetachClusterRows();
                _suppressServerSelection = true;
                _servers.Clear();
                foreach (var r in flat)
                {
                    // Demo entries bypass the filters.
                    if (ServerHostNote.IsDemoEntry(r.Entry) || PassesFindLiveFilters(r))
                        _servers.Add(r);
                }
                _suppressServerSelection = false;
            }
            else
                CullFindFiltersInPlace();
        }

        UpdateFindFilterHint();
        if (resort)
            ApplyLiveListSort();
    }

    /// <summary>Filter rows already in the list (keeps sort order while Ping is running).</summary>
    private void CullFindFiltersInPlace()
    {
        // The loop walks a copy because header swaps write into `_servers`, and removals are
        // collected so they happen after the loop.
        var drop = new List<ServerRow>();
        foreach (var r in _servers.ToList())
        {
            if (ServerHostNote.IsDemoEntry(r.Entry)) continue;
            if (r.IsClusterHeader)
            {
                // Members that fail are removed from the header itself; a header left with one
                // member is swapped for that plain row (or just dropped when the open cluster
                // already lists that row below it), and with none it is dropped.
                r.ClusterMembers.RemoveAll(m => !PassesFindLiveFilters(m));
                if (r.ClusterMembers.Count == 0)
                    drop.Add(r);
                else if (r.ClusterMembers.Count == 1)
                {
                    var single = r.ClusterMembers[0];
                    // The remaining member is reset to plain style. It replaces the header in
                    // place, keeping its position, unless it already appears in the list on its
                    // own, in which case the header is simply dropped.
                    var idx = _servers.IndexOf(r);
                    if (idx >= 0)
                    {
                        single.SetClusterChildTitle(null);
                        single.SetClusterPlacement(false, false);
                        if (_servers.Contains(single))
                            drop.Add(r);
                        else
                            _servers[idx] = single;
                    }
                }
                else
                    ApplyClusterHeaderLiveGlance(r, r.ClusterMembers);
                continue;
            }
            if (!PassesFindLiveFilters(r))
                drop.Add(r);
        }
        foreach (var r in drop) _servers.Remove(r);
    }

    /// <summary>Same player/online rules as the row filter — used by fold re-checks during Ping.</summary>
    private bool PassesFindLiveFilters(ServerRow row)
    {
        // While the live pass runs, rows not yet answered pass, so nothing is hidden before its
        // result is known.
        var hasLive = _liveQuery.TryGetValue(row.Key, out var live);
        var inAnsweredBatch = _liveAnsweredKeys.Contains(row.Key);

        /* Still checking — don't hide rows before we know. */
        if (!_liveQueryPassDone && !inAnsweredBatch)
            return true;

        // Not-full needs an answered live result with a positive max: 60/60 fails and 59/60
        // passes. Unknown capacity fails.
        if (_settings.FindFilterNotFull)
        {
            if (!inAnsweredBatch || !hasLive || live.Max <= 0)
                return false;
            if (live.Players >= live.Max)
                return false;
        }

        // No-password uses the live flag when answered. After the pass, unanswered rows fall back
        // to the cached inspection, and an unknown result (null) counts as protected and is
        // excluded.
        if (_settings.FindFilterNoPassword)
        {
            if (inAnsweredBatch && hasLive)
            {
                if (live.Password) return false;
            }
            else if (_liveQueryPassDone)
            {
                var insp = _service.Cache?.Resolve(row.Entry.Ip, row.Entry.Port);
                if (insp?.PasswordProtected != false)
                    return false;
            }
        }

        // Player filters need an answered live result, and a limit of 0 disables it. With min 5
        // and max 40, counts of 3 and 41 fail and 20 passes.
        if (_settings.FindFilterNotEmpty || _settings.FindFilterMinPlayers > 0
            || _settings.FindFilterMaxPlayers > 0)
        {
            if (!hasLive || !inAnsweredBatch)
                return false;
            if (_settings.FindFilterNotEmpty && live.Players <= 0)
                return false;
            if (_settings.FindFilterMinPlayers > 0 && live.Players < _settings.FindFilterMinPlayers)
                return false;
            if (_settings.FindFilterMaxPlayers > 0 && live.Players > _settings.FindFilterMaxPlayers)
                return false;
        }

        return true;
    }

    /// <summary>
    /// The messages are checked in order: still checking, then no matches, then a count. When no
    /// live filter is on, the hint is left unchanged here.
    /// </summary>
    private void UpdateFindFilterHint()
    {
        if (!IsFindTab) return;

        if (AnyFindLiveFilter && !_liveQueryPassDone)
        {
            ServersHintText.Text = "Filters on · checking hosts…";
            ServersHintText.Visibility = Visibility.Visible;
            return;
        }
        if (AnyFindLiveFilter && _servers.Count == 0)
        {
            ServersHintText.Text =
                "No servers match these filters — turn one off in Settings → Options, or Ping again.";
            ServersHintText.Visibility = Visibility.Visible;
            return;
        }
        if (AnyFindLiveFilter)
        {
            ServersHintText.Text = $"Filters on · {_servers.Count} shown";
            ServersHintText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// A null, indeterminate check state counts as unchecked.
    /// </summary>
    private bool FindHostNotesOnly => FindHostNotesFilter.IsChecked == true;
}
