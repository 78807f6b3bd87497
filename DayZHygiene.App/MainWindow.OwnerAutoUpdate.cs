/*
 * Keeps each server's mod pack in step with Steam Workshop, for both the owner and the player
 * side. It merges mods found in a server folder into the server entry's cached pack, starts silent
 * Workshop downloads for outdated mods, and copies downloaded Workshop content into server
 * folders. It also posts a Discord webhook message when a server's set of outdated mods changes,
 * refreshes owned servers' names from disk and then from a local query, and saves the settings
 * toggles. Shared state includes `_settings`, the download jobs in `_dlJobs`, the status text in
 * `_ownerWatchNote`, and `_stageBusy`, which stops two staging passes from running at once.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow
{
    /// <summary>
    /// Merges the folder's mods into the entry's cached pack; returns true when the entry changed.
    /// </summary>
    private static bool SyncOwnerCachedPack(
        ActiveServerEntry entry,
        IReadOnlyList<ulong> folderIds,
        IReadOnlyDictionary<ulong, string> folderNames,
        bool tagServerFolder,
        bool reconcileToDisk)
    {
        // Membership tests use this set, while `merged` stays a list so that the pack keeps its
        // order.
        var folderSet = folderIds.ToHashSet();
        List<ulong> merged;
        Dictionary<ulong, string> namesMerged;

        // In reconcile mode the pack is cut down to what is on disk. Cached order comes first,
        // then new folder mods are added. Example: cached [5,3,9], folder [3,7,5], nothing dropped
        // gives [5,3,7], and 9 goes because it is no longer in the folder.
        if (reconcileToDisk)
        {
            var dropped = entry.DroppedModIds is { Count: > 0 }
                ? entry.DroppedModIds.ToHashSet()
                : new HashSet<ulong>();
            // Forget a "dropped" note for a mod that is no longer on disk.
            if (dropped.Count > 0)
            {
                var active = dropped.Where(folderSet.Contains).ToList();
                // Example: dropped {4,8} with only 4 still in the folder leaves DroppedModIds =
                // [4]. When none survive, the property becomes null rather than an empty list.
                if (active.Count != dropped.Count)
                {
                    entry.DroppedModIds = active.Count > 0 ? active : null;
                    dropped = active.ToHashSet();
                }
            }

            merged = new List<ulong>();
            if (entry.CachedModIds is { Count: > 0 } cached)
            {
                foreach (var id in entry.CachedModIds)
                {
                    // The `merged.Contains` check also collapses any duplicate ids in the cached
                    // list.
                    if (folderSet.Contains(id) && !dropped.Contains(id) && !merged.Contains(id))
                    {
                        merged.Add(id);
                    }
                }
            }

            // Folder mods not yet in the pack are appended in folder order, unless they were
            // marked as dropped.
            foreach (var id in folderIds)
            {
                if (!dropped.Contains(id) && !merged.Contains(id))
                {
                    merged.Add(id);
                }
            }

            namesMerged = new Dictionary<ulong, string>();
            foreach (var id in merged)
            {
                // A non-blank name from the folder wins, and a non-blank cached name is the
                // fallback. An id with neither gets no name entry.
                if (folderNames.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n))
                {
                    namesMerged[id] = n;
                }
                else if (entry.CachedModNames is not null
                         && entry.CachedModNames.TryGetValue(id, out var keep)
                         && !string.IsNullOrWhiteSpace(keep))
                {
                    namesMerged[id] = keep;
                }
            }
        }
        else
        {
            // Additive mode removes nothing and ignores the dropped list. It keeps every cached id
            // and name, appends new folder ids, and overwrites a name only when the folder
            // supplies a non-blank one.
            merged = entry.CachedModIds is { Count: > 0 }
                ? entry.CachedModIds.ToList()
                : new List<ulong>();
            namesMerged = entry.CachedModNames is { Count: > 0 }
                ? new Dictionary<ulong, string>(entry.CachedModNames)
                : new Dictionary<ulong, string>();
            foreach (var id in folderIds)
            {
                if (!merged.Contains(id))
                {
                    merged.Add(id);
                }

                if (folderNames.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n))
                {
                    namesMerged[id] = n;
                }
            }
        }

        var mergedSourceChanged = false;
        // The tag is added once. Example: "steam" becomes "steam+server-folder", and an empty
        // source becomes just "server-folder".
        if (tagServerFolder && !entry.Source.Contains("server-folder", StringComparison.OrdinalIgnoreCase))
        {
            entry.Source = string.IsNullOrWhiteSpace(entry.Source) ? "server-folder" : entry.Source + "+server-folder";
            mergedSourceChanged = true;
        }

        // The comparison is by count plus set equality, so a pack that differs only in order
        // counts as unchanged and is not written back.
        var cachedList = entry.CachedModIds ?? (IReadOnlyList<ulong>)Array.Empty<ulong>();
        var idsSame = cachedList.Count == merged.Count
                      && cachedList.ToHashSet().SetEquals(merged);
        // Names are compared only when the ids already match, because a different id set already
        // forces a write.
        var namesSame = idsSame && NamesMapsEqual(entry.CachedModNames, namesMerged);
        if (!mergedSourceChanged && idsSame && namesSame)
        {
            return false;
        }

        // Both collections are replaced together, so ids and names never come from different
        // passes.
        entry.CachedModIds = merged;
        entry.CachedModNames = namesMerged;
        return true;
    }

    /// <summary>
    /// A null map counts as empty. Equal counts plus every key in `b` being found with an ordinally
    /// equal (case-sensitive) name is enough, because dictionary keys are unique.
    /// </summary>
    private static bool NamesMapsEqual(
        Dictionary<ulong, string>? a,
        Dictionary<ulong, string> b)
    {
        var left = a ?? new Dictionary<ulong, string>();
        if (left.Count != b.Count)
        {
            return false;
        }

        foreach (var (id, name) in b)
        {
            if (!left.TryGetValue(id, out var existing)
                || !string.Equals(existing, name, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds one bullet line per mod found in the server's folder. It returns an empty string when
    /// no folder is set or the folder has no mods.
    /// </summary>
    private string DescribeLocalInstallMods(ActiveServerEntry focus)
    {
        var root = FolderForServer(focus);
        if (string.IsNullOrWhiteSpace(root))
        {
            return "";
        }

        var mods = ServerFolderMods.Read(root);
        if (mods.Count == 0)
        {
            return "";
        }

        // Needs are keyed as "ip:port". When there is no entry for this server, no mod is marked
        // outdated.
        var needs = _ownerNeeds.TryGetValue($"{focus.Ip}:{focus.Port}", out var n)
            ? VisibleOwnerNeeds(n)
            : new List<(ulong Id, string Name)>();
        var onStart = ServerLaunch.ReadStartCmdClientMods(root);
        return string.Join("\n", mods.Select(m =>
        {
            // A mod with no published id (0) can never be marked outdated.
            var outdated = m.PublishedId > 0 && needs.Any(x => x.Id == m.PublishedId);
            var line = outdated ? $"• {m.DisplayName} — {m.KindLabel} — outdated" : $"• {m.DisplayName} — {m.KindLabel}";
            // Only non-server-side mods are checked against the Start command's client mod list,
            // with the leading '@' removed, so "@CF" is looked up as "CF". When that list is
            // empty, no line is flagged.
            if (m.Kind != ServerModKind.ServerSide
                && onStart.Count > 0
                && !onStart.Contains(m.FolderName.TrimStart('@')))
            {
                line += " — on disk, not on Start -mod=";
            }

            return line;
        }));
    }

    /// <summary>
    /// The pass is skipped while verifying, while a player download is already running, or when
    /// every download section is in use. It looks at no more than the first 8 active servers.
    /// </summary>
    private async Task TryPlayerAutoUpdateAsync()
    {
        if (_dlVerifyMode || HasDownloadRole(DownloadJobKind.Player) || _dlJobs.Count >= MaxDownloadSections)
        {
            return;
        }

        var watched = _service.ActiveState.Servers.Where(s => s.IsActive).Take(8).ToList();
        foreach (var entry in watched)
        {
            // A server whose download is already being watched needs no new probe.
            if (IsWatchingServer(entry))
            {
                continue;
            }

            // The probe only collects needs; it sends no owner webhook alerts, so a player pass
            // never does.
            var probe = await CollectPackDownloadNeedsAsync(entry, allowSteamInit: false, ct: default)
                .ConfigureAwait(true);
            if (probe.Needs.Count == 0)
            {
                continue;
            }

            // The pass ends after the first server that has needs, even if its download failed to
            // start. The remaining servers wait for the next call.
            var ok = await StartSilentWorkshopDownloadAsync(entry, probe.Needs, DownloadJobKind.Player).ConfigureAwait(true);
            // One server per pass.
            if (ok)
            {
                BannerSubText.Text = "Player auto update — downloading outdated Workshop mods.";
            }

            return;
        }
    }

    private async Task NotifyOwnerIfChangedAsync(
        ActiveServerEntry entry,
        List<(ulong Id, string Name)> needs)
    {
        // Uses the same "ip:port" key format as `_ownerNeeds`.
        var key = $"{entry.Ip}:{entry.Port}";
        // Ids are sorted, so the same set in any order gives the same signature. Example: needs 30
        // and 12 give "12,30". An empty list gives "ok".
        var signature = needs.Count == 0
            ? "ok"
            : string.Join(",", needs.Select(n => n.Id).OrderBy(id => id));
        // Created on first use, with case-insensitive keys.
        _settings.OwnerAlertSignatures ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        _settings.OwnerAlertSignatures.TryGetValue(key, out var last);
        // An unchanged state sends nothing, so each distinct outdated set is reported only once.
        if (string.Equals(last, signature, StringComparison.Ordinal))
        {
            return;
        }

        var hook = (_settings.OwnerDiscordWebhook ?? "").Trim();
        // No signature is stored while the hook is blank or invalid, so the current state is still
        // reported once a valid hook is set.
        if (!IsDiscordWebhook(hook))
        {
            return;
        }

        // First clean look at this server: remember it, say nothing.
        if (needs.Count == 0 && string.IsNullOrEmpty(last))
        {
            _settings.OwnerAlertSignatures[key] = signature;
            try
            {
                _settings.Save();
            }
            catch
            {
            }

            return;
        }
        // Falls back to the "ip:port" key when the server has no name.
        var name = string.IsNullOrWhiteSpace(entry.Name) ? key : entry.Name.Trim();
        string message;
        // A "mods match Steam" message is only reached after an earlier signature existed, because
        // a first clean look returns above.
        if (needs.Count == 0)
        {
            message = $"**{name}** — mods match Steam.";
        }
        else
        {
            // At most 12 names are listed. Example: 15 needs give 12 bullets plus "…3 more".
            var shown = string.Join("\n", needs.Take(12).Select(n => $"• {n.Name}"));
            var more = needs.Count > 12 ? $"\n• …{needs.Count - 12} more" : "";
            // The closing line depends on whether owner auto update is on.
            var pack = _settings.OwnerAutoUpdateMods
                ? FolderReadyLine(entry)
                : "Update the server, then restart when you choose.";
            message = $"**{name}** — {needs.Count} outdated mod(s).\n{shown}{more}\n{pack}";
        }

        try
        {
            // Discord webhooks take a JSON body whose `content` field holds the message text.
            using var body = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new { content = message }),
                System.Text.Encoding.UTF8,
                "application/json");
            using var response = await OwnerHookHttp.PostAsync(hook, body).ConfigureAwait(true);
            // The signature is not stored on a rejected post, so the same message is tried again
            // on the next call.
            if (!response.IsSuccessStatusCode)
            {
                if (IsMineTab)
                {
                    OwnerDeskHint.Text = "Discord did not accept the webhook. Check the URL in Settings.";
                }

                return;
            }

            // The signature is recorded only after Discord accepts the message.
            _settings.OwnerAlertSignatures[key] = signature;
            // A failed save is ignored. The in-memory signature still stops repeat messages for
            // the rest of this session.
            try
            {
                _settings.Save();
            }
            catch
            {
            }
        }
        catch
        {
            // Any exception leaves the signature unsaved, so the message is retried later. The
            // hint appears only when the Mine tab is showing.
            if (IsMineTab)
            {
                OwnerDeskHint.Text = "Could not reach Discord.";
            }
        }
    }

    /// <summary>
    /// Returns true when this server's download is already being watched or a new download started.
    /// Failures leave their reason in `_ownerWatchNote`.
    /// </summary>
    private async Task<bool> StartSilentWorkshopDownloadAsync(
        ActiveServerEntry entry,
        IReadOnlyList<(ulong Id, string Name)> needs,
        DownloadJobKind kind)
    {
        // With nothing needed, the result is true only if a watch already exists for this server.
        if (needs.Count == 0 || IsWatchingServer(entry))
        {
            return IsWatchingServer(entry);
        }

        // These are the same gates the player pass checks.
        if (_dlVerifyMode || HasDownloadRole(kind) || _dlJobs.Count >= MaxDownloadSections)
        {
            return false;
        }

        // A non-null result is a reason why Steam is not ready, and its first line becomes the
        // note.
        var busy = WorkshopDownloader.EnsureSteamReadyForWorkshop(allowDedicatedServer: true);
        if (busy is not null)
        {
            _ownerWatchNote = "Steam is busy, so the download waits. " + FirstLine(busy);
            return false;
        }

        // A positive game port from the resolved mod list is preferred; otherwise the entry's port
        // is used. The port is stored with the persisted watch.
        var live = _service.ResolveModList(entry) ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
        var port = live?.GamePort is > 0 ? live.GamePort!.Value : entry.Port;
        // The watch is registered before downloads start, so every failure path below can drop it
        // again.
        if (!StartDownloadWatch(entry, needs, kind, replace: false))
        {
            return false;
        }

        _ownerWatchNote = $"Downloading {needs[0].Name}.";
        try
        {
            var result = await WorkshopDownloader.StartDownloadsAsync(
                    needs.Select(m => m.Id).ToList(),
                    false,
                    null,
                    true)
                .ConfigureAwait(true);
            // The download counts as failed when it was aborted, or when nothing started and
            // errors were reported. Zero started with no errors still counts as success.
            if (result.Aborted || (result.DownloadStarted == 0 && result.Errors.Count > 0))
            {
                // The watch is undone, and the session and pane close only when no other download
                // job remains.
                DropDownloadJob(entry);
                if (_dlJobs.Count == 0)
                {
                    EndDownloadSession();
                    ShowDownloadPane(false);
                }

                _ownerWatchNote = string.IsNullOrWhiteSpace(result.Message)
                    ? "Steam did not start the download."
                    : FirstLine(result.Message!);
                return false;
            }

            // The watch is persisted only after Steam has accepted the download.
            PersistDownloadWatch(entry, port, needs, false);
            TryOpenSteamUri("steam://open/downloads");
            return true;
        }
        catch (Exception ex)
        {
            // Same cleanup as the failure result above, so an exception leaves no half-registered
            // job.
            DropDownloadJob(entry);
            if (_dlJobs.Count == 0)
            {
                EndDownloadSession();
                ShowDownloadPane(false);
            }

            _ownerWatchNote = "Download failed. " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns the trimmed text before the first newline. When that part is empty, the whole
    /// trimmed text is returned instead. Example: "\nError" gives "Error".
    /// </summary>
    private static string FirstLine(string text)
    {
        var line = text.Split('\n', 2)[0].Trim();
        return line.Length > 0 ? line : text.Trim();
    }

    /// <summary>
    /// The closing line of a webhook message depends on whether a folder is set and whether that
    /// folder is a server install.
    /// </summary>
    private string FolderReadyLine(ActiveServerEntry entry)
    {
        var root = FolderForServer(entry);
        if (string.IsNullOrWhiteSpace(root))
        {
            return "The Workshop file updates on this PC. Choose a folder for this server before a copy can land.";
        }

        if (ServerFolderMods.IsServerInstall(root))
        {
            return "Hygiene copies them into the server folder on this PC when the server is stopped. Restart when you choose.";
        }

        return "Hygiene creates the @ folders in the folder on this PC, then keeps them updated. Upload that folder to the host when you restart there.";
    }

    /// <summary>
    /// `_stageBusy` works as a 0/1 flag. A call that overlaps a running pass returns at once, and
    /// the finally block resets the flag even if staging throws.
    /// </summary>
    private async Task StageOwnerFoldersAsync()
    {
        if (Interlocked.CompareExchange(ref _stageBusy, 1, 0) != 0)
        {
            return;
        }

        try
        {
            await TryStagePendingServerCopiesAsync().ConfigureAwait(true);
            // Notes are stamped after staging, so they reflect the copies just made.
            StampOwnerModNotes();
        }
        finally
        {
            Interlocked.Exchange(ref _stageBusy, 0);
        }
    }

    private async Task TryStagePendingServerCopiesAsync()
    {
        // Nothing can be copied without a Workshop content path.
        var workshopPath = _service.Paths.WorkshopContent;
        if (string.IsNullOrWhiteSpace(workshopPath))
        {
            return;
        }

        // Every mod on each hosting folder's server list.
        var wantedByRoot = new Dictionary<string, HashSet<ulong>>(StringComparer.OrdinalIgnoreCase);
        // Only owned servers supply mods to seed, and server-install folders are left out of
        // seeding. Those folders are only refreshed.
        foreach (var entry in _service.ActiveState.Servers.Where(s => s.IsMine))
        {
            var root = FolderForServer(entry);
            if (string.IsNullOrWhiteSpace(root) || ServerFolderMods.IsServerInstall(root))
            {
                continue;
            }

            // Servers that share one folder have their mod ids merged into a single set.
            if (!wantedByRoot.TryGetValue(root, out var wanted))
            {
                wanted = new HashSet<ulong>();
                wantedByRoot[root] = wanted;
            }

            foreach (var id in ModIdsOf(entry))
            {
                wanted.Add(id);
            }
        }

        // Every folder Hygiene can stage into: the listed server folders plus
        // the ones tracked in settings.
        var roots = ListServerFolders();
        if (_settings.OwnerServerFolders is not null)
        {
            foreach (var folder in _settings.OwnerServerFolders.Values)
            {
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    // Paths are compared in full form and without case, so the same folder is not
                    // staged twice.
                    var full = Path.GetFullPath(folder);
                    if (!roots.Any(r => r.Equals(full, StringComparison.OrdinalIgnoreCase)))
                    {
                        roots.Add(full);
                    }
                }
            }
        }

        var jobs = new List<StageJob>();
        foreach (var root in roots)
        {
            // A folder whose server is running is skipped entirely, with neither seeding nor
            // refreshing.
            if (CopyHeldBecauseServerIsRunning(root))
            {
                continue;
            }

            var install = ServerFolderMods.IsServerInstall(root);
            // The refresh set is the Workshop copies already in the folder that carry a published
            // id.
            var refreshIds = ServerFolderMods.Read(root)
                .Where(m => m.Kind == ServerModKind.WorkshopCopy && m.PublishedId > 0)
                .Select(m => m.PublishedId)
                .ToList();
            // Missing mods are seeded only into non-install folders.
            var seedIds = !install && wantedByRoot.TryGetValue(root, out var wanted)
                ? wanted.ToList()
                : new List<ulong>();
            if (refreshIds.Count > 0 || seedIds.Count > 0)
            {
                jobs.Add(new StageJob(root, install, seedIds, refreshIds));
            }
        }

        if (jobs.Count == 0)
        {
            return;
        }

        // File copying runs on the thread pool. `ConfigureAwait(true)` returns to the UI thread
        // before the fields below are touched.
        var (copied, liveInstall, appeared) = await Task.Run(() =>
        {
            var all = new List<ulong>();
            var hitLive = false;
            var sawNew = false;
            foreach (var job in jobs)
            {
                if (job.SeedIds.Count > 0)
                {
                    var seeded = ServerFolderMods.SeedMissingWorkshopCopies(job.Root, workshopPath,
                        job.SeedIds);
                    if (seeded.Count > 0)
                    {
                        sawNew = true;
                        all.AddRange(seeded);
                    }
                }

                // Copies already present are refreshed in every job. A refresh in an install
                // folder sets the live-install flag; a refresh anywhere else counts as a new
                // appearance.
                var refreshed = ServerFolderMods.StageWorkshopCopies(job.Root, workshopPath,
                    job.RefreshIds);
                if (refreshed.Count > 0)
                {
                    all.AddRange(refreshed);
                    if (job.Install)
                    {
                        hitLive = true;
                    }
                    else
                    {
                        sawNew = true;
                    }
                }
            }
            return (all, hitLive, sawNew);
        }).ConfigureAwait(true);

        // Copied is a fact about the files, so it is recorded no matter what
        // we say about it afterwards.
        foreach (var id in copied.Distinct())
        {
            // Each copied id is recorded once per pass, even if several folders received it.
            _ownerJustCopied.Add(id);
        }

        // When nothing was copied, the existing note and classification stay as they are.
        if (copied.Count == 0)
        {
            return;
        }

        _ownerCopiedToLiveInstall = liveInstall;
        var unique = copied.Distinct().Count();
        // Host-upload wording is used only when copies landed somewhere other than a server
        // install. If a server install also got copies, the restart wording wins. The count is
        // distinct ids, so one mod copied into two folders counts as 1.
        _ownerWatchNote = appeared && !liveInstall
            ? unique == 1
                ? "Copied 1 mod into the folder on this PC. Upload it to the host when you restart there."
                : $"Copied {unique} mods into the folder on this PC. Upload that folder to the host when you restart there."
            : unique == 1
                ? "Copied 1 updated mod into the server folder on this PC. Restart the server when you choose."
                : $"Copied {unique} updated mods into the server folder on this PC. Restart the server when you choose.";
        SeedLocalServerFromInstall();
        Reclassify();
    }

    /// <summary>
    /// Prefers the live mod list when it is known and not empty, and otherwise uses the cached ids.
    /// Zero ids are skipped. Because this is an iterator, `ResolveModList` runs only when the
    /// result is enumerated.
    /// </summary>
    private IEnumerable<ulong> ModIdsOf(ActiveServerEntry server)
    {
        var live = _service.ResolveModList(server);
        if (live?.ModListKnown == true && live.ModIds is { Count: > 0 })
        {
            foreach (var id in live.ModIds)
            {
                if (id > 0) { yield return id; }
            }

            yield break;
        }

        if (server.CachedModIds is not null)
        {
            foreach (var id in server.CachedModIds)
            {
                if (id > 0) { yield return id; }
            }
        }
    }

    private bool SyncMineNamesFromDisk()
    {
        var changed = false;
        // Iterates over a snapshot list of the owned servers.
        foreach (var entry in _service.ActiveState.Servers.Where(s => s.IsMine).ToList())
        {
            var root = FolderForServer(entry);
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            // A hostname read from the server folder replaces the stored name when it differs
            // ordinally. The active state is saved once at the end if any name changed.
            var diskName = ServerFolderMods.ReadHostname(root);
            if (string.IsNullOrWhiteSpace(diskName)
                || string.Equals(entry.Name, diskName, StringComparison.Ordinal))
            {
                continue;
            }

            entry.Name = diskName;
            changed = true;
        }

        if (changed)
        {
            _service.SaveActive();
        }

        return changed;
    }

    private async Task RefreshLocalServerIdentityAsync()
    {
        // Disk first, without querying the server.
        var changed = SyncMineNamesFromDisk();

        foreach (var entry in _service.ActiveState.Servers.Where(s => s.IsMine).ToList())
        {
            // Only placeholder names are replaced from a query, so names the user chose are kept.
            if (!IsPlaceholderServerName(entry.Name))
            {
                continue;
            }

            var root = FolderForServer(entry);
            // When the folder supplies a hostname, the disk sync above already settled the name.
            if (!string.IsNullOrWhiteSpace(root) && !string.IsNullOrWhiteSpace(ServerFolderMods.ReadHostname(root)))
            {
                continue;
            }

            // The loopback address is queried first. If that gives no usable name, the LAN address
            // is queried on the same port.
            var localInfo = await SourceQuery.QueryInfoAsync("127.0.0.1", entry.Port, 800, default).ConfigureAwait(true);
            var name = CleanLiveServerName(localInfo?.Name);
            if (string.IsNullOrWhiteSpace(name))
            {
                var lan = LocalLanAddress();
                if (lan is not null)
                {
                    localInfo = await SourceQuery.QueryInfoAsync(lan, entry.Port, 800, default).ConfigureAwait(true);
                    name = CleanLiveServerName(localInfo?.Name);
                }
            }

            if (string.IsNullOrWhiteSpace(name) || string.Equals(entry.Name, name, StringComparison.Ordinal))
            {
                continue;
            }

            entry.Name = name;
            changed = true;
        }

        // The active state is saved once, and the list reloads only when the Mine tab is visible.
        if (changed)
        {
            _service.SaveActive();
            if (IsMineTab)
            {
                ReloadServers();
            }
        }
    }

    /// <summary>
    /// Names are trimmed and compared without case. Null or blank counts as a placeholder.
    /// </summary>
    private static bool IsPlaceholderServerName(string? name)
    {
        var trimmed = name?.Trim() ?? "";
        return trimmed.Length == 0
               || trimmed.Equals("Local server", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("EXAMPLE NAME", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Unknown server", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects blank and "EXAMPLE NAME". Other placeholders such as "Local server" still pass if
    /// the live query returns them.
    /// </summary>
    private static string? CleanLiveServerName(string? name)
    {
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0
            || trimmed.Equals("EXAMPLE NAME", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return trimmed;
    }

    /// <summary>
    /// Returns the first IPv4 address of an up, non-loopback interface, skipping link-local
    /// 169.254.x.x addresses. Any exception gives null.
    /// </summary>
    private static string? LocalLanAddress()
    {
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    var text = addr.Address.ToString();
                    if (!text.StartsWith("169.254.", StringComparison.Ordinal))
                    {
                        return text;
                    }
                }
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Only the URL prefix is checked, without case, on either Discord host.
    /// </summary>
    private static bool IsDiscordWebhook(string url) =>
        url.StartsWith("https://discord.com/api/webhooks/", StringComparison.OrdinalIgnoreCase)
        || url.StartsWith("https://discordapp.com/api/webhooks/", StringComparison.OrdinalIgnoreCase);

    private void PlayerAutoUpdate_Changed(object sender, RoutedEventArgs e)
    {
        // Toggle events raised while the window is still loading are ignored, so they never
        // overwrite saved settings.
        if (!IsLoaded)
        {
            return;
        }

        _settings.PlayerAutoUpdateMods = PlayerAutoUpdateToggle.IsChecked == true;
        _settings.Save();
    }

    private void ScanModsAfterDownload_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        _settings.ScanModsAfterDownload = ScanModsAfterDownloadToggle.IsChecked == true;
        _settings.Save();
    }

    private void OwnerAutoUpdate_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        _settings.OwnerAutoUpdateMods = OwnerAutoUpdateToggle.IsChecked == true;
        _settings.Save();
        // The owner desk is redrawn only when the Mine tab is showing.
        if (IsMineTab)
        {
            UpdateOwnerDesk();
        }
    }

    private void OwnerStartThenPlay_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        _settings.OwnerStartThenPlay = OwnerStartThenPlayToggle.IsChecked == true;
        _settings.Save();
        if (IsMineTab)
        {
            UpdateOwnerDesk();
        }
    }

    private void ShowDevBuilder_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        // The sidecar wins on load, so the flag is written there too.
        _settings.ShowDevBuilder = ShowDevBuilderToggle.IsChecked == true;
        // `ApplyDeskChrome` then applies the new flag to the window.
        _settings.SaveIncludingDevBuilder();
        ApplyDeskChrome();
    }

    private void OwnerDiscordWebhook_LostFocus(object sender, RoutedEventArgs e)
    {
        var url = (OwnerDiscordWebhookBox.Text ?? "").Trim();
        // A blank value is accepted and clears the hook. An invalid URL only shows a hint, and the
        // previously saved hook stays unchanged.
        if (url.Length > 0 && !IsDiscordWebhook(url))
        {
            OwnerDeskHint.Text = "Webhook must start with https://discord.com/api/webhooks/";
            return;
        }

        _settings.OwnerDiscordWebhook = url;
        _settings.Save();
    }
}
