/*
 * Builds the owner-side mod views of the main window. It gathers Workshop mod IDs from servers
 * marked as mine or active, using the service's resolved live list where one exists and each
 * server's cached IDs otherwise. Each mod of the selected owned servers is sorted into unique,
 * excluded or pinned, and rows are added for local builds and server-side mods read from server
 * folders. Removing mods checks every affected folder before deleting anything, then updates and
 * saves cached state and rewrites start commands. A generation counter lets a newer disk refresh
 * make an older one stop between awaits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DayZHygiene.Core;
using WpfApp = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Probes each owned server's live mod list one at a time, then applies the mod view once at
    /// the end. Incrementing _ownerDiskGen stamps this run. After each await, the run stops without
    /// applying the view if a later call bumped the counter, or if the window left owner desk or
    /// the DiskAll pane. This keeps a stale refresh from overwriting a newer one.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshOwnerDiskModsAsync()
    {
        int gen = ++_ownerDiskGen;
        var mine = _service.ActiveState.Servers.Where(s => s.IsMine).ToList();
        foreach (var s in mine)
        {
            try
            {
                await _service.EnsureLiveModListAsync(s);
            }
            catch
            {
                // Per-server probe failure; keep showing whatever Workshop list this server already has.
            }

            if (gen != _ownerDiskGen || !_ownerDesk || _pane != PaneMode.DiskAll)
                return;
        }

        ApplyModView();
    }

    /// <summary>
    /// In the owner DiskAll pane the kind column is collapsed to width 0, and its last visible
    /// width is saved in _kindColRestore. Elsewhere that width is restored, or
    /// DefaultModKindColWidth if none was saved. The &gt;1 and &lt;1 checks keep a collapsed width
    /// from ever being saved as the restore value.
    /// </summary>
    private void SyncDiskKindColumn()
    {
        if (_ownerDesk && _pane == PaneMode.DiskAll)
        {
            if (ColKind.Width > 1)
                _kindColRestore = ColKind.Width;

            ColKind.Width = 0;
        }
        else if (ColKind.Width < 1)
        {
            ColKind.Width = _kindColRestore < 1 ? DefaultModKindColWidth : _kindColRestore;
        }
    }

    /// <summary>
    /// Returns the union of nonzero IDs from the resolved lists of active servers. A server with no
    /// resolved list adds nothing, because there is no fallback to cached IDs here.
    /// </summary>
    private HashSet<ulong> ActivePlayModIds()
    {
        var ids = new HashSet<ulong>();
        foreach (var server in _service.ActiveState.Servers.Where(s => s.IsActive))
        {
            var live = _service.ResolveModList(server);
            if (live is null)
                continue;

            foreach (var id in live.ModIds)
                if (id > 0)
                    ids.Add(id);
        }

        return ids;
    }

    /// <summary>
    /// Reads only the cached IDs of owned servers, never the resolved live list, and skips zeros.
    /// </summary>
    private HashSet<ulong> MineServerModIds()
    {
        var ids = new HashSet<ulong>();
        foreach (var server in _service.ActiveState.Servers.Where(s => s.IsMine))
        {
            if (server.CachedModIds != null)
                foreach (var id in server.CachedModIds)
                    if (id > 0)
                        ids.Add(id);
        }

        return ids;
    }

    /// <summary>
    /// The unused filter is handed off to leftovers mode. For the other filters, an empty selection
    /// is first refilled from the leftovers resume keys or the first row; if it is still empty,
    /// only a hint is shown.
    /// </summary>
    private void SelectionFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender == FilterUnusedSel)
        {
            LeftoversMode_Click(sender, e);
            return;
        }

        if (ServerList.SelectedItems.Count == 0)
            TryRestoreSelectionAfterUnused();

        if (ServerList.SelectedItems.Count == 0)
        {
            UpdatePaneChrome();
            ModsHintText.Text = _ownerMods
                ? "Mark a server you run. Unique is only that server. Linked is another map on the same address. Shared is a different address."
                : "Mark an Active server on the left for Marked server / Unique / Shared.";
            return;
        }

        // Entering the selection pane from another pane clears all marks first. Switching between
        // selection slices keeps the marks.
        if (_pane != PaneMode.Selection)
        {
            ClearAllMarks();
            _pane = PaneMode.Selection;
        }

        // Any sender other than the unique or shared filter falls back to the All slice.
        _selSlice = sender == FilterUniqueSel ? SelectionSlice.UniqueToSelection
            : sender == FilterSharedSel ? SelectionSlice.SharedWithOtherActive
            : SelectionSlice.All;

        UpdatePaneChrome();
        ApplyModView();
        UpdateSelectionText();
    }

    /// <summary>
    /// Only runs on the active tab or in owner mods. It reselects rows whose endpoint is among the
    /// keys saved before leaving for leftovers, and falls back to the first row.
    /// </summary>
    private void TryRestoreSelectionAfterUnused()
    {
        if (!IsActiveTab && !_ownerMods) return;
        _suppressServerSelection = true;
        try
        {
            var keys = _leftoversResumeKeys;
            if (keys.Count > 0)
            {
                foreach (ServerRow row in ServerList.Items)
                {
                    var ep = new EndpointKey(row.Entry.Ip, row.Entry.Port);
                    if (keys.Contains(ep))
                        ServerList.SelectedItems.Add(row);
                }
            }

            if (ServerList.SelectedItems.Count == 0 && ServerList.Items.Count > 0
                && ServerList.Items[0] is ServerRow first)
            {
                ServerList.SelectedItems.Add(first);
            }
        }
        finally
        {
            // Released in finally, and the resume keys are cleared there too, so the keys apply at
            // most once even if selection throws.
            _suppressServerSelection = false;
            _leftoversResumeKeys.Clear();
        }
    }

    private HashSet<EndpointKey> SelectedEndpoints()
    {
        var set = new HashSet<EndpointKey>();
        foreach (ServerRow row in ServerList.SelectedItems)
            set.Add(new EndpointKey(row.Entry.Ip, row.Entry.Port));
        return set;
    }

    /// <summary>
    /// Finds the server by case-insensitive IP and exact port. A nonempty resolved list wins;
    /// otherwise the cached count is used, and an unknown endpoint gives 0. For example, an empty
    /// live list with 12 cached IDs gives 12.
    /// </summary>
    private int ModCountFor(EndpointKey ep)
    {
        var e = _service.ActiveState.Servers
            .FirstOrDefault(s => s.Ip.Equals(ep.Ip, StringComparison.OrdinalIgnoreCase) && s.Port == ep.Port);
        if (e is null) return 0;
        var live = _service.ResolveModList(e);
        if (live is { ModIds.Count: > 0 }) return live.ModIds.Count;
        return e.CachedModIds?.Count ?? 0;
    }

    /// <summary>
    /// Adds keep-set endpoints on the same IP as a selected one whose list looks like the fuller
    /// copy of a short list. That holds when the selected list was cut off, or when the sibling has
    /// at least 8 more mods and at least twice as many. The sibling must also have strictly more
    /// mods. Example: selected 10 and sibling 20 passes (20 ≥ 18 and 20 ≥ 20); sibling 17 fails.
    /// </summary>
    private HashSet<EndpointKey> EndpointsIncludingCutOffSiblings(HashSet<EndpointKey> selected, HashSet<EndpointKey> keep)
    {
        var expanded = new HashSet<EndpointKey>(selected);
        // Reset on every call, so the flag reflects only this expansion.
        _cutOffSiblingList = false;
        foreach (var sel in selected)
        {
            var selCount = ModCountFor(sel);
            foreach (var alt in keep)
            {
                if (selected.Contains(alt)) continue;
                if (!alt.Ip.Equals(sel.Ip, StringComparison.OrdinalIgnoreCase)) continue;
                var altCount = ModCountFor(alt);
                var cutOffSibling = ListWasCutOff(sel)
                    || (altCount >= selCount + 8 && altCount >= Math.Max(1, selCount) * 2);
                if (!cutOffSibling || altCount <= selCount) continue;
                expanded.Add(alt);
                _cutOffSiblingList = true;
            }
        }
        return expanded;
    }

    /// <summary>
    /// True when the weak list was cut off, or when the strong list has w+8 or more mods and at
    /// least 2·max(1,w). Example: weak 5 with strong 13 gives true (13 ≥ 13, 13 ≥ 10); strong 12
    /// gives false. Using max(1,w) means an empty weak list needs 8 mods on the strong side.
    /// </summary>
    private bool ShortListCannotRuleOut(EndpointKey weak, EndpointKey strong)
    {
        if (ListWasCutOff(weak)) return true;
        var w = ModCountFor(weak);
        var s = ModCountFor(strong);
        return s >= w + 8 && s >= Math.Max(1, w) * 2;
    }

    /// <summary>
    /// The cached truncation flag is checked first, then the resolved list's flag. An unknown
    /// endpoint counts as not cut off.
    /// </summary>
    private bool ListWasCutOff(EndpointKey ep)
    {
        var entry = _service.ActiveState.Servers
            .FirstOrDefault(s => s.Ip.Equals(ep.Ip, StringComparison.OrdinalIgnoreCase) && s.Port == ep.Port);
        if (entry is null) return false;
        if (entry.CachedModListTruncated) return true;
        var info = _service.ResolveModList(entry);
        return info?.ModListTruncated == true;
    }

    private HashSet<EndpointKey> KeepEndpoints()
        => _service.ActiveState.Servers
            .Where(_service.InModKeepSet)
            .Select(s => new EndpointKey(s.Ip, s.Port))
            .ToHashSet();

    /// <summary>
    /// For each owned server, a known nonempty resolved list wins over the cache. Unlike the other
    /// collectors, zero IDs are not filtered out here.
    /// </summary>
    private HashSet<ulong> OwnerServerModIds()
    {
        var ids = new HashSet<ulong>();
        foreach (var srv in _service.ActiveState.Servers.Where(s => s.IsMine))
        {
            var live = _service.ResolveModList(srv);
            if (live is { ModListKnown: true, ModIds.Count: > 0 })
            {
                foreach (var id in live.ModIds)
                    ids.Add(id);
                continue;
            }
            if (srv.CachedModIds != null)
                foreach (var id in srv.CachedModIds)
                    ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Builds an ID set for each owned endpoint: from a known resolved list, which also supplies
    /// name hints, or else from positive cached IDs. It then makes one row per ID found on any
    /// selected owned server.
    /// </summary>
    private List<ModRow> OwnerSelectionMods()
    {
        var selected = SelectedEndpoints();
        var byEp = new Dictionary<EndpointKey, HashSet<ulong>>();
        var nameHints = new Dictionary<ulong, string>();
        foreach (var e in _service.ActiveState.Servers.Where(s => s.IsMine))
        {
            var key = new EndpointKey(e.Ip, e.Port);
            var ids = new HashSet<ulong>();
            var live = _service.ResolveModList(e);
            if (live is { ModListKnown: true })
            {
                foreach (var id in live.ModIds)
                    if (id != 0)
                    {
                        ids.Add(id);
                        if (live.ModNames.TryGetValue(id, out var liveName) && !string.IsNullOrWhiteSpace(liveName))
                            nameHints[id] = liveName;
                    }
            }
            else if (e.CachedModIds != null)
            {
                // No live read; keep cache as-is (do not write back here).
                foreach (var id in e.CachedModIds)
                    if (id > 0) ids.Add(id);
            }
            byEp[key] = ids;
        }

        // Despite its name, this is the union of the selected servers' IDs. Selected endpoints
        // that are not owned are skipped, since byEp holds only owned servers.
        var uniqueToPicked = new HashSet<ulong>();
        foreach (var k in selected)
        {
            if (!byEp.TryGetValue(k, out var set)) continue;
            foreach (var id in set)
                uniqueToPicked.Add(id);
        }

        var otherKeys = byEp.Keys.Where(k => !selected.Contains(k)).ToList();
        var selectedIps = selected.Select(e => e.Ip)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keeps the first row for each ID. IDs missing from _allMods get a placeholder row named
        // by the live hint or by the number itself.
        var rowById = _allMods
            .GroupBy(m => m.Id)
            .ToDictionary(g => g.Key, g => g.First());

        var rows = new List<ModRow>();
        foreach (var id in uniqueToPicked)
        {
            ModRow row;
            if (!rowById.TryGetValue(id, out row!))
            {
                nameHints.TryGetValue(id, out var hint);
                row = new ModRow(new WorkshopModInfo
                {
                    Id = id,
                    Name = string.IsNullOrWhiteSpace(hint) ? id.ToString() : hint,
                    Tag = ModTag.NotInData,
                });
                row.UpdateStatus = ModSteamFreshness.NotInDataset;
            }

            var tag = row.Tag;
            var pinned = tag == ModTag.Pinned || row.Model.IsPinned;
            // An ID is excluded when an unselected owned server at a different address also lists
            // it. Pinned rows skip every check.
            var othersHave = !pinned
                && otherKeys.Any(o => byEp[o].Contains(id) && !selectedIps.Contains(o.Ip));
            // This does not depend on the ID. It is true when an unselected owned server shares an
            // IP with a selected one and its list could be the fuller one. In that case every
            // non-pinned row is treated as same-map-multi.
            var conflict = !pinned && otherKeys.Any(o =>
                selected.Any(s => o.Ip.Equals(s.Ip, StringComparison.OrdinalIgnoreCase)
                    && ShortListCannotRuleOut(o, s)));
            var sameMapMulti = !pinned && (conflict
                || otherKeys.Any(o => selectedIps.Contains(o.Ip) && byEp[o].Contains(id)));

            row.SelectionRole = pinned ? SelectionRole.PinnedEssential
                : othersHave ? SelectionRole.Excluded
                : SelectionRole.UniqueToSelection;
            row.SameIpOnly = !othersHave && sameMapMulti;
            rows.Add(row);
        }

        rows.AddRange(LocalBuildRowsFor(_service.ActiveState.Servers
            .Where(s => s.IsMine
                && selected.Contains(new EndpointKey(s.Ip, s.Port)))));
        return rows;
    }

    /// <summary>
    /// A server counts as local when its IP is loopback or its source names a server folder.
    /// </summary>
    private static bool UsesThisServerFolder(ActiveServerEntry server)
        => server.Ip.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || server.Source.Contains("server-folder", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads each local server's folder and keeps local-build and server-side mods. Paths are
    /// deduplicated case-insensitively across servers, so a shared folder is listed once. Only
    /// server-side mods carry their published ID; local builds use 0.
    /// </summary>
    private List<ModRow> LocalBuildRowsFor(IEnumerable<ActiveServerEntry> servers)
    {
        var local = servers.Where(UsesThisServerFolder).ToList();
        if (local.Count == 0)
            return new List<ModRow>();

        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<ModRow>();
        foreach (var server in local)
        {
            var folder = FolderForServer(server);
            if (string.IsNullOrWhiteSpace(folder))
                continue;

            var folderMods = ServerFolderMods.Read(folder)
                .Where(m => m.Kind is ServerModKind.LocalBuild or ServerModKind.ServerSide);
            foreach (var mod in folderMods)
            {
                if (!seenPaths.Add(mod.Path))
                    continue;

                var serverSide = mod.Kind == ServerModKind.ServerSide;
                var (size, updated) = ServerFolderMods.TryFolderStats(mod.Path);
                // A mod counts as present if it has a nonzero size or its directory exists.
                // Present mods show as up to date, and the rest as NotInDataset.
                var present = size > 0 || Directory.Exists(mod.Path);
                var row = new ModRow(new WorkshopModInfo
                {
                    Id = serverSide ? mod.PublishedId : 0,
                    Name = mod.DisplayName,
                    Tag = ModTag.NotInData,
                    SizeBytes = size,
                    UpdatedUtc = updated,
                    UpdatedFromWorkshop = false,
                });
                row.IsLocalBuild = !serverSide;
                row.IsServerSide = serverSide;
                row.SelectionRole = SelectionRole.UniqueToSelection;
                row.UpdateStatus = present ? ModSteamFreshness.UpToDate : ModSteamFreshness.NotInDataset;
                rows.Add(row);
            }
        }

        return rows;
    }

    /// <summary>
    /// Zero IDs are ignored, and an empty request succeeds without touching anything. The first
    /// pass fails before any deletion if any owned install that caches a wanted ID is reported held
    /// by a running server. Folders that are not server installs are left out of that check.
    /// </summary>
    private bool RemoveModsFromOwnedServers(IReadOnlyList<ulong> ids, out string error)
    {
        error = "";
        var wanted = ids.Where(id => id != 0).ToHashSet();
        if (wanted.Count == 0) return true;

        var mine = _service.ActiveState.Servers.Where(s => s.IsMine).ToList();
        foreach (var srv in mine)
        {
            if (srv.CachedModIds == null || !srv.CachedModIds.Any(wanted.Contains)) continue;
            var folder = FolderForServer(srv);
            if (string.IsNullOrWhiteSpace(folder) || !ServerFolderMods.IsServerInstall(folder)) continue;
            if (!CopyHeldBecauseServerIsRunning(folder)) continue;
            error =
                "The server is running. Stop it, then remove the mod. Hygiene will not stop it.";
            return false;
        }

        var touchedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Deletes only IDs listed in each server's cache. The first exception ends the call with
        // an error, and copies deleted before it stay deleted.
        foreach (var srv in mine)
        {
            var affected = srv.CachedModIds?.Where(wanted.Contains).ToList() ?? new List<ulong>();
            if (affected.Count == 0) continue;
            var folder = FolderForServer(srv);
            if (string.IsNullOrWhiteSpace(folder)) continue;
            foreach (var id in affected)
            {
                string? cachedFolderName = null;
                srv.CachedModNames?.TryGetValue(id, out cachedFolderName);
                try
                {
                    ServerFolderMods.TryDeleteWorkshopCopy(folder, id, cachedFolderName);
                }
                catch (Exception ex)
                {
                    error = "Could not remove the server folder copy.\n\n" + ex.Message;
                    return false;
                }
            }

            // Full paths let the later passes compare folders in one form. If normalizing throws,
            // the folder is not recorded, and servers then match only by cache.
            try { touchedFolders.Add(Path.GetFullPath(folder)); }
            catch { /* keep legacy list matching below */ }
        }

        // Each server that shares a touched folder or caches a wanted ID gets every wanted ID
        // added to DroppedModIds without duplicates. Those IDs are also stripped from its cached
        // IDs and names.
        foreach (var srv in mine)
        {
            var folder = FolderForServer(srv);
            var touchesFolder = false;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                try { touchesFolder = touchedFolders.Contains(Path.GetFullPath(folder)); }
                catch { /* keep legacy list matching below */ }
            }
            var matchesCache = srv.CachedModIds?.Any(wanted.Contains) == true;
            if (!touchesFolder && !matchesCache) continue;

            srv.DroppedModIds ??= new List<ulong>();
            foreach (var id in wanted)
                if (!srv.DroppedModIds.Contains(id)) srv.DroppedModIds.Add(id);

            if (srv.CachedModIds != null)
                srv.CachedModIds = srv.CachedModIds.Where(id => !wanted.Contains(id)).ToList();
            if (srv.CachedModNames != null)
                foreach (var id in wanted)
                    srv.CachedModNames.Remove(id);
        }
        // State is saved before the local server is reseeded from the install.
        _service.SaveActive();
        SeedLocalServerFromInstall();

        foreach (var folder in touchedFolders)
        {
            // The port comes from the folder, with 2302 used when none can be read. The start
            // command gets the cached IDs of the first owned server whose folder resolves to this
            // path, or null if none does. Rewrite failures are ignored, and the removal still
            // reports success.
            var port = ServerFolderMods.TryReadGamePort(folder) ?? 2302;
            var touched = _service.ActiveState.Servers.FirstOrDefault(s =>
            {
                if (!s.IsMine) return false;
                var f = FolderForServer(s);
                if (string.IsNullOrWhiteSpace(f)) return false;
                try
                {
                    return Path.GetFullPath(f).Equals(folder, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            });
            try
            {
                ServerLaunch.RewriteStartCmd(folder, port, touched?.CachedModIds);
            }
            catch
            {
            }
        }
        return true;
    }

    /// <summary>
    /// Outside owner desk, all notes are cleared and hidden. Otherwise notes are stamped from the
    /// block reason, the IDs needed by active play, the folders of the selected rows (or the
    /// resolved server path) and the Workshop root.
    /// </summary>
    private void StampOwnerModNotes()
    {
        if (!_ownerDesk)
        {
            _ownerNotesVisible = false;
            foreach (var row in _mods)
                row.OwnerNote = null;
            return;
        }

        if (_ownerCopiedToLiveInstall)
        {
            // Once a copy to the live install has happened, a blocking process whose name starts
            // with DayZServer clears the just-copied set.
            var running = ProcessLock.GetBlockingProcesses();
            var serverUp = running.Any(b => b.StartsWith("DayZServer", StringComparison.OrdinalIgnoreCase));
            if (serverUp)
                _ownerJustCopied.Clear();
        }

        var reason = OwnerDownloadBlockReason();
        var neededByActivePlay = ActivePlayModIds();
        var liveFolders = ServerList.SelectedItems
            .Cast<ServerRow>()
            .Select(r => FolderForServer(r.Entry))
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (liveFolders.Count == 0)
        {
            var one = ResolveDayZServerPath();
            if (!string.IsNullOrWhiteSpace(one))
                liveFolders.Add(one);
        }

        var workshopRoot = _service.Paths.WorkshopContent ?? "";

        bool notes = false;
        foreach (var row in _mods)
        {
            row.OwnerNote = DescribeOwnerMod(row, reason, neededByActivePlay, liveFolders, workshopRoot);
            if (!string.IsNullOrWhiteSpace(row.OwnerNote))
                notes = true;
        }

        _ownerNotesVisible = notes;
        // Unless ShowAlwaysKeep is set, the notes column widens to 200 when any note exists and it
        // is narrower than 72, and collapses when no note exists. Automatic fitting is switched
        // off while the width changes, and the name column is refitted only after widening.
        if (notes && !_settings.ShowAlwaysKeep && ColNotes.Width < 72)
        {
            _suppressModColFit = true;
            ColNotes.Width = 200;
            _suppressModColFit = false;
            FitModNameColumnToViewport();
        }
        else if (!notes && !_settings.ShowAlwaysKeep && ColNotes.Width > 1)
        {
            _suppressModColFit = true;
            ColNotes.Width = 0;
            _suppressModColFit = false;
        }
    }
}
