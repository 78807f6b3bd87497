using System.Threading;
using System.Windows;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>How long Play waits for the DayZ process to appear before giving up.</summary>
    private static readonly TimeSpan PlayStartTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Follows one Play launch: waits for the DayZ process, then its game window, then the
    /// world-loaded marker in the client script log, and moves the banner and busy state along.
    /// A window up for <see cref="PlayWorldFallbackAfterWindow"/> without the marker counts as
    /// joined. A client that closes first, or never starts, ends the launch UI with a note. Every
    /// step is dropped once a newer launch replaced <paramref name="cts"/>.
    /// </summary>
    private async Task WatchPlayUntilReadyAsync(string serverLabel, CancellationTokenSource cts, bool busyAlreadyHeld)
    {
        var watch = new PlayWatchClosure
        {
            owner = this,
            serverLabel = serverLabel,
            cts = cts,
            // The busy state taken by WatchPlayUntilReady is this watch's to release.
            endBusyWhenDone = !busyAlreadyHeld,
        };
        // Only log text written after this point counts as the join of this launch.
        var watermark = DayZClientJoinWatch.CaptureScriptLogWatermark(out var logPath);
        var token = cts.Token;
        try
        {
            watch.ShowStarting();
            var started = DateTime.UtcNow;
            while (!ProcessLock.IsDayZGameProcessRunning())
            {
                if (DateTime.UtcNow - started > PlayStartTimeout)
                {
                    watch.HandleNotStarted();
                    return;
                }
                await Task.Delay(1000, token).ConfigureAwait(true);
            }

            // The game is starting: the launch UI clears itself shortly unless its window or the
            // join ends it first (both stop this timer).
            if (ReferenceEquals(_playWatchCts, cts))
                SchedulePlayLaunchUiClear();
            var window = new PlayWindowClosure { parent = watch, firstWindow = true };
            var seenWindow = false;
            var windowSince = DateTime.UtcNow;
            while (true)
            {
                if (DayZClientJoinWatch.HasJoinedWorld(logPath, watermark))
                {
                    watch.HandleJoined();
                    return;
                }

                if (!ProcessLock.IsDayZGameProcessRunning())
                {
                    // Closing before any game window showed is an early exit: the desk is redrawn
                    // as well, since it still shows the launch.
                    if (seenWindow)
                        watch.HandleClosedBeforeJoin();
                    else
                        watch.HandleClosedEarly();
                    return;
                }

                if (ProcessLock.IsDayZGameWindowReady())
                {
                    if (!seenWindow)
                        windowSince = DateTime.UtcNow;
                    window.HandleWindow();
                    window.firstWindow = false;
                    seenWindow = true;
                }
                else if (seenWindow)
                {
                    watch.ShowLoadingIfCurrent();
                }

                if (seenWindow && DateTime.UtcNow - windowSince > PlayWorldFallbackAfterWindow)
                {
                    // No world-loaded line long after the window came up (the log may not say
                    // it): the client is taken as in the world.
                    watch.HandleJoined();
                    return;
                }

                await Task.Delay(1500, token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // A newer launch or CancelPlayStatusWatch took over; it owns the banner now.
        }
        finally
        {
            if (ReferenceEquals(_playWatchCts, cts))
                _playWatchCts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Gathers the remembered packs of the servers the player has on record (the landing host
    /// flagged), the names of the mods on disk and the community tip ids, and has Core build the
    /// bait-and-unstick plan from them.
    /// </summary>
    private async Task<StuckBaitUnstuckPlan> BuildStuckBaitUnstuckPlanAsync(ActiveServerEntry sticky)
    {
        var closure = new StuckBaitClosure
        {
            owner = this,
            names = new Dictionary<ulong, string>(),
            stickyKey = $"{sticky.Ip}:{sticky.Port}",
        };

        var snapshots = new List<StuckPackSnapshot>();
        var servers = _service.ActiveState.Servers.Where(IsRemoteServer).ToList();
        // The landing host is always scanned, even when it is not on any list.
        if (!servers.Any(s => string.Equals($"{s.Ip}:{s.Port}", closure.stickyKey, StringComparison.OrdinalIgnoreCase)))
            servers.Add(sticky);
        foreach (var s in servers)
        {
            IReadOnlyList<ulong> modIds = closure.ResolveModIds(s, out var resolved);
            var key = $"{s.Ip}:{s.Port}";
            var isSticky = string.Equals(key, closure.stickyKey, StringComparison.OrdinalIgnoreCase);
            if (modIds.Count == 0 && !isSticky)
                continue;
            closure.AddNames(resolved?.ModNames);
            closure.AddNames(s.CachedModNames);
            snapshots.Add(new StuckPackSnapshot
            {
                Key = key,
                Label = FriendlyName(s),
                IsSticky = isSticky,
                RecentHygienePlay = _service.IsRecentJoin(s),
                Joined = s.EffectiveJoined,
                ModIds = modIds,
            });
        }

        // The landing snapshot comes first, so Core finds it before any duplicate key.
        snapshots = snapshots.OrderByDescending(closure.MatchesStickyKey).ToList();

        List<(ulong, string)> names = _allMods
            .Where(m => m.Id > 0 && !m.IsLocalBuild && !m.IsServerSide)
            .Select(m => (m.Id, m.Name))
            .ToList();

        // Offline, the tip list is the last one cached (or empty): the plan then rests on names
        // and packs alone.
        IReadOnlyList<ulong> tipIds = await UnstuckTipService.GetTipWorkshopIdsAsync().ConfigureAwait(true);

        return StuckSurgicalCleanup.BuildUnstuck(sticky, snapshots, closure.names,
            names.Select(n => (n.Item1, (string?)n.Item2)), tipIds);
    }

    private sealed partial class ServerSortLambdas
    {
        /// <summary>The live value the sort reads from a row (players or ping).</summary>
        public Func<ServerRow, int?> liveValue = null!;
    }
}
