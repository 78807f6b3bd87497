/*
 * Runs one Steam Workshop command per process for the DayZ app id: report readiness, query item
 * state, subscribe and start downloads, unsubscribe, or mark app content corrupt. Main picks the
 * command from the first argument. Each command calls Init before touching Steam, then drives
 * every asynchronous Steam call through WaitSteam and Pump, because callbacks are dispatched only
 * when pumped. Results and errors go to standard output as JSON lines whose ok field tells them
 * apart, and the exit code mirrors them: 0 success, 1 failure, 2 no arguments.
 */
using Steamworks;
using Steamworks.Ugc;
using System.Text.Json;

namespace DayZHygiene.SteamHost;

internal static class Program
{
    /// <summary>
    /// Passed to SteamClient.Init and also written to steam_appid.txt, so both ways Steam learns
    /// the app id agree.
    /// </summary>
    private const uint DayZAppId = 221100;

    /// <summary>
    /// Shared by WriteOk and WriteErr so every output line is serialized with the same camel-case
    /// naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static int Main(string[] args)
    {
        // With no arguments, prints the usage as a JSON error and exits with 2, which is distinct
        // from the 1 used for command failures.
        if (args.Length == 0)
        {
            WriteErr("usage: ready | query <ids> | download [--force] <ids> | unsub <ids> | mark-corrupt");
            return 2;
        }

        // Steam reads the app id from steam_appid.txt beside the executable.
        try
        {
            // Written before any command runs, so Init can use it. A write failure is swallowed
            // and the command still runs, leaving Init to report any start-up failure.
            var appidPath = Path.Combine(AppContext.BaseDirectory, "steam_appid.txt");
            File.WriteAllText(appidPath, DayZAppId.ToString());
        }
        catch
        {
            // not fatal
        }

        // Trimmed and lower-cased, so "READY" or " query" also match; the arguments after the
        // first go to the command unchanged.
        var sub = args[0].Trim().ToLowerInvariant();
        var rc = 1;

        try
        {
            // Unknown commands fail with exit 1. Any exception escaping a command becomes a JSON
            // error with exit 1 in the catch below.
            rc = sub switch
            {
                "ready" => CmdReady(),
                "query" => CmdQuery(args.Skip(1).ToArray()),
                "download" => CmdDownload(args.Skip(1).ToArray()),
                "unsub" => CmdUnsub(args.Skip(1).ToArray()),
                "mark-corrupt" => CmdMarkCorrupt(),
                _ => Fail($"unknown command: {sub}")
            };
        }
        catch (Exception ex)
        {
            rc = Fail(ex.Message);
        }
        finally
        {
            // Shutdown runs only if SteamClient is up. Errors here are ignored so they cannot
            // change the exit code.
            try
            {
                if (SteamClient.IsValid)
                    SteamClient.Shutdown();
            }
            catch
            {
                // ignore
            }
        }

        Environment.Exit(rc);
        return rc;
    }

    private static int CmdReady()
    {
        var err = Init();
        if (err != null)
            return Fail(err);

        WriteOk(new { ready = true });
        return 0;
    }

    /// <summary>
    /// Writes one row per distinct id. A lookup that finds nothing, throws or times out becomes an
    /// Unknown row rather than failing the command, so once Init succeeds the exit code is 0.
    /// </summary>
    private static int CmdQuery(string[] args)
    {
        var ids = ParseIds(args);
        if (ids.Count == 0)
            return Fail("query needs workshop ids");

        var err = Init();
        if (err != null)
            return Fail(err);

        var rows = new List<object>();
        foreach (var id in ids)
        {
            try
            {
                var item = WaitSteam(Item.GetAsync(id, 1800), 15_000);
                if (!item.HasValue)
                {
                    rows.Add(State(id, "Unknown", false, false, false, null));
                    continue;
                }

                var v = item.Value;
                var dl = v.IsDownloading || v.IsDownloadPending;
                var stale = v.NeedsUpdate;
                DateTime? remoteUpdatedUtc = null;
                try
                {
                    // Dates in the year 2000 or earlier are treated as absent, leaving
                    // remoteUpdatedUtc null.
                    if (v.Updated.Year > 2000)
                        remoteUpdatedUtc = v.Updated.ToUniversalTime();
                }
                catch
                {
                    // Item.Updated may be unavailable for some Workshop entries
                }

                long? remoteSizeBytes = null;
                try
                {
                    if (v.SizeBytes > 0)
                        remoteSizeBytes = v.SizeBytes;
                }
                catch
                {
                    // SizeBytes may be unavailable for some Workshop entries
                }

                // The checks run in order, so a downloading item reads Updating even if it is not
                // installed. For example, an item that is installed, not downloading and has
                // NeedsUpdate true gives Outdated.
                var freshness = dl ? "Updating"
                    : !v.IsInstalled ? "Missing"
                    : stale ? "Outdated"
                    : "UpToDate";

                rows.Add(State(id, freshness, v.IsInstalled, stale, dl,
                    string.IsNullOrWhiteSpace(v.Title) ? null : v.Title, remoteUpdatedUtc, remoteSizeBytes));
            }
            catch
            {
                rows.Add(State(id, "Unknown", false, false, false, null));
            }

            Pump();
            Thread.Sleep(40);
        }

        WriteOk(new { states = rows });
        return 0;
    }

    /// <summary>
    /// Handles the ids one at a time and collects per-id errors and log lines instead of stopping
    /// at the first failure.
    /// </summary>
    private static int CmdDownload(string[] args)
    {
        var force = false;
        string? workshopRoot = null;
        var positional = new List<string>();

        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--force")
            {
                force = true;
                continue;
            }
            // --workshop takes the next argument as the content root. If it is the last argument,
            // it falls to positional, and ParseIds drops it as non-numeric.
            if (args[i] == "--workshop" && i + 1 < args.Length)
            {
                workshopRoot = args[++i];
                continue;
            }
            positional.Add(args[i]);
        }

        var ids = ParseIds(positional.ToArray());
        if (ids.Count == 0)
            return Fail("download needs workshop ids");

        var err = Init();
        if (err != null)
            return Fail(err);

        var errors = new List<string>();
        var log = new List<string>();
        var subscribed = 0;
        var dlStarted = 0;

        for (var i = 0; i < ids.Count; i++)
        {
            var id = ids[i];
            try
            {
                var item = WaitSteam(Item.GetAsync(id, 1800), 20_000);
                if (!item.HasValue)
                {
                    errors.Add($"{id}: Workshop item not found");
                    continue;
                }

                // Subscribe first. A subscription Steam refuses fails this id before any download.
                if (!WaitSteam(item.Value.Subscribe(), 20_000))
                {
                    errors.Add($"{id}: Subscribe failed");
                    continue;
                }
                subscribed++;
                log.Add($"Sub OK {id} ({item.Value.Title})");

                // The id's folder under the workshop root is deleted only when both --force and a
                // root are given. A failed delete is logged, and the download still goes ahead.
                if (force && !string.IsNullOrWhiteSpace(workshopRoot))
                {
                    var contentDir = Path.Combine(workshopRoot!, id.ToString());
                    if (Directory.Exists(contentDir))
                    {
                        try
                        {
                            Directory.Delete(contentDir, true);
                            log.Add($"Cleared {contentDir}");
                        }
                        catch (Exception ex)
                        {
                            log.Add($"Clear FAIL {id}: {ex.Message}");
                        }
                    }
                }

                // Only the first id in the list asks for a high-priority download.
                var highPriority = i == 0;
                bool started;

                // Item download first, then the SteamUGC fallback.
                started = item.Value.Download(highPriority);
                if (!started)
                    started = SteamUGC.Download(id, highPriority);

                // Pumps, waits 200 ms and pumps again so Steam can update the item's state before
                // it is fetched a second time.
                Pump();
                Thread.Sleep(200);
                Pump();

                var refreshed = WaitSteam(Item.GetAsync(id, 1800), 10_000);
                // If the second fetch returns no item, the first fetch's state is checked instead.
                var probe = refreshed ?? item;
                // An id counts as started if either download call returned true, or if Steam
                // already shows it installed, downloading or pending. The log says started or
                // queued to match.
                if (!started && !probe.Value.IsInstalled && !probe.Value.IsDownloading && !probe.Value.IsDownloadPending)
                {
                    errors.Add($"{id}: Subscribe OK but download did not start");
                    continue;
                }

                dlStarted++;
                log.Add($"DL {(started ? "started" : "queued")} {id}");
            }
            catch (Exception ex)
            {
                errors.Add($"{id}: {ex.Message}");
            }

            Pump();
            Thread.Sleep(300);
        }

        Pump();
        WriteOk(new { subscribed, downloadStarted = dlStarted, errors, log });
        // Exits with 1 only if some id failed and none started. For example, three ids with one
        // error and two started return 0.
        return (errors.Count > 0 && dlStarted == 0) ? 1 : 0;
    }

    /// <summary>
    /// Unsubscribes each id, with one retry if the first attempt returns false. Ids Steam cannot
    /// find are logged as skipped, not counted as errors.
    /// </summary>
    private static int CmdUnsub(string[] args)
    {
        var ids = ParseIds(args);
        if (ids.Count == 0)
            return Fail("unsub needs workshop ids");

        var err = Init();
        if (err != null)
            return Fail(err);

        var ok = 0;
        var errors = new List<string>();
        var log = new List<string>();
        foreach (var id in ids)
        {
            try
            {
                var item = WaitSteam(Item.GetAsync(id, 1800), 15_000);
                if (!item.HasValue)
                {
                    log.Add($"Unsub skip {id}: not found");
                    continue;
                }

                var unsubOk = WaitSteam(item.Value.Unsubscribe(), 15_000);
                Pump();
                Thread.Sleep(300);
                Pump();

                if (!unsubOk)
                {
                    unsubOk = WaitSteam(item.Value.Unsubscribe(), 15_000);
                    Pump();
                    Thread.Sleep(300);
                    Pump();
                    if (unsubOk)
                        log.Add($"Unsub OK {id} (retry)");
                }

                if (unsubOk)
                {
                    ok++;
                    // After a successful retry, the log already holds a line for this id, so no
                    // second success line is added.
                    if (!log.Any(l => l.Contains(id.ToString(), StringComparison.Ordinal)))
                        log.Add($"Unsub OK {id}");
                }
                else
                {
                    errors.Add($"{id}: Unsubscribe returned false");
                    log.Add($"Unsub FAIL {id}: Unsubscribe returned false");
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{id}: {ex.Message}");
            }

            Pump();
            Thread.Sleep(80);
        }

        Pump();
        Thread.Sleep(200);
        WriteOk(new { unsubscribed = ok, errors, log });
        // Exits with 1 when no id was unsubscribed, including when every id was skipped as not
        // found.
        return (ok == 0 && ids.Count > 0) ? 1 : 0;
    }

    private static int CmdMarkCorrupt()
    {
        var err = Init();
        if (err != null)
            return Fail(err);

        try
        {
            // Failures of this call are ignored, so once Init succeeds the command reports marked:
            // true.
            SteamApps.MarkContentCorrupt(false);
            Pump();
        }
        catch
        {
            // ignore
        }

        WriteOk(new { marked = true });
        return 0;
    }

    /// <summary>
    /// Returns null when SteamClient is usable, or an error message otherwise. SteamClient is
    /// started only if it is not already valid. With asyncCallbacks false, callbacks run only when
    /// Pump calls RunCallbacks, which is why every wait loop pumps.
    /// </summary>
    private static string? Init()
    {
        try
        {
            if (!SteamClient.IsValid)
                SteamClient.Init(DayZAppId, asyncCallbacks: false);
        }
        catch (Exception ex)
        {
            return "Steam API init failed: " + ex.Message;
        }

        if (!SteamClient.IsValid)
            return "Steam API not valid after init";

        Pump();
        return null;
    }

    /// <summary>
    /// Polls every 15 ms while pumping callbacks, since the Steam results these tasks wait on are
    /// delivered through RunCallbacks. After timeoutMs it throws TimeoutException without
    /// cancelling the task. A faulted task rethrows its exception from GetResult.
    /// </summary>
    private static T WaitSteam<T>(Task<T> task, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (!task.IsCompleted)
        {
            Pump();
            if (Environment.TickCount64 > deadline)
                throw new TimeoutException($"Steam call timed out after {timeoutMs}ms");
            Thread.Sleep(15);
        }
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Uses the same polling and timeout as the generic overload, for tasks with no result.
    /// </summary>
    private static void WaitSteam(Task task, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (!task.IsCompleted)
        {
            Pump();
            if (Environment.TickCount64 > deadline)
                throw new TimeoutException($"Steam call timed out after {timeoutMs}ms");
            Thread.Sleep(15);
        }
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Exceptions from RunCallbacks are swallowed, so a pump inside a wait loop or between ids does
    /// not abort a command.
    /// </summary>
    private static void Pump()
    {
        try
        {
            SteamClient.RunCallbacks();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Accepts ids as separate arguments, comma-separated lists, or both. Non-numeric, zero and
    /// empty parts are dropped and duplicates removed, so the arguments "12, 34,x,0" and "12" yield
    /// 12 and 34.
    /// </summary>
    private static List<ulong> ParseIds(string[] args)
    {
        var ids = new List<ulong>();
        foreach (var a in args)
        {
            foreach (var part in a.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (ulong.TryParse(part, out var id) && id > 0)
                    ids.Add(id);
            }
        }
        return ids.Distinct().ToList();
    }

    private static object State(
        ulong id,
        string freshness,
        bool installed,
        bool needsUpdate,
        bool downloading,
        string? title,
        DateTime? remoteUpdatedUtc = null,
        long? remoteSizeBytes = null)
    {
        // The installed flag is exposed as enabled. The update time becomes an ISO 8601 round-trip
        // string, or null when unknown.
        return new
        {
            id,
            freshness,
            enabled = installed,
            needsUpdate,
            downloading,
            title,
            remoteUpdatedUtc = remoteUpdatedUtc?.ToString("o"),
            remoteSizeBytes
        };
    }

    /// <summary>
    /// Success lines look like {"ok":true,"payload":...} on standard output.
    /// </summary>
    private static void WriteOk(object payload)
    {
        var wrapper = new { ok = true, payload };
        Console.Out.WriteLine(JsonSerializer.Serialize(wrapper, JsonOpts));
    }

    private static int Fail(string error)
    {
        WriteErr(error);
        return 1;
    }

    /// <summary>
    /// Errors also go to standard output, as {"ok":false,"error":...}, so a caller reads one stream
    /// and checks ok.
    /// </summary>
    private static void WriteErr(string error)
    {
        var wrapper = new { ok = false, error };
        Console.Out.WriteLine(JsonSerializer.Serialize(wrapper, JsonOpts));
    }
}
