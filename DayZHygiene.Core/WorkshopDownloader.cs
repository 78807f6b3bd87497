/*
 * Drives DayZ Workshop work through a separate helper executable that SteamHostClient runs, and
 * reads the JSON that helper returns. Each Steam-facing entry point first calls
 * EnsureSteamReadyForWorkshop, which returns a message for the first blocking condition it finds
 * and null when the work may proceed. VerifyOrUpdateAsync chains QueryModSteamStateAsync, a
 * per-mod decision that combines Steam flags, ACF staleness, LocalBehindRemote and an optional
 * join check, and then StartDownloadsAsync for the ids it picks. When a query cannot run, the code
 * returns PeekModSteamState placeholders with Unknown freshness. TryLaunchDirectConnect separately
 * builds a -mod/-connect command line and starts the game, preferring the BattlEye launcher.
 */
using System.Diagnostics;
using System.Text.Json;

namespace DayZHygiene.Core;

/// <summary>
/// Result of comparing local Workshop content against Steam (metadata or full file verify).
/// </summary>
public sealed class WorkshopVerifyResult
{
    /// <summary>
    /// Aborted is set when verification stopped before queuing downloads: there were no ids, Steam
    /// was not ready, or the download step aborted. Message then carries the reason.
    /// </summary>
    public bool Aborted { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Queried counts distinct ids. Outdated counts ids put into the download queue, which is every
    /// id when repair is forced. AlreadyCurrent counts only ids reported UpToDate that also passed
    /// every local check.
    /// </summary>
    public int Queried { get; init; }
    public int Outdated { get; init; }
    public int AlreadyCurrent { get; init; }
    public int DownloadStarted { get; init; }
    /// <summary>
    /// QueuedIds is filled only on the success path, so abort results leave it empty even when
    /// Outdated is non-zero.
    /// </summary>
    public List<ulong> QueuedIds { get; init; } = new();
    public List<string> Errors { get; init; } = new();
    public List<string> Log { get; init; } = new();
}

/// <summary>
/// Workshop download + version checks via DayZHygiene.SteamHost.exe (Steamworks in a <b>separate</b>
/// process). SteamAPI_RestartAppIfNecessary() must never run inside DayZHygiene.exe — it kills our
/// WPF/launcher process. SteamHost uses Steamworks.NET only; parent Hygiene never links SteamAPI.
/// </summary>
public static class WorkshopDownloader
{
    public const uint DayZAppId = 221100;
    public const string DayZValidateSteamUri = "steam://validate/221100";

    public static bool IsSteamRunning()
    {
        try
        {
            // Detection goes by process name alone. Any failure while enumerating processes is
            // treated as Steam not running.
            return Process.GetProcessesByName("steam").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Always <c>false</c> — parent must not load SteamAPI (asks only a child process).</summary>
    public static bool HasDayZSteamSession => false;

    /// <summary>
    /// Returns null when a Workshop operation may proceed, otherwise a message to show. The checks
    /// run in order, so the first failing condition decides the message. allowDedicatedServer lets
    /// a running DayZServer process stay.
    /// </summary>
    public static string? EnsureSteamReadyForWorkshop(bool allowDedicatedServer = false)
    {
        if (!IsSteamRunning())
            return "Steam is not running.\n\nOpen Steam first (same as DZSA), then try again.";

        if (ProcessLock.IsDayZClientRunning())
        {
            // A running client also ends any SteamHost helper before the message is returned, so
            // no helper is left running alongside the game.
            ShutdownSteamSession();
            return
                "Close DayZ (and BattlEye) first (leave Steam running).\n" +
                "Only one app can own DayZ’s Steam session — Hygiene needs it to download.";
        }

        var blocking = ProcessLock.GetBlockingProcesses();
        if (allowDedicatedServer)
        {
            // Matching is a case-insensitive prefix test, so any blocking entry whose text starts
            // with DayZServer is dropped from the list.
            blocking = blocking
                .Where(b => !b.StartsWith("DayZServer", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        if (blocking.Count > 0)
        {
            return
                "Close DayZ / DZSA / DayZ Launcher first (leave Steam running).\n" +
                "Only one app can own DayZ’s Steam session — Hygiene needs it to download.\n\n" +
                string.Join("\n", blocking);
        }

        // All Steam calls happen in the helper, so when FindHostExe returns null no Workshop
        // operation can start.
        if (SteamHostClient.FindHostExe() is null)
        {
            return
                "DayZHygiene.SteamHost.exe is missing next to Hygiene.\n\n" +
                "Rebuild publish-fd so the Steam helper is copied beside DayZHygiene.exe.";
        }

        return null;
    }

    /// <summary>DayZ client: verify game files (kills SteamHost child only; Hygiene never ran SteamAPI).</summary>
    public static string? RequestDayZGameFileVerify()
    {
        // Runs the same readiness checks as downloads, with no dedicated-server allowance, before
        // asking the helper to mark game files for verification.
        var blocked = EnsureSteamReadyForWorkshop();
        if (blocked is not null)
            return blocked;

        try
        {
            // The async helper call is blocked on synchronously with a 120,000 ms timeout. A
            // failed run returns the helper's error text to the caller.
            var res = SteamHostClient.RunAsync("mark-corrupt", null, 120_000, CancellationToken.None).GetAwaiter().GetResult();
            if (!res.Ok)
                return res.Error;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        return null;
    }

    /// <summary>
    /// Asks the helper to subscribe to and download the given ids, then summarises its JSON reply.
    /// An empty list or a failed readiness check returns an aborted result without starting the
    /// helper.
    /// </summary>
    public static async Task<WorkshopDownloadResult> StartDownloadsAsync(
        IReadOnlyList<ulong> workshopIds,
        bool forceRedownload = false,
        string? workshopContentPath = null,
        bool allowDedicatedServer = false)
    {
        var errors = new List<string>();
        var log = new List<string>();
        if (workshopIds.Count == 0)
            return new WorkshopDownloadResult { Aborted = true, Message = "Nothing missing." };

        var blocked = EnsureSteamReadyForWorkshop(allowDedicatedServer);
        if (blocked is not null)
            return new WorkshopDownloadResult { Aborted = true, Message = blocked };

        log.Add("SteamHost session — downloads start in a helper process (Hygiene stays clear of SteamAPI).");
        if (forceRedownload)
            log.Add("Force repair — clearing local Workshop folders so Steam must re-fetch.");

        // Duplicates are removed before the ids are joined. For example, [5, 7, 5] becomes the
        // single argument 5,7, placed last after any --force and --workshop options.
        var ids = workshopIds.Distinct().ToList();
        var steamHostArgs = new List<string>();
        if (forceRedownload)
            steamHostArgs.Add("--force");
        if (!string.IsNullOrWhiteSpace(workshopContentPath))
        {
            steamHostArgs.Add("--workshop");
            steamHostArgs.Add(workshopContentPath);
        }

        steamHostArgs.Add(string.Join(",", ids));
        // The helper gets 300,000 ms. ConfigureAwait(true) resumes on the caller's context, so a
        // UI-thread caller comes back to its thread.
        var host = await SteamHostClient.RunAsync("download", steamHostArgs, 300_000, CancellationToken.None).ConfigureAwait(true);
        if (!host.Ok)
        {
            return new WorkshopDownloadResult
            {
                Aborted = true,
                Message = host.Error ?? "SteamHost download failed.",
                Log = log
            };
        }

        // Counts missing from the reply default to 0. The parse is not guarded here, so a reply
        // that is not JSON surfaces as an exception from this method.
        using var doc = JsonDocument.Parse(host.DataJson);
        var root = doc.RootElement;
        var subscribed = root.TryGetProperty("subscribed", out var se) ? se.GetInt32() : 0;
        var started = root.TryGetProperty("downloadStarted", out var ds) ? ds.GetInt32() : 0;
        if (root.TryGetProperty("errors", out var errEl) && errEl.ValueKind == JsonValueKind.Array)
        {
            // Blank entries are dropped from both the error array and the log array.
            foreach (var e in errEl.EnumerateArray())
            {
                var s = e.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                    errors.Add(s);
            }
        }

        if (root.TryGetProperty("log", out var logEl) && logEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in logEl.EnumerateArray())
            {
                var s = e.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                    log.Add(s);
            }
        }

        // The combined log, holding the local lines followed by the helper's lines, is also
        // appended to the watch log file.
        AppendWatchLog(log);

        // When there are errors, at most the first eight are shown. For example, twelve errors
        // yield the counts line plus eight error lines.
        var msg = errors.Count == 0
            ? $"Steam download started.\nSubscribed {subscribed}, download started/queued {started}.\n" +
              "Watch Steam → Downloads + right pane."
            : $"Subscribed {subscribed}, download started/queued {started}.\n\n" + string.Join("\n", errors.Take(8));

        // Aborted stays false here even when errors were reported, so callers must check Errors to
        // see partial failures.
        return new WorkshopDownloadResult
        {
            Subscribed = subscribed,
            DownloadStarted = started,
            Errors = errors,
            Log = log,
            Message = msg
        };
    }

    /// <summary>
    /// Returns an empty map for any input, because this process has no source of per-item progress.
    /// </summary>
    public static Dictionary<ulong, float> PollDownloadAmounts(IEnumerable<ulong> ids) =>
        new(); // Managed-only install — no per-item download HUD without SteamWorks.

    /// <summary>
    /// Placeholder used whenever real data is unavailable: freshness Unknown, not installed and no
    /// update flags. VerifyOrUpdateAsync therefore neither queues such an id nor counts it as
    /// current unless a local check fires.
    /// </summary>
    public static ModSteamState PeekModSteamState(ulong id) =>
        new(
            Id: id,
            Freshness: ModSteamFreshness.Unknown,
            IsInstalled: false,
            NeedsUpdate: false,
            IsDownloading: false,
            Title: null);

    /// <summary>
    /// Both the not-ready path and the helper-failure path return one placeholder per distinct id
    /// instead of throwing.
    /// </summary>
    public static async Task<IReadOnlyList<ModSteamState>> QueryModSteamStateAsync(
        IReadOnlyList<ulong> workshopIds,
        CancellationToken ct = default,
        bool allowDedicatedServer = false)
    {
        var ids = workshopIds.Distinct().ToList();
        if (ids.Count == 0)
            return Array.Empty<ModSteamState>();

        if (EnsureSteamReadyForWorkshop(allowDedicatedServer) is not null)
        {
            return ids.Select(id => PeekModSteamState(id)).ToList();
        }

        ct.ThrowIfCancellationRequested();
        // The timeout grows by 500 ms per id with a 60,000 ms floor. For example, 80 ids give
        // 60,000 ms and 200 ids give 100,000 ms.
        var timeoutMs = Math.Max(60_000, ids.Count * 500);
        var host = await SteamHostClient.RunAsync(
                "query",
                new[] { string.Join(",", ids) },
                timeoutMs,
                ct)
            .ConfigureAwait(true);
        if (!host.Ok)
            return ids.Select(id => PeekModSteamState(id)).ToList();

        // On success the result holds only the entries the helper reported with a non-zero id,
        // which need not cover every requested id.
        return ParseStates(host.DataJson, ids);
    }

    /// <summary>
    /// After sync: manifest shows subscribed workshop mods vs local disk; queues outdated ones (or all when forced).
    /// </summary>
    public static async Task<WorkshopVerifyResult> VerifyOrUpdateAsync(
        IReadOnlyList<ulong> workshopIds,
        bool forceRepair,
        Func<ulong, bool>? isJoinSafeOnDisk = null,
        string? workshopContentPath = null,
        CancellationToken ct = default)
    {
        var log = new List<string>();
        var errors = new List<string>();
        var ids = workshopIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new WorkshopVerifyResult
            {
                Aborted = true,
                Message = "No mods to verify."
            };
        }

        // Readiness is checked here with no dedicated-server allowance, and it is checked again
        // inside the query and download calls.
        var blocked = EnsureSteamReadyForWorkshop();
        if (blocked is not null)
            return new WorkshopVerifyResult { Aborted = true, Message = blocked };

        var states = await QueryModSteamStateAsync(ids, ct).ConfigureAwait(true);
        // Results are keyed by Id. Ids missing from the reply get the default struct below, whose
        // freshness is Unknown and whose remote fields are null.
        var stateById = states.ToDictionary(s => s.Id);
        var toQueue = new List<ulong>();
        var already = 0;
        var outdated = 0;

        foreach (var id in ids)
        {
            ct.ThrowIfCancellationRequested();

            stateById.TryGetValue(id, out var st);
            // Without a join-safety callback, every id counts as join-safe.
            var join = isJoinSafeOnDisk?.Invoke(id) ?? true;
            // ACF staleness is checked for every id, independently of what Steam reported.
            var stale = WorkshopSteamAcf.IsStale(workshopContentPath, id);
            var behind = false;
            // The date and size comparison runs only when a content path was given and Steam
            // reported a remote date or size.
            if (workshopContentPath is not null &&
                (st.RemoteUpdatedUtc.HasValue || st.RemoteSizeBytes.HasValue))
            {
                behind = LocalBehindRemote(workshopContentPath, id, st.RemoteUpdatedUtc, st.RemoteSizeBytes);
            }

            // Any single trigger queues the id. For example, an UpToDate id whose folder fails the
            // join check is still queued.
            if (forceRepair || st.NeedsUpdate || stale || behind ||
                st.Freshness == ModSteamFreshness.Outdated || !join)
            {
                outdated++;
                toQueue.Add(id);
            }
            else if (st.Freshness == ModSteamFreshness.UpToDate && join && !stale)
            {
                // Ids that neither trigger a download nor report UpToDate, such as Unknown or
                // Missing ones, count toward neither total.
                already++;
            }
        }

        // When nothing is queued, the message tells a confirmed-current set apart from a set where
        // no id was confirmed, such as all placeholders after a failed query.
        if (toQueue.Count == 0)
        {
            return new WorkshopVerifyResult
            {
                Queried = ids.Count,
                Outdated = 0,
                AlreadyCurrent = already,
                Message = already > 0
                    ? $"All {already} mod(s) look current."
                    : "Nothing to update (Steam status unknown — open Steam with DayZ closed)."
            };
        }

        // Repair mode passes --force so the helper clears local folders before fetching. The
        // dedicated-server allowance is not passed, so the default applies.
        var download = await StartDownloadsAsync(
                toQueue,
                forceRedownload: forceRepair,
                workshopContentPath: workshopContentPath)
            .ConfigureAwait(true);
        log.AddRange(download.Log);
        errors.AddRange(download.Errors);

        if (download.Aborted)
        {
            return new WorkshopVerifyResult
            {
                Aborted = true,
                Message = download.Message,
                Queried = ids.Count,
                Outdated = outdated,
                AlreadyCurrent = already,
                Errors = errors,
                Log = log
            };
        }

        return new WorkshopVerifyResult
        {
            Queried = ids.Count,
            Outdated = outdated,
            AlreadyCurrent = already,
            DownloadStarted = download.DownloadStarted,
            QueuedIds = toQueue,
            Errors = errors,
            Log = log,
            Message = forceRepair
                ? $"Repair queued for {download.DownloadStarted} mod(s) (local folder cleared). Watch Steam Downloads."
                : $"Verify: {outdated} need update · {already} current · queued {download.DownloadStarted}."
        };
    }

    /// <summary>Kills any running SteamHost helper processes.</summary>
    public static void ShutdownSteamSession()
    {
        SteamHostClient.KillAnyHostProcesses();
    }

    /// <summary>
    /// Maps the helper's states array into records. A missing array or any parse exception replaces
    /// the whole result with placeholders for the requested ids, discarding entries already read.
    /// </summary>
    private static List<ModSteamState> ParseStates(string dataJson, List<ulong> fallbackIds)
    {
        var list = new List<ModSteamState>();
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            if (!doc.RootElement.TryGetProperty("states", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return fallbackIds.Select(id => PeekModSteamState(id)).ToList();

            foreach (var el in arr.EnumerateArray())
            {
                // Entries with no id, or with id 0, are skipped.
                var id = el.TryGetProperty("id", out var idEl) ? idEl.GetUInt64() : 0;
                if (id == 0)
                    continue;
                var freshnessStr = el.TryGetProperty("freshness", out var fe) ? fe.GetString() : "Unknown";
                // Only four freshness names are recognised. Any other string, including null,
                // becomes Unknown.
                var freshness = freshnessStr switch
                {
                    "UpToDate" => ModSteamFreshness.UpToDate,
                    "Outdated" => ModSteamFreshness.Outdated,
                    "Missing" => ModSteamFreshness.Missing,
                    "Updating" => ModSteamFreshness.Updating,
                    _ => ModSteamFreshness.Unknown
                };

                DateTime? remoteUpdatedUtc = null;
                // The date is parsed with RoundtripKind, so an offset or Z suffix is honoured, and
                // it is then converted to UTC. Text that does not parse leaves the date null.
                if (el.TryGetProperty("remoteUpdatedUtc", out var ruEl) &&
                    ruEl.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(ruEl.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind,
                        out var parsedRemote))
                {
                    remoteUpdatedUtc = parsedRemote.ToUniversalTime();
                }

                long? remoteSizeBytes = null;
                // The size must be a positive 64-bit number. Zero, a negative value or a
                // non-number leaves it null.
                if (el.TryGetProperty("remoteSizeBytes", out var rsEl) &&
                    rsEl.ValueKind == JsonValueKind.Number &&
                    rsEl.TryGetInt64(out var parsedSize) && parsedSize > 0)
                {
                    remoteSizeBytes = parsedSize;
                }

                // IsInstalled comes from the helper's enabled flag. Each boolean is false when its
                // property is absent, and a present non-boolean value throws into the catch that
                // returns placeholders.
                list.Add(new ModSteamState(
                    Id: id,
                    Freshness: freshness,
                    IsInstalled: el.TryGetProperty("enabled", out var ins) && ins.GetBoolean(),
                    NeedsUpdate: el.TryGetProperty("needsUpdate", out var nu) && nu.GetBoolean(),
                    IsDownloading: el.TryGetProperty("downloading", out var dl) && dl.GetBoolean(),
                    Title: el.TryGetProperty("title", out var te) ? te.GetString() : null,
                    RemoteUpdatedUtc: remoteUpdatedUtc,
                    RemoteSizeBytes: remoteSizeBytes));
            }
        }
        catch
        {
            return fallbackIds.Select(id => PeekModSteamState(id)).ToList();
        }

        return list;
    }

    /// <summary>
    /// True when local mod bytes are older than Steam's last build even though the ACF buildid
    /// did not advance (e.g. InstalledDepots stale after a partial update).
    /// </summary>
    internal static bool LocalBehindRemote(
        string workshopContentPath,
        ulong workshopId,
        DateTime? remoteUpdatedUtc,
        long? remoteSizeBytes)
    {
        // Returns false for id 0 or a blank path, so no comparison is attempted.
        if (workshopId == 0 || string.IsNullOrWhiteSpace(workshopContentPath))
            return false;

        DateTime? localUpdated = null;
        var localSize = 0L;

        // The ACF record supplies the starting local date and size. A size of zero or less leaves
        // the size unknown until the folder scan.
        if (WorkshopSteamAcf.ReadItems(workshopContentPath).TryGetValue(workshopId, out var localState))
        {
            localUpdated = localState.UpdatedUtc;
            if (localState.SizeBytes is > 0)
                localSize = localState.SizeBytes.Value;
        }

        var modDir = Path.Combine(workshopContentPath, workshopId.ToString());
        if (Directory.Exists(modDir))
        {
            try
            {
                // The folder's write time replaces the ACF date only when it is later and its year
                // is after 2000, so default or very old timestamps are ignored.
                var folderUpdated = Directory.GetLastWriteTimeUtc(modDir);
                if (folderUpdated.Year > 2000 &&
                    (localUpdated is null || folderUpdated > localUpdated.Value))
                {
                    localUpdated = folderUpdated;
                }
            }
            catch
            {
                // ignore — keep ACF value
            }

            // When there is no ACF size, the code sums every file length under the folder. A file
            // that cannot be read counts as 0, and a failed enumeration leaves the size at 0,
            // which skips the size check.
            if (localSize <= 0)
            {
                try
                {
                    localSize = Directory.EnumerateFiles(modDir, "*", SearchOption.AllDirectories)
                        .Sum(f =>
                        {
                            try { return new FileInfo(f).Length; }
                            catch { return 0L; }
                        });
                }
                catch
                {
                    // ignore — size check skipped
                }
            }
        }

        // Dates count as behind only past a two-hour margin. For example, remote 14:00 against
        // local 11:30 is behind, while local 12:30 is not.
        if (remoteUpdatedUtc is { } remote && localUpdated is { } local)
        {
            if (remote > local.AddHours(2))
                return true;
        }

        // The size check applies only when Steam reports more than 5,000,000 bytes and the local
        // size is known. Local must be under 90% of remote and also short by more than 5,000,000
        // bytes. For example, remote 100,000,000 against local 85,000,000 is behind, but against
        // 92,000,000 it is not.
        if (remoteSizeBytes is > 5_000_000 and var remoteBytes && localSize > 0)
        {
            // Steam often reports archive/content delta, not installed sum — only flag big shortfalls.
            if (localSize < (long)(remoteBytes * 0.90) && remoteBytes - localSize > 5_000_000)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Prefixes each line with a local HH:mm:ss stamp and a STEAM tag, then appends it to
    /// download-watch.log under the user's local application data. Failures are swallowed so
    /// logging never breaks a download.
    /// </summary>
    private static void AppendWatchLog(IEnumerable<string> lines)
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DayZHygiene",
                "download-watch.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllLines(path, lines.Select(l => $"{DateTimeOffset.Now:HH:mm:ss} STEAM {l}"));
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Returns the path to DayZ_x64.exe only when both the folder and the file exist.
    /// </summary>
    public static string? FindDayZGameExe(string? dayZClientDir)
    {
        if (string.IsNullOrWhiteSpace(dayZClientDir) || !Directory.Exists(dayZClientDir))
            return null;

        var gameExe = Path.Combine(dayZClientDir, "DayZ_x64.exe");
        return File.Exists(gameExe) ? gameExe : null;
    }

    /// <summary>
    /// Checks the client folder root first and then its BattlEye subfolder, returning the first
    /// launcher that exists.
    /// </summary>
    public static string? FindDayZBattlEyeExe(string? dayZClientDir)
    {
        if (string.IsNullOrWhiteSpace(dayZClientDir) || !Directory.Exists(dayZClientDir))
            return null;

        foreach (var candidate in new[]
                 {
                     "DayZ_BE.exe",
                     Path.Combine("BattlEye", "DayZ_BE.exe")
                 })
        {
            var path = Path.Combine(dayZClientDir, candidate);
            if (File.Exists(path))
                return path;
        }

        return null;
    }

    /// <summary>
    /// Launch DayZ from the game folder (bypasses Steam URL / protocol handler).
    /// Works even if <c>steam://run/221100</c> refuses to start locally.
    /// </summary>
    /// <param name="modIds">Only these workshop folders load (skips stray skeletons).</param>
    public static bool TryLaunchDirectConnect(
        string? dayZClientDir,
        string ip,
        int gamePort,
        out string error,
        string? workshopContent = null,
        IReadOnlyList<ulong>? modIds = null,
        string? playerName = null,
        IReadOnlyList<string>? modFolders = null)
    {
        error = "";
        var dir = dayZClientDir;
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            error = "DayZ client folder not set.\n\nSet the DayZ path in Settings.";
            return false;
        }

        var exe = FindDayZGameExe(dir);
        if (exe is null)
        {
            error = "DayZ_x64.exe not found.\n\nSet the DayZ client path in Settings.";
            return false;
        }

        // Any SteamHost helper is ended before the game is started, so none is running when it
        // launches.
        ShutdownSteamSession();

        // The name is trimmed and quoted only when it contains a space. A trailing space lets the
        // next argument be concatenated directly.
        var nameArg = string.IsNullOrWhiteSpace(playerName)
            ? ""
            : "-name=" + QuoteArg(playerName.Trim()) + " ";

        var modArg = "";
        // Explicit folders take precedence over ids. Trailing slashes are stripped, entries are
        // joined with ';' and the argument is quoted when a path holds a space.
        if (modFolders is not null && modFolders.Count > 0)
        {
            modArg = QuoteArg("-mod=" + string.Join(";", modFolders.Select(f => f.TrimEnd('\\', '/')))) + " ";
        }
        else if (modIds is not null && modIds.Count > 0 && !string.IsNullOrWhiteSpace(workshopContent))
        {
            // In id mode, only ids whose folder exists under the content path are kept. If no
            // folder exists, no -mod argument is added at all.
            var paths = new List<string>();
            foreach (var id in modIds)
            {
                var p = Path.Combine(workshopContent, id.ToString());
                if (Directory.Exists(p))
                    paths.Add(p);
            }

            if (paths.Count > 0)
                modArg = QuoteArg("-mod=" + string.Join(";", paths)) + " ";
        }

        // Unlike the readiness check, a running DayZServer never blocks the launch here. This
        // check runs after the helper has already been ended.
        var blocking = ProcessLock.GetBlockingProcesses()
            .Where(n => !n.StartsWith("DayZServer", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (blocking.Count > 0)
        {
            error = "Close DayZ / DZSA / DayZ Launcher first:\n" + string.Join("\n", blocking);
            return false;
        }

        // Modded joins must start through DayZ_BE.exe (DZSA-style); plain DayZ_x64.exe
        // lets the retail EXAMPLE/BE paths mount before mods register → white world + crash.
        var beExe = FindDayZBattlEyeExe(dir);
        string fileName;
        string args;
        // With the BattlEye launcher, -exe names the game binary and the remaining arguments
        // follow unchanged.
        if (beExe is not null)
        {
            fileName = beExe;
            args = $"-exe DayZ_x64.exe {nameArg}{modArg}-connect={ip} -port={gamePort}";
        }
        else
        {
            fileName = exe;
            args = $"{nameArg}{modArg}-connect={ip} -port={gamePort}";
        }

        try
        {
            // Starts through the shell with the client folder as the working directory. Returning
            // true means only that the process start call succeeded, not that the game connected.
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = args,
                WorkingDirectory = dir,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Wraps the whole value in double quotes when it contains a space, and returns any other value
    /// unchanged.
    /// </summary>
    private static string QuoteArg(string value) =>
        value.Contains(' ') ? "\"" + value + "\"" : value;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
