/*
 * Removes a selection of Workshop mod folders, optionally unsubscribing them first through an
 * external SteamHost process, then deletes links in a junctions folder that point at each removed
 * id. DeleteMarkedAsync runs its guard checks first: empty selection, pinned mods, blocking
 * processes and Steam running. It then does the optional unsubscribe and a per-mod remove loop
 * that calls RemoveJunctionsForId, and ends by writing a session log and building a summary.
 * Progress goes through an optional callback, using one step counter against a grand total. Single
 * failures are collected into the errors and log lists rather than stopping the run.
 */
using System.Linq;
using System.Text.Json;

namespace DayZHygiene.Core;

public static class WorkshopDeleter
{
    public const uint DayZAppId = 221100;

    public static async Task<DeleteResult> DeleteMarkedAsync(
        IReadOnlyList<WorkshopModInfo> selected,
        string? workshopJunctionsPath,
        bool trySteamUnsub,
        DeleteDestination destination,
        Action<DeleteProgress>? onProgress = null,
        bool shutdownSteamWhenDone = true,
        bool allowPinnedMods = false)
    {
        // Wraps the optional callback; with a null onProgress, progress reports are dropped.
        void Phase(string phase, string detail, int current, int total) =>
            onProgress?.Invoke(new DeleteProgress
            {
                Phase = phase,
                Detail = detail,
                Current = current,
                Total = total,
            });

        var log = new List<string>();
        var errors = new List<string>();

        // An empty selection aborts before any process or Steam check, and no session log is
        // written.
        if (selected.Count == 0)
            return new DeleteResult { Aborted = true, Message = "Nothing marked." };

        // Unless the caller opts in, the run aborts if the classifier reports a pin overlap or any
        // mod is tagged Pinned or flagged IsPinned; the out value is not read here.
        if (!allowPinnedMods &&
            (Classifier.SelectionIntersectsPins(selected, out var tagged) ||
             selected.Any(m => m.Tag == ModTag.Pinned || m.IsPinned)))
            return new DeleteResult { Aborted = true, Message = "Aborted — selection includes always-keep / pinned mods." };

        if (allowPinnedMods)
            log.Add("Nuclear: always-keep / pinned Workshop ids included by player confirm.");

        // Any process returned here blocks the run, and the names are listed one per line in the
        // abort message.
        var blocked = ProcessLock.GetBlockingProcesses();
        if (blocked.Count > 0)
            return new DeleteResult
            {
                Aborted = true,
                Message = "Close DayZ / DZSA / DayZ Launcher first (leave Steam running):\n"
                          + string.Join("\n", blocked),
            };

        if (!WorkshopDownloader.IsSteamRunning())
            return new DeleteResult
            {
                Aborted = true,
                Message = "Steam is not running.\n\nOpen Steam first, then try Steam cleanup again.",
            };

        var destName = destination == DeleteDestination.Permanent ? "permanent delete" : "Recycle Bin";
        log.Add("Mode: " + (trySteamUnsub ? "full clean" : "folder-only") + " → " + destName);

        var unsubOk = 0;
        var hostOk = false;
        // With unsubscribe on, each mod counts twice toward progress, e.g. 10 mods give grandTotal
        // 20; folder-only gives 10.
        var unsubTotal = trySteamUnsub ? selected.Count : 0;
        var removeTotal = selected.Count;
        var grandTotal = unsubTotal + removeTotal;
        var step = 0;

        if (trySteamUnsub)
        {
            Phase("Steam", "Unsubscribing via SteamHost…", 0, grandTotal);
            try
            {
                // With the DayZ client open, unsubscribe is skipped but folder removal still goes
                // ahead.
                if (ProcessLock.IsDayZClientRunning())
                {
                    log.Add("DayZ open — skip Steam unsub (folder remove only).");
                }
                else
                {
                    // All ids go to the host as one comma-joined argument. The third argument is
                    // 400 per mod with a floor of 60000: 100 mods give 60000, 250 mods give
                    // 100000.
                    var csv = string.Join(",", selected.Select(m => m.Id));
                    var hostResult = await SteamHostClient.RunAsync("unsub", new[] { csv },
                        Math.Max(60_000, selected.Count * 400)).ConfigureAwait(true);
                    hostOk = hostResult.Ok;
                    if (!hostResult.Ok)
                    {
                        log.Add("SteamHost unsub failed: " + hostResult.Error);
                    }
                    else
                    {
                        // The host's JSON may carry an unsubscribed count, a log array and an
                        // errors array; each is optional, and blank strings are dropped.
                        using var doc = JsonDocument.Parse(hostResult.DataJson);
                        if (doc.RootElement.TryGetProperty("unsubscribed", out var ok))
                            unsubOk = ok.GetInt32();
                        if (doc.RootElement.TryGetProperty("log", out var hostLog) &&
                            hostLog.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var line in hostLog.EnumerateArray())
                            {
                                var t = line.GetString();
                                if (!string.IsNullOrWhiteSpace(t))
                                    log.Add(t);
                            }
                        }

                        if (doc.RootElement.TryGetProperty("errors", out var hostErrs) &&
                            hostErrs.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var line in hostErrs.EnumerateArray())
                            {
                                var t = line.GetString();
                                if (!string.IsNullOrWhiteSpace(t))
                                    errors.Add(t);
                            }
                        }

                        // The step counter moves past the unsubscribe share only after a
                        // successful host call, so otherwise the remove phase starts from a lower
                        // count.
                        step += selected.Count;
                        log.Add(hostOk
                            ? $"SteamHost unsub finished ({unsubOk}/{selected.Count})."
                            : "SteamHost unsub returned not-ok.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the Steam phase is logged here and does not stop folder
                // removal.
                log.Add("Steam unsub failed (will still remove folders): " + ex.Message);
            }
        }
        else
        {
            log.Add("Folder-only: skipped Steam unsubscribe.");
        }

        var removed = 0;
        var junctions = 0;
        var removePhase = destination == DeleteDestination.Permanent ? "Deleting permanently" : "Recycle Bin";

        // Mods are removed one at a time; a failure on one is recorded and the loop moves on.
        for (var i = 0; i < selected.Count; i++)
        {
            var mod = selected[i];
            step++;
            // The detail counts down: with 5 mods, the first shows "5 left" and the last "1 left".
            Phase(removePhase, $"{mod.Name} · {selected.Count - i} left", step, grandTotal);
            try
            {
                // A folder that is already gone is logged as skipped and is not counted in
                // removed.
                if (Directory.Exists(mod.FolderPath))
                {
                    if (destination == DeleteDestination.Permanent)
                    {
                        // Disk work runs on the thread pool so the awaiting caller is not blocked
                        // while large folders are deleted.
                        await Task.Run(() => Directory.Delete(mod.FolderPath, recursive: true));
                        log.Add("Permanently deleted " + mod.FolderPath);
                    }
                    else
                    {
                        // The path is copied into a local so the lambda captures this mod's
                        // folder.
                        var folder = mod.FolderPath;
                        await Task.Run(() =>
                            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                                folder,
                                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin));
                        log.Add("Recycled " + mod.FolderPath);
                    }

                    removed++;
                }
                else
                    log.Add("Missing folder (skip): " + mod.FolderPath);
            }
            catch (Exception ex)
            {
                errors.Add($"Remove {mod.Id}: {ex.Message}");
                log.Add($"Remove FAIL {mod.Id}: {ex.Message}");
            }

            // Junction cleanup runs for every mod, even when its folder was missing or failed to
            // delete.
            junctions += await Task.Run(() => RemoveJunctionsForId(workshopJunctionsPath, mod.Id, log));
        }

        // Steam is shut down by default once removal ends; callers pass false to leave the session
        // open.
        if (shutdownSteamWhenDone)
            WorkshopDownloader.ShutdownSteamSession();

        Phase("Done", $"{unsubOk} unsub · {removed} removed", grandTotal, grandTotal);

        // In the session file, errors follow the log lines with an ERROR: prefix.
        var logPath = HygieneLog.WriteSession(
            $"DayZ Hygiene delete — {selected.Count} mods",
            log.Concat(errors.Select(e => "ERROR: " + e)));

        // Four summaries cover unsubscribe on or off against Permanent or Recycle Bin; the
        // folder-only ones warn that Steam may download the mods again.
        var message = trySteamUnsub
            ? destination == DeleteDestination.Permanent
                ? $"Done. Unsubscribed: {unsubOk}/{selected.Count}. Permanently deleted: {removed}. Junctions: {junctions}."
                : $"Done. Unsubscribed: {unsubOk}/{selected.Count}. Recycle Bin: {removed}. Junctions: {junctions}."
            : destination == DeleteDestination.Permanent
                ? $"Done (folder-only). Permanently deleted: {removed}. Junctions: {junctions}.\nSteam may redownload if still subscribed."
                : $"Done (folder-only). Recycle Bin: {removed}. Junctions: {junctions}.\nSteam may redownload if still subscribed.";

        return new DeleteResult
        {
            Aborted = false,
            Message = errors.Count == 0
                ? message
                : $"Finished with {errors.Count} issue(s). Removed {removed}. See log.",
            Unsubscribed = unsubOk,
            Removed = removed,
            JunctionsRemoved = junctions,
            Errors = errors,
            LogPath = logPath,
        };
    }

    /// <summary>
    /// Scans the top level of the junctions folder for links whose target ends in the given id,
    /// deletes each match and returns how many went.
    /// </summary>
    private static int RemoveJunctionsForId(string? workshopJunctionsPath, ulong id, List<string> log)
    {
        // A blank or missing junctions folder yields zero without writing to the log.
        if (string.IsNullOrWhiteSpace(workshopJunctionsPath) || !Directory.Exists(workshopJunctionsPath))
            return 0;

        var removed = 0;
        foreach (var dir in Directory.EnumerateFileSystemEntries(workshopJunctionsPath))
        {
            try
            {
                var info = new DirectoryInfo(dir);
                // LinkTarget is null for entries that are not links, so plain folders and files
                // are passed over.
                var target = info.LinkTarget;
                if (target == null)
                    continue;
                // Trailing separators are trimmed so the last segment is the id, e.g. a target
                // ending in \123456\ gives 123456; a non-numeric or different segment is skipped.
                var leaf = Path.GetFileName(target.TrimEnd('\\', '/'));
                if (!ulong.TryParse(leaf, out var linked) || linked != id)
                    continue;
                info.Delete();
                removed++;
                log.Add("Removed junction " + dir);
            }
            catch (Exception ex)
            {
                // A failure on one entry is logged, and the scan goes on to the next.
                log.Add($"Junction fail {dir}: {ex.Message}");
            }
        }

        return removed;
    }
}
