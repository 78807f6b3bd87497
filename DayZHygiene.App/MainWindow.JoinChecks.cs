/*
 * Prepares and gates a join to a DayZ server from the main window. It can wait until a server's
 * query port answers steadily before auto-joining, and it drives the busy and banner state around
 * a game launch. It refreshes the server's live mod list and works out which Workshop mods still
 * need downloading by combining disk checks with Steam's report. Before a join, a trust check and
 * an unusual-mod-name check may each ask the user, and either can hand off to the "stuck on one
 * server" helper instead. Concurrent flows share fields, and each one tells by reference identity
 * of its CancellationTokenSource whether a newer wait or watch has replaced it.
 */
using DayZHygiene.Core;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using TabControl = System.Windows.Controls.TabControl;
using CheckBox = System.Windows.Controls.CheckBox;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Waits until Source-layer UDP answers are stable.
    /// </summary>
    private async Task<bool> RunJoinWhenUpWaitAsync(
        ServerRow row,
        int queryPort,
        int? gamePort,
        bool expectPublic)
    {
        // Cancelling first keeps a single auto-join wait live. The new source becomes the current
        // one, and every later check compares against it by reference to learn whether this wait
        // has been replaced.
        CancelJoinWhenUpWait();
        var cts = new CancellationTokenSource();
        _joinWhenUpCts = cts;
        _joinWhenUpKey = row.Key;
        _joinWhenUpStatus = "Waiting for server…";
        BannerSubText.Text = "Auto-Join · waiting for " + FriendlyName(row.Entry) + "…";
        UpdateFavouriteDesk();

        try
        {
            // Normal completion means the waiter judged the server ready, and cancellation arrives
            // as OperationCanceledException below. ConfigureAwait(true) resumes on the UI thread,
            // so the fields and controls can be touched after the await.
            await JoinWhenUpWaiter.WaitUntilReadyAsync(row.Entry.Ip, queryPort, gamePort, expectPublic,
                p =>
                {
                    // Ready and joining phases have fixed wording. Otherwise a positive streak
                    // shows progress: Streak 2 with StreakNeeded 3 gives "Server answering
                    // (2/3)…". After that the locked state is checked, then whether the DayZ
                    // client is already running.
                    var text = p.Phase switch
                    {
                        JoinWhenUpWaiter.Phase.ServerReady =>
                            "Server up — settling before join…",
                        JoinWhenUpWaiter.Phase.Joining =>
                            "Joining…",
                        _ => p.Streak > 0
                            ? $"Server answering ({p.Streak}/{p.StreakNeeded})…"
                            : p.LockedWaiting
                                ? "Server locked — waiting…"
                                : ProcessLock.IsDayZClientRunning()
                                    ? "DayZ open — waiting for host (won’t restart yet)…"
                                    : "Waiting for server…"
                    };
                    // Banner and desk updates go through a blocking Dispatcher.Invoke so they run
                    // on the UI thread whatever thread reports progress.
                    Dispatcher.Invoke(() =>
                    {
                        // Reports from a replaced wait are dropped, so a late callback cannot
                        // overwrite the newer wait's status or banner.
                        if (!ReferenceEquals(_joinWhenUpCts, cts)) return;
                        _joinWhenUpStatus = text;
                        BannerSubText.Text = FriendlyName(row.Entry) + " · " + text;
                        // The desk panel is redrawn only while this server is the focused
                        // favourite, so progress for another row does not repaint it.
                        if (IsDeskTab)
                        {
                            var focused = FocusFavouriteRow();
                            if (focused?.Key == row.Key)
                                UpdateFavouriteDesk();
                        }
                    });
                },
                cts.Token).ConfigureAwait(true);

            // The toast appears only when the setting enables it and no DayZ client is already
            // open.
            if (_settings.JoinWhenUpToast && !ProcessLock.IsDayZClientRunning())
                ShowJoinWhenUpToast("Joining " + FriendlyName(row.Entry) + "…");

            // True tells the caller the server is ready and the join may go ahead.
            return true;
        }
        catch (OperationCanceledException)
        {
            // A wait cancelled by a newer one leaves the banner to the newer wait.
            if (ReferenceEquals(_joinWhenUpCts, cts))
                BannerSubText.Text = "Auto-Join cancelled.";
            // False means the wait was cancelled, either by the user or by a newer wait.
            return false;
        }
        finally
        {
            // Only the wait that still owns the shared fields clears them. A replaced wait
            // disposes just its own source and leaves the newer wait's key and status alone.
            if (ReferenceEquals(_joinWhenUpCts, cts))
            {
                _joinWhenUpCts.Dispose();
                _joinWhenUpCts = null;
                _joinWhenUpKey = null;
                _joinWhenUpStatus = null;
            }
            else
                cts.Dispose();
        }
    }

    private void CancelJoinWhenUpWait()
    {
        // The field is not cleared here: the running wait's finally block does that once it sees
        // cancellation. The empty catch absorbs ObjectDisposedException or errors thrown by
        // cancellation callbacks.
        try { _joinWhenUpCts?.Cancel(); } catch { }
        // The Play button label is reset at once, without waiting for the cancelled wait to
        // unwind.
        FavDeskPlayBtn.Content = "Play";
    }

    private void ShowJoinWhenUpToast(string message)
    {
        JoinWhenUpToastText.Text = message;
        JoinWhenUpToastBanner.Visibility = Visibility.Visible;
        // Stopping the earlier timer means a previous toast's tick cannot hide this one early.
        // Each call restarts a full 5-second display.
        _joinWhenUpToastTimer?.Stop();
        _joinWhenUpToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _joinWhenUpToastTimer.Tick += (_, _) =>
        {
            // The handler stops its timer, so the toast is hidden once, 5 seconds after the most
            // recent call.
            _joinWhenUpToastTimer!.Stop();
            JoinWhenUpToastBanner.Visibility = Visibility.Collapsed;
        };
        _joinWhenUpToastTimer.Start();
    }

    private void BeginPlayLaunchUi(ServerRow row, string? status = null)
    {
        // Records which row is launching. A null or blank status falls back to the default loading
        // and starting texts.
        _playLaunchKey = row.Key;
        _playingBannerLabel = null;
        BannerSubText.Foreground = (Brush)FindResource("MutedBrush");
        FavDeskStatus.Text = string.IsNullOrWhiteSpace(status) ? "Loading server…" : status;
        SetAppBusy(true, string.IsNullOrWhiteSpace(status) ? "Starting DayZ (BattlEye + mods)…" : status);
    }

    private void EndPlayLaunchUi()
    {
        // Undoes BeginPlayLaunchUi: clears the launch key, stops any pending clear timer and
        // releases the busy state.
        _playLaunchKey = null;
        _playLaunchUiTimer?.Stop();
        SetAppBusy(false);
    }

    private void SchedulePlayLaunchUiClear()
    {
        _playLaunchUiTimer?.Stop();
        // If nothing else ends the launch first, the launch UI is cleared after 12 seconds and the
        // desk view is refreshed if visible. Calling this again restarts the countdown.
        _playLaunchUiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        _playLaunchUiTimer.Tick += (_, _) =>
        {
            _playLaunchUiTimer.Stop();
            EndPlayLaunchUi();
            if (IsDeskTab)
                UpdateFavouriteDesk();
        };
        _playLaunchUiTimer.Start();
    }

    private void WatchPlayUntilReady(string serverLabel, bool busyAlreadyHeld = false)
    {
        // Any previous watch is cancelled so only one play-status watch runs at a time.
        CancelPlayStatusWatch();
        // Never release the Steam session while Workshop downloads are still running.
        ReleaseDayZSteamSessionUnlessDownloading();
        _playingBannerLabel = null;
        BannerSubText.Foreground = (Brush)FindResource("MutedBrush");
        var cts = new CancellationTokenSource();
        _playWatchCts = cts;
        // When the caller already holds the busy state, the banner is overwritten only if it is
        // empty or still shows idle or settling text. A more specific status already on screen is
        // kept.
        if (!busyAlreadyHeld)
            SetAppBusy(true, "Starting DayZ (BattlEye + mods)…");
        else if (string.IsNullOrWhiteSpace(BannerSubText.Text)
                 || BannerSubText.Text.Contains("IdleMode", StringComparison.OrdinalIgnoreCase)
                 || BannerSubText.Text.Contains("settling", StringComparison.OrdinalIgnoreCase))
        {
            BannerSubText.Text = "Starting DayZ (BattlEye + mods)…";
        }
        // Runs without awaiting. CancelPlayStatusWatch stops it through _playWatchCts.
        _ = WatchPlayUntilReadyAsync(serverLabel, cts, busyAlreadyHeld);
    }

    private void CancelPlayStatusWatch()
    {
        // Clearing the field after cancelling lets the next watch start from an empty slot. The
        // launch-clear timer is stopped too.
        try { _playWatchCts?.Cancel(); } catch { }
        _playWatchCts = null;
        _playLaunchUiTimer?.Stop();
    }

    private async Task EnsureLiveModsForFocusAsync(bool force)
    {
        var row = FocusFavouriteRow();
        if (row == null)
            return;
        // Focus is read again after the await because the user may have moved on. The reload and
        // the Steam check run only when the same server is still focused and the refresh reported
        // true.
        var changed = await EnsureLiveModsForEntryAsync(row.Entry, force).ConfigureAwait(true);
        if (changed && (IsDeskTab || IsFindTab))
        {
            var focused = FocusFavouriteRow();
            if (focused?.Key == row.Key)
            {
                if (IsDeskTab)
                    ReloadServers();
                UpdateFavouriteDesk();
                // Not awaited. The Steam check verifies tab and focus again after its own await.
                _ = RefreshFavDeskSteamNeedsAsync(row);
            }
        }
    }

    private async Task RefreshFavDeskSteamNeedsAsync(ServerRow row)
    {
        try
        {
            // Steam may be initialised only when no DayZ client is running. The result is dropped
            // if the user has left both tabs or focused another server meanwhile.
            var probe = await CollectPackDownloadNeedsAsync(row.Entry, allowSteamInit: !ProcessLock.IsDayZClientRunning()).ConfigureAwait(true);
            if ((!IsDeskTab && !IsFindTab) || FocusFavouriteRow()?.Key != row.Key)
                return;
            // With no Steam-reported needs, the disk-based wording already shown by
            // UpdateFavouriteDesk stays.
            if (probe.Needs.Count == 0)
                return;
            // Steam says outdated/missing even when the folder looked checked.
            var fav = _service.ScoreAgainstDisk(row.Entry);
            var pack = _service.GetPresentMods(row.Entry);
            // On the desk tab the status combines the Steam count with disk overlap; for example 2
            // needs and 10 of 12 mods present give "Update 2 · 10/12 on disk …". On the Find tab
            // the desk view is simply rebuilt.
            if (!IsFindTab)
            {
                FavDeskStatus.Text = $"Update {probe.Needs.Count} · {fav.Overlap}/{fav.Total} on disk (Steam outdated or missing)";
                FavDeskMissingList.Text = FormatFavPackGapBlock(probe.Needs, pack, FormatPackConflictLines(_service.GetPackPboConflicts(row.Entry), 8));
                FavDeskMissingList.Visibility = Visibility.Visible;
                SetFavDeskDetailTone(false);
                FavDeskDownloadBtn.Visibility = Visibility.Visible;
                FavDeskDownloadBtn.IsEnabled = true;
                FavDeskDownloadBtn.Content = "Download / update";
                FavDeskDownloadBtn.ToolTip = "Needs update or missing:\n" + FormatMissingModLines(probe.Needs, 8);
                FavDeskPlayBtn.Visibility = Visibility.Visible;
                FavDeskPlayBtn.IsEnabled = true;
                BannerSubText.Text = $"{probe.Needs.Count} Workshop mod(s) need download/update before Play.";
            }
            else
                UpdateFavouriteDesk();
        }
        catch
        {
            /* Steam unavailable — disk wording already shown by UpdateFavouriteDesk */
        }
    }

    private async Task<bool> EnsureLiveModsForEntryAsync(ActiveServerEntry entry, bool force)
    {
        var key = $"{entry.Ip}:{entry.Port}";
        // A non-forced call for the same ip:port within 45 seconds skips the network and returns
        // false. The key compares case-insensitively.
        if (!force
            && string.Equals(_modListEnsureKey, key, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - _modListEnsureUtc < TimeSpan.FromSeconds(45))
            return false;

        // The sequence number and timestamp are set before the await, so overlapping calls are
        // throttled too. If call 5 is still waiting when call 6 starts, call 5 returns false
        // because the counter is now 6.
        var seq = ++_modListEnsureSeq;
        _modListEnsureKey = key;
        _modListEnsureUtc = DateTime.UtcNow;
        try
        {
            await _service.EnsureLiveModListAsync(entry).ConfigureAwait(true);
        }
        catch
        {
            /* Source UDP port unreachable */
        }
        // True only means this was the latest call. A swallowed query failure still returns true
        // when no newer call started.
        return seq == _modListEnsureSeq;
    }

    private async Task<PackNeedsResult> CollectPackDownloadNeedsAsync(
        ActiveServerEntry entry,
        bool allowSteamInit = true,
        CancellationToken ct = default,
        bool allowDedicatedServer = false,
        bool respectRedownloadBlock = false)
    {
        // Disk — the filesystem, the ground truth.
        var diskMissing = _service.GetMissingMods(entry);
        // With respectRedownloadBlock, mods the settings block from redownload are removed here
        // and skipped in both Steam passes below.
        var diskMissingEffective = respectRedownloadBlock
            ? diskMissing.Where(m => !_settings.IsWorkshopRedownloadBlocked(m.Id)).ToList()
            : diskMissing;

        // Read the same resolved mod list the disk score uses.
        var info = _service.ResolveModList(entry) ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
        // Without a known, non-empty mod list Steam is not asked. The result carries only disk
        // gaps, a false flag and a reason, unlike the true flag and null reason of a completed
        // check.
        if (info is null || !info.ModListKnown || info.ModIds.Count == 0)
            return new PackNeedsResult(diskMissingEffective, false, "No live mod list for this server yet.");

        // Steam — does Workshop report a missing, outdated or downloading mod?
        if (!allowSteamInit || ProcessLock.IsDayZClientRunning())
            return new PackNeedsResult(diskMissingEffective, false, "DayZ is open (holds Steam) — close it and the check will run again.");

        if (SteamHostInQuietPeriod(out var quietReason))
            return new PackNeedsResult(diskMissingEffective, false, quietReason);

        try
        {
            IReadOnlyList<ModSteamState> states;
            try
            {
                // A non-null return is an error message, passed back as the reason.
                var steamInitError = WorkshopDownloader.EnsureSteamReadyForWorkshop(allowDedicatedServer);
                if (steamInitError != null)
                    return new PackNeedsResult(diskMissingEffective, false, steamInitError);
                states = await WorkshopDownloader.QueryModSteamStateAsync(info.ModIds, ct, allowDedicatedServer)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Any exception from setup or the query, including cancellation during the query,
                // becomes the reason text alongside the disk gaps.
                return new PackNeedsResult(diskMissingEffective, false, ex.Message);
            }
            // An empty list or all-Unknown states means Steam gave nothing usable, so only disk
            // gaps are returned.
            if (states.Count((s) => s.Freshness != ModSteamFreshness.Unknown) == 0)
                return new PackNeedsResult(diskMissingEffective, false, "Steam returned no Workshop status for this pack. Try again with Steam open.");

            // Keep pack sidebar gaps even when names were not resolved in this pass.
            var merged = diskMissingEffective.ToDictionary(m => m.Id, m => m.Name);
            foreach (var s in states)
            {
                ct.ThrowIfCancellationRequested();
                if (s.Freshness == ModSteamFreshness.Unknown)
                    continue;
                var readyOnDisk = _service.WorkshopModReadyOnDisk(s.Id);
                var acfStale = _service.WorkshopModAcfStale(s.Id);
                var behindRemote = _service.WorkshopLocalBehindRemote(s.Id, s.RemoteUpdatedUtc, s.RemoteSizeBytes);
                // A mod needs work if Steam flags an update, it is downloading, its local .acf is
                // stale, the local copy is behind the remote time or size, or freshness is
                // Outdated or Missing.
                var needsUpdate = s.NeedsUpdate || s.IsDownloading || acfStale || behindRemote
                    || s.Freshness is ModSteamFreshness.Outdated or ModSteamFreshness.Missing;
                // A mod is skipped only when it is fully current, meaning no update is needed, it
                // is ready on disk and it is installed, or when it is already listed.
                if ((!needsUpdate && readyOnDisk && s.IsInstalled) || merged.ContainsKey(s.Id))
                    continue;
                if (respectRedownloadBlock && _settings.IsWorkshopRedownloadBlocked(s.Id))
                    continue;
                // Display name falls back from the Steam title to the mod-list name, then to the
                // numeric id as text.
                var name = !string.IsNullOrWhiteSpace(s.Title)
                    ? s.Title
                    : info.ModNames.TryGetValue(s.Id, out var n) && !string.IsNullOrWhiteSpace(n)
                        ? n
                        : s.Id.ToString();
                merged[s.Id] = name;
            }

            // Mods on disk whose .acf predates the Workshop revision are added as well.
            foreach (var mod in info.ModIds)
            {
                ct.ThrowIfCancellationRequested();
                if (merged.ContainsKey(mod)) continue;
                var stale = _service.WorkshopModAcfStale(mod);
                if (!stale) continue;
                if (respectRedownloadBlock && _settings.IsWorkshopRedownloadBlocked(mod)) continue;
                var name = info.ModNames.TryGetValue(mod, out var nm) && !string.IsNullOrWhiteSpace(nm)
                    ? nm
                    : mod.ToString();
                merged[mod] = name;
            }

            // Sorting by name case-insensitively gives a stable display order.
            var needs = merged
                .Select(kv => (kv.Key, kv.Value))
                .OrderBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new PackNeedsResult(needs, true, null);
        }
        finally
        {
            // Runs on every exit from the try, including error returns and cancellation. The early
            // returns above it never open a Steam session here.
            ReleaseDayZSteamSessionUnlessDownloading();
        }
    }

    /// <summary>
    /// Decides whether a join may go ahead, asking the user when the trust check reports a risk.
    /// </summary>
    private async Task<(JoinTrustDecision Decision, JoinTrustResult Trust)> GateJoinTrustAsync(ActiveServerEntry entry)
    {
        // The default no-risk result uses the entry's own address and is returned when the gate is
        // skipped.
        var trust = new JoinTrustResult
        {
            Risk = JoinTrustRisk.None,
            ConnectIp = entry.Ip,
            ConnectPort = entry.Port
        };

        if (JoinTrustEvaluator.SkipTrustGate(entry))
            return (JoinTrustDecision.Proceed, trust);

        var info = _service.ResolveModList(entry) ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
        // A positive cached game port is used to connect; otherwise the entry port is used. The
        // query port is always the entry port.
        var connectPort = info?.GamePort is > 0 ? info.GamePort.Value : entry.Port;
        var queryPort = entry.Port;
        var cachePlayers = info?.Players;
        var key = $"{entry.Ip}:{entry.Port}";

        string? liveHostname = null;
        int? livePlayers = null;
        var liveQueryAttempted = false;
        var liveAnswered = false;

        // Live data is reused only if the key has both a cached tuple and an answered mark;
        // otherwise a fresh query runs. Either way the query counts as attempted.
        if (_liveQuery.TryGetValue(key, out var cached) && _liveAnsweredKeys.Contains(key))
        {
            liveHostname = cached.Hostname;
            livePlayers = cached.Players;
            liveQueryAttempted = true;
            liveAnswered = true;
        }
        else
        {
            liveQueryAttempted = true;
            SourceInfo? liveInfo = null;
            try
            {
                // The query port is tried first. If there is no answer and the game port differs,
                // the game port is tried. Exceptions count as no answer.
                liveInfo = await SourceQuery.QueryInfoAsync(entry.Ip, queryPort).ConfigureAwait(true);
                if (liveInfo == null && connectPort != queryPort)
                    liveInfo = await SourceQuery.QueryInfoAsync(entry.Ip, connectPort).ConfigureAwait(true);
            }
            catch { }

            if (liveInfo is { } s)
            {
                liveAnswered = true;
                liveHostname = s.Name;
                livePlayers = s.Players;
                // Null map or name are stored as empty strings. Marking the key answered lets
                // later gates skip the network.
                _liveQuery[key] = (s.Players, s.MaxPlayers, s.PingMs, s.PasswordRequired, s.Map ?? "", s.Name ?? "");
                _liveAnsweredKeys.Add(key);
            }
        }

        string? listNameOverride = null;
        // Direct-connect entries pass their address as listNameOverride. Other sources pass null.
        if (entry.Source.Contains("direct-connect", StringComparison.OrdinalIgnoreCase))
            listNameOverride = $"{entry.Ip}:{entry.Port}";

        trust = JoinTrustEvaluator.Evaluate(
            entry,
            connectPort,
            queryPort: queryPort,
            liveHostname: liveHostname,
            livePlayers: livePlayers,
            cachePlayers: cachePlayers,
            liveQueryAttempted: liveQueryAttempted,
            liveAnswered: liveAnswered,
            listNameOverride: listNameOverride);

        // No risk means the join proceeds with no prompt.
        if (!trust.HasRisk)
            return (JoinTrustDecision.Proceed, trust);

        var name = FriendlyName(entry);
        var body = JoinTrustEvaluator.FormatConfirmBody(trust, name);
        // Cancel is the default button here. Any answer other than the two named buttons, null
        // included, ends as Cancel.
        var choice = AskCentered(
            "Join check",
            body,
            new[] { "Join", "Cancel", "Stuck on one server?" },
            owner: null,
            defaultButton: "Cancel");

        if (string.Equals(choice, "Join", StringComparison.OrdinalIgnoreCase))
            return (JoinTrustDecision.Proceed, trust);
        if (string.Equals(choice, "Stuck on one server?", StringComparison.OrdinalIgnoreCase))
            return (JoinTrustDecision.StuckCoach, trust);

        return (JoinTrustDecision.Cancel, trust);
    }

    private async Task<bool> PassJoinTrustGateAsync(ActiveServerEntry entry)
    {
        // Only the decision is used here; the trust details are discarded.
        var gate = (await GateJoinTrustAsync(entry).ConfigureAwait(true)).Decision;
        if (gate == JoinTrustDecision.StuckCoach)
        {
            // The helper starts without being awaited, and this join stops.
            _ = ShowStuckOnOneServerCoachAsync();
            return false;
        }
        if (gate != JoinTrustDecision.Proceed)
            return false;

        // A join that passes the trust gate still faces the unusual-mod-name check.
        return ConfirmPackRiskIfNeeded(entry, null);
    }

    private bool ConfirmPackRiskIfNeeded(
        ActiveServerEntry entry,
        IReadOnlyList<(ulong Id, string Name)>? extraNeeds)
    {
        // Same resolver as the row stats and the pull.
        var info = _service.ResolveModList(entry) ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
        var ids = new List<ulong>();
        var names = new Dictionary<ulong, string>();

        // Ids come from the resolved list when it is known and non-empty, otherwise from the
        // entry's cached ids. Names are copied alongside.
        if (info is { ModListKnown: true, ModIds.Count: > 0 })
        {
            ids.AddRange(info.ModIds);
            foreach (var kv in info.ModNames)
                names[kv.Key] = kv.Value;
        }
        else if ((entry.CachedModIds?.Count ?? 0) > 0)
        {
            ids.AddRange(entry.CachedModIds!);
            if (entry.CachedModNames is { Count: > 0 })
                foreach (var kv in entry.CachedModNames)
                    names[kv.Key] = kv.Value;
        }

        // Extra needs are appended, and a non-blank label replaces any name already held for that
        // id.
        if (extraNeeds is { Count: > 0 })
        {
            foreach (var (id, label) in extraNeeds)
            {
                ids.Add(id);
                if (!string.IsNullOrWhiteSpace(label))
                    names[id] = label;
            }
        }

        var hits = PackRiskWarn.ListSuspicious(ids, names);
        // With no suspicious titles, the join continues without a prompt.
        if (hits.Count == 0)
            return true;

        var msg =
            "This pack includes Workshop titles that sometimes show up on trap / redirect " +
            "networks (e.g. DayZServMod*). That is not proof this server will hijack later joins.\n\n" +
            PackRiskWarn.FormatHits(hits) +
            "\n\nServer: " + FriendlyName(entry) + "\n" +
            $"{entry.Ip}:{entry.Port}\n\n" +
            "Continue anyway is fine if you trust the host.\n" +
            "Only use Stuck on one server? if every join already lands on the wrong host.";

        // Unlike the trust dialog, this one defaults to continuing.
        var choice = AskCentered(
            "Unusual mod names",
            msg,
            new[] { "Continue anyway", "Stuck on one server?", "Cancel" },
            owner: null,
            defaultButton: "Continue anyway");

        if (string.Equals(choice, "Continue anyway", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(choice, "Stuck on one server?", StringComparison.OrdinalIgnoreCase))
        {
            _ = ShowStuckOnOneServerCoachAsync();
            return false;
        }

        // Cancel or any unrecognised answer blocks the join.
        return false;
    }

    private static void AppendDownloadWatchLog(string line)
    {
        try
        {
            // Lines go to download-watch.log under the local application data folder with a
            // time-only stamp. Any failure, such as a missing folder, is swallowed so logging
            // never disturbs the caller.
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DayZHygiene");
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "download-watch.log"),
                DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine);
        }
        catch { }
    }
}
