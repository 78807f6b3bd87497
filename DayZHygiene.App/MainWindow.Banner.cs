/*
 * Handles the main window's status banner, saved window bounds, mod reclassification and nudging
 * of workshop downloads. Reclassify builds a set of workshop ids to protect and passes it to the
 * service refresh. It then rebuilds the mod rows, seeds their freshness from disk and refreshes
 * the banner, views and settings pane. The banner reads shared state: the download jobs list
 * `_dlJobs`, the primary tracker `_dlTracker`, the last classify result and `_playingBannerLabel`.
 * TickPlayPresence watches the game processes and drives the playing banner and the Steam quiet
 * period. PushSteamDownloadsAsync uses an interlocked flag so only one Steam nudge runs at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using DayZHygiene.Core;
using System.Windows.Media;
using Microsoft.Win32;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stores bounds that can be restored later rather than the live size whenever possible, then
    /// saves column widths and the right workspace width before writing settings once.
    /// </summary>
    private void PersistWindowBounds()
    {
        try
        {
            if (_arcadeMonitor)
            {
                // While `_arcadeMonitor` is set, the live window geometry is not used; the
                // `_arcadePrev*` values captured earlier are saved instead, so a later launch
                // restores that earlier state.
                _settings.WindowMaximized = _arcadePrevState == WindowState.Maximized;
                _settings.WindowWidth = _arcadePrevWidth;
                _settings.WindowHeight = _arcadePrevHeight;
                _settings.WindowLeft = _arcadePrevLeft;
                _settings.WindowTop = _arcadePrevTop;
            }
            else if (WindowState == WindowState.Maximized)
            {
                _settings.WindowMaximized = true;
                // When maximized, Width/Height/Left/Top describe the maximized frame, so
                // RestoreBounds is used to keep the normal-size rectangle the window returns to.
                var rb = RestoreBounds;
                _settings.WindowWidth = rb.Width;
                _settings.WindowHeight = rb.Height;
                _settings.WindowLeft = rb.Left;
                _settings.WindowTop = rb.Top;
            }
            else if (WindowState == WindowState.Normal)
            {
                // A minimized window matches neither branch, so its bounds stay as last saved
                // while the maximized flag is left unchanged.
                _settings.WindowMaximized = false;
                _settings.WindowWidth = Width;
                _settings.WindowHeight = Height;
                _settings.WindowLeft = Left;
                _settings.WindowTop = Top;
            }

            PersistServerListColumnWidths();
            PersistModListColumnWidths();
            PersistRightWorkspaceWidth();
            // Any exception from this save or from the persist helpers above is swallowed, so
            // settings may be left partly updated in memory.
            _settings.Save();
        }
        catch
        {
            // first launch etc.
        }
    }

    /// <summary>
    /// The test is inclusive on every edge. With a virtual screen at left -1920 and width 3840,
    /// right is 1920, so the point (1920, 0) counts as on screen.
    /// </summary>
    private static bool IsPointOnVirtualScreen(double x, double y)
    {
        var left = SystemParameters.VirtualScreenLeft;
        var top = SystemParameters.VirtualScreenTop;
        var right = left + SystemParameters.VirtualScreenWidth;
        var bottom = top + SystemParameters.VirtualScreenHeight;
        return x >= left && x <= right && y >= top && y <= bottom;
    }

    private static string? FindPinsJson()
    {
        // Candidates are checked in order: next to the executable first, then five directories up,
        // then a fixed absolute location.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "data", "pins.json"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "data", "pins.json")),
            @"D:\Game projects\Dayz\DayZHygiene\data\pins.json",
        };
        // Returns the first candidate that exists, or null when none of them do.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Produces one line such as "Client: … · Workshop: (missing) · DZSA: …", with warnings joined
    /// by " | " appended as a fourth part only when there are any.
    /// </summary>
    private string BuildPathSummary()
    {
        var p = _service.Paths;
        var lines = new List<string>
        {
            "Client: " + (p.DayZClient ?? "(missing)"),
            "Workshop: " + (p.WorkshopContent ?? "(missing)"),
            "DZSA: " + (p.DzsaDocuments ?? "(missing)"),
        };
        if (p.Warnings.Count > 0)
            lines.Add("Warnings: " + string.Join(" | ", p.Warnings));
        return string.Join("  ·  ", lines);
    }

    private void FillSettingsPaths()
    {
        var p = _service.Paths;
        SettingsPlayerName.Text = _settings.PlayerName ?? "";
        SettingsDayZPath.Text = p.DayZClient ?? "(missing)";
        SettingsWorkshopPath.Text = p.WorkshopContent ?? "(missing)";
        SettingsDzsaPath.Text = p.DzsaDocuments ?? "(missing)";
        SettingsBohemiaPath.Text = p.BohemiaFavourites ?? "(missing)";
        SettingsPathWarnings.Text = p.Warnings.Count == 0
            ? ""
            : "Warnings: " + string.Join(" | ", p.Warnings);
        // Pinned names are de-duplicated and sorted so the summary is stable when several rows
        // share a name.
        var pinned = _allMods.Where(m => m.Tag == ModTag.Pinned).Select(m => m.Name).Distinct().OrderBy(n => n).ToList();
        // When no pinned rows are loaded but the last classify counted pinned mods, the summary
        // reports the classify count instead of saying none matched, since those rows can be
        // hidden from _allMods.
        if (pinned.Count == 0 && _lastClassify is { PinnedCount: > 0 })
            SettingsPinnedSummary.Text = $"{_lastClassify.PinnedCount} always-keep mod(s) on disk (enable show to list them).";
        else if (pinned.Count == 0)
            SettingsPinnedSummary.Text = "No always-keep mods matched on disk right now.";
        else
            SettingsPinnedSummary.Text = $"{pinned.Count} on disk: " + string.Join(", ", pinned);
    }

    /// <summary>
    /// Builds the protect set before calling Refresh, so ids from active downloads, owner server
    /// folders and dev builder profiles are passed in through protectIds.
    /// </summary>
    private void Reclassify()
    {
        // Pass mods currently downloading so they never land in Unused during the window where Steam
        // has written to the workshop folder but Downloading has not flipped back to false yet.
        var protect = InProgressDownloadIds();
        foreach (var id in ServerSideWorkshopIdsOnThisPc())
            protect.Add(id);
        foreach (var id in OwnerClientFacingWorkshopIdsOnThisPc())
            protect.Add(id);
        // Catalog tool ids are included only while the dev builder is shown.
        foreach (var id in DevBuilder.WorkshopIdsReferenced(_settings.DevBuilderProfiles,
                     includeCatalogTools: _settings.ShowDevBuilder))
            protect.Add(id);
        // preloadDetails is requested so the rows built below have their details loaded.
        _lastClassify = _service.Refresh(preloadDetails: true, protectIds: protect);
        // Rows are rebuilt from scratch, so any per-row state the ModRow constructor does not
        // carry over from the model is reset here.
        _allMods.Clear();
        foreach (var m in _lastClassify.Mods)
            _allMods.Add(new ModRow(m));
        // Disk says "downloaded?" only — never assume a fully current build without a fresh Steam compare.
        SeedDiskModFreshness(_allMods);
        // Banner, view, selection text and pane chrome are refreshed only after freshness is
        // seeded, so they read the seeded statuses.
        ApplyBannerStatus();
        ApplyModView();
        UpdateSelectionText();
        UpdatePaneChrome();
        if (_settingsOpen)
            FillSettingsPaths();
    }

    /// <summary>
    /// Starts from ListServerFolders and adds each configured owner folder that exists, normalised
    /// to a full path. It skips any path already present, comparing case-insensitively.
    /// </summary>
    private List<string> OwnerServerFolderRoots()
    {
        var roots = ListServerFolders();
        // Creates the dictionary on first use so the loop below never sees null.
        _settings.OwnerServerFolders ??= new(StringComparer.OrdinalIgnoreCase);
        foreach (var path in _settings.OwnerServerFolders.Values)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                continue;
            var full = Path.GetFullPath(path);
            if (roots.Any(r => r.Equals(full, StringComparison.OrdinalIgnoreCase)))
                continue;
            roots.Add(full);
        }
        return roots;
    }

    private HashSet<ulong> ServerSideWorkshopIdsOnThisPc()
        => ServerFolderMods.ServerSideWorkshopIds(OwnerServerFolderRoots());

    private HashSet<ulong> OwnerClientFacingWorkshopIdsOnThisPc()
        => ServerFolderMods.ClientFacingWorkshopIds(OwnerServerFolderRoots());

    private void SeedDiskModFreshness(IEnumerable<ModRow> rows)
    {
        foreach (var row in rows)
        {
            // Local builds, server-side mods and rows already marked as just updated are left
            // alone, so a fresh Steam result is not overwritten by the weaker disk check.
            if (row.IsLocalBuild || row.IsServerSide || row.JustUpdatedFlash || row.UpdateStatus == ModSteamFreshness.Updated)
                continue;
            // A mod that is not ready on disk, has zero or negative size and whose status is
            // Unknown or Outdated is marked Outdated. Other statuses are left as
            // they are.
            if (!_service.WorkshopModReadyOnDisk(row.Id))
            {
                if (row.Model.SizeBytes <= 0 && row.UpdateStatus is ModSteamFreshness.Unknown or ModSteamFreshness.Outdated)
                    row.UpdateStatus = ModSteamFreshness.Outdated;
                continue;
            }

            // When the ACF check reports stale (Steam has an update pending), the row is set to
            // Outdated, and this overrides whatever status it had.
            if (_service.WorkshopModAcfStale(row.Id))
            {
                row.UpdateStatus = ModSteamFreshness.Outdated;
                continue;
            }

            // Only Unknown becomes Downloaded, so an existing Outdated or UpToDate status
            // survives a reclassify.
            if (row.UpdateStatus == ModSteamFreshness.Unknown)
                row.UpdateStatus = ModSteamFreshness.Downloaded;
        }
    }

    /// <summary>Workshop ids Steam is still pulling — skip Unused / local move during this session.</summary>
    private HashSet<ulong> InProgressDownloadIds() =>
        _dlJobs
            .Where(j => !j.Tracker.AllDone)
            .SelectMany(j => j.Tracker.Mods)
            .Where(m => m.Stage != ModDlStage.Done)
            .Select(m => m.Id)
            .ToHashSet();

    private bool IsWatchingServer(ActiveServerEntry entry) =>
        _dlJobs.Any(j => j.Tracker.Server.Ip.Equals(entry.Ip, StringComparison.OrdinalIgnoreCase) &&
                         j.Tracker.Server.Port == entry.Port);

    private bool HasDownloadRole(DownloadJobKind kind) => _dlJobs.Any(j => j.Kind == kind);

    /// <summary>
    /// Falls back to the first job of any kind when every job is done or held for join; the tracker
    /// is null when there are no jobs.
    /// </summary>
    private void SyncPrimaryTracker()
    {
        // Prefer an active join job — not placeholder completed tabs after "Joined game".
        _dlTracker = _dlJobs.FirstOrDefault(j => !j.Tracker.AllDone && !j.HoldForJoin)?.Tracker
                     ?? _dlJobs.FirstOrDefault()?.Tracker;
    }

    /// <summary>Human-readable downloads label (uses cached map when available).</summary>
    private string DownloadWatchLabel(int maxLen = 48)
    {
        // With several jobs a count label is used, so no single server name is shown.
        if (_dlJobs.Count > 1)
            return $"{_dlJobs.Count} downloads";
        if (_dlTracker == null)
            return "Server";

        var name = FriendlyName(_dlTracker.Server);
        var map = ResolveWatchMap();
        // The map is appended only when it is not already part of the friendly name, avoiding
        // labels like "X Chernarus · Chernarus".
        if (!string.IsNullOrWhiteSpace(map) && name.IndexOf(map!, StringComparison.OrdinalIgnoreCase) < 0)
            name = name + " · " + map;
        return SoftTruncateDownloadLabel(name, maxLen);
    }

    /// <summary>
    /// Only the cached server entry is consulted; a missing cache, entry or blank map yields null.
    /// </summary>
    private string? ResolveWatchMap()
    {
        if (_dlTracker == null)
            return null;
        var cached = _service.Cache?.Resolve(_dlTracker.Server.Ip, _dlTracker.Server.Port);
        var fromCache = cached?.Map?.Trim();
        if (!string.IsNullOrWhiteSpace(fromCache))
            return fromCache;
        return null;
    }

    /// <summary>
    /// Cuts at the last '|', '·' or space in the first max characters when it falls in the second
    /// half. Example with max 48: a separator at index 30 (≥ 24) gives slice[..30] trimmed plus
    /// "…". A last separator at index 10 leaves the hard 48-char cut, trimmed, plus "…". The result
    /// can be one character longer than max.
    /// </summary>
    private static string SoftTruncateDownloadLabel(string name, int max)
    {
        if (name.Length <= max)
            return name;

        var slice = name[..max];
        var pipe = slice.LastIndexOf('|');
        var dot = slice.LastIndexOf('·');
        var space = slice.LastIndexOf(' ');
        var idx = Math.Max(pipe, Math.Max(dot, space));
        if (idx >= max / 2)
            return slice[..idx].TrimEnd(' ', '·', '|') + "…";
        return slice.TrimEnd() + "…";
    }

    private void ApplyBannerStatus()
    {
        // Any job, including finished or held ones, keeps the banner in download mode so the user
        // can still open the tracker.
        if (IsDownloadSessionActive || _dlJobs.Count > 0)
        {
            var active = _dlJobs.Count(j => !j.Tracker.AllDone && !j.HoldForJoin);
            if (_dlJobs.Count > 1)
                BannerText.Content = active > 0 ? $"{active} downloads" : "Downloads finishing…";
            else if (active > 0)
                BannerText.Content = DownloadWatchLabel() + " is downloading…";
            else
            {
                // With nothing actively downloading, the headline is picked by matching keywords
                // in the current sub-text, so it follows whatever stage message was written there
                // last.
                var sub = BannerSubText.Text ?? "";
                if (sub.Contains("Safety scan", StringComparison.OrdinalIgnoreCase) ||
                    sub.Contains("Defender", StringComparison.OrdinalIgnoreCase))
                    BannerText.Content = DownloadWatchLabel() + " — safety scan…";
                else if (sub.Contains("joining", StringComparison.OrdinalIgnoreCase) ||
                         sub.Contains("Starting DayZ", StringComparison.OrdinalIgnoreCase) ||
                         sub.Contains("loading", StringComparison.OrdinalIgnoreCase))
                    BannerText.Content = DownloadWatchLabel() + " — loading game…";
                else
                    BannerText.Content = DownloadWatchLabel() + " — finishing…";
            }

            BannerText.IsEnabled = true;
            BannerText.Cursor = Cursors.Hand;
            BannerText.ToolTip = "Open download progress";
            // The tracker summary is written only when the tracker pane is closed and the sub-text
            // is empty, so stage messages already shown are not replaced.
            if (!_dlTrackerUiOpen && _dlTracker != null && string.IsNullOrWhiteSpace(BannerSubText.Text))
                BannerSubText.Text = _dlTracker.Summary + " · click to open tracker";
            return;
        }

        BannerText.ToolTip = "Open Unused mods — no Active server needed";

        if (_lastClassify == null)
        {
            BannerText.Content = "Looking at your mods…";
            return;
        }

        // The headline is written before the early returns below, so the unused count stays
        // current even while the sub-text is kept for busy or playing states.
        var unusedGb = FormatGb(_lastClassify.UnusedBytes);
        BannerText.Content = _lastClassify.UnusedCount > 0
            ? $"{unusedGb} unused ({_lastClassify.UnusedCount} mods)"
            : "No unused mods";

        if (ProcessLock.IsDayZClientRunning())
            ReleaseDayZSteamSessionUnlessDownloading();

        // While an app operation or play watch is running, the sub-text belongs to that operation
        // and is not overwritten.
        if (_appBusyDepth > 0)
            return;

        if (_playWatchCts != null)
            return;

        // A remembered playing label is shown again only while the game process is actually
        // running; otherwise it is dropped below.
        if (!string.IsNullOrWhiteSpace(_playingBannerLabel) && ProcessLock.IsDayZGameProcessRunning())
        {
            ShowPlayingBanner(_playingBannerLabel);
            return;
        }

        _playingBannerLabel = null;
        BannerSubText.Foreground = (Brush)FindResource("MutedBrush");
        BannerSubText.Text = $"{_lastClassify.UnusedCount} unused · {_lastClassify.UniqueCount} unique · {_lastClassify.SharedCount} shared" +
                             (_settings.ShowAlwaysKeep ? $" · {_lastClassify.PinnedCount} always-keep" : "");
    }

    /// <summary>DayZ actually running — HUB stays open, Steam session released, banner only.</summary>
    private void ShowPlayingBanner(string serverLabel)
    {
        // Releasing the Steam session goes first, and the client-running flag is set so
        // TickPlayPresence can detect the later exit.
        ReleaseDayZSteamSessionUnlessDownloading();
        _playingBannerLabel = serverLabel;
        _dayZClientWasRunning = true;
        BannerSubText.Foreground = (Brush)FindResource("ModUpToDateBrush");
        BannerSubText.Text = "✓ Playing on " + serverLabel;
        SyncOwnerPlayButtonFade();
    }

    private void ClearPlayingBanner()
    {
        // Only resets the sub-text when it currently shows a playing or loading line, so unrelated
        // messages such as download status survive.
        var hadBannerLine = !string.IsNullOrWhiteSpace(_playingBannerLabel)
                            || (BannerSubText.Text?.StartsWith("✓ Playing on", StringComparison.Ordinal) ?? false)
                            || (BannerSubText.Text?.StartsWith("Loading into ", StringComparison.Ordinal) ?? false);

        _playingBannerLabel = null;
        if (!hadBannerLine)
            return;

        BannerSubText.Foreground = (Brush)FindResource("MutedBrush");
        if (_lastClassify != null)
        {
            BannerSubText.Text = $"{_lastClassify.UnusedCount} unused · {_lastClassify.UniqueCount} unique · {_lastClassify.SharedCount} shared" +
                                 (_settings.ShowAlwaysKeep ? $" · {_lastClassify.PinnedCount} always-keep" : "");
        }
        else
            BannerSubText.Text = "";

        // On the desk tab, the favourites status line is cleared only when it carries the same
        // playing or loading text, and then the desk is refreshed.
        if (IsDeskTab)
        {
            var deskLine = FavDeskStatus.Text ?? "";
            if (deskLine.StartsWith("Playing on", StringComparison.Ordinal) ||
                deskLine.StartsWith("Loading into ", StringComparison.Ordinal))
                FavDeskStatus.Text = "";
            UpdateFavouriteDesk();
        }

        SyncOwnerPlayButtonFade();
    }

    private void TickPlayPresence()
    {
        var clientRunning = ProcessLock.IsDayZClientRunning();
        var gameRunning = ProcessLock.IsDayZGameProcessRunning();

        // Runs on the transition from running to stopped: it shuts down the Steam session and
        // starts a 90-second quiet period read by SteamHostInQuietPeriod.
        if (_dayZClientWasRunning && !clientRunning)
        {
            _dayZClientWasRunning = false;
            _steamHostQuietUntilUtc = DateTime.UtcNow.AddSeconds(90);
            WorkshopDownloader.ShutdownSteamSession();
            ClearPlayingBanner();
            SyncOwnerPlayButtonFade();
            return;
        }

        if (clientRunning)
            _dayZClientWasRunning = true;

        // The game process can exit while the client check still passes, so the playing banner is
        // cleared separately.
        if (!string.IsNullOrWhiteSpace(_playingBannerLabel) && !gameRunning)
            ClearPlayingBanner();

        SyncOwnerPlayButtonFade();
    }

    /// <summary>
    /// Example: 37.2 seconds left gives Ceiling 38 and the reason "Waiting 38s after DayZ exit…".
    /// At or after the deadline, reason is null and the result is false.
    /// </summary>
    private bool SteamHostInQuietPeriod(out string? reason)
    {
        var remaining = _steamHostQuietUntilUtc - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            reason = null;
            return false;
        }

        reason = $"Waiting {Math.Ceiling(remaining.TotalSeconds):0}s after DayZ exit so Steam clears Running…";
        return true;
    }

    private void ReleaseDayZSteamSessionUnlessDownloading()
    {
        // A running client takes priority over an active download session: the session is shut
        // down either way in that case.
        if (ProcessLock.IsDayZClientRunning())
        {
            WorkshopDownloader.ShutdownSteamSession();
            return;
        }
        if (IsDownloadSessionActive)
            return;
        WorkshopDownloader.ShutdownSteamSession();
    }

    private async void OpenDownloadTrackerUi()
    {
        if (!IsDownloadSessionActive)
            return;
        FocusDownloadServerInList();
        ShowDownloadPane(true);
        await PushSteamDownloadsAsync(quiet: true);
    }

    private async Task PushSteamDownloadsAsync(bool quiet = false)
    {
        if (!IsDownloadSessionActive || _dlJobs.Count == 0)
            return;
        // Sets the busy flag from 0 to 1 atomically; a second caller sees 1 and leaves. Every
        // early return below resets it to 0, since the finally block covers only the try.
        if (Interlocked.CompareExchange(ref _dlSteamNudgeBusy, 1, 0) != 0)
            return;
        if (SteamHostClient.IsHostRunning())
        {
            Interlocked.Exchange(ref _dlSteamNudgeBusy, 0);
            return;
        }

        // Collects distinct unfinished mod ids across all jobs, leaving out ids whose redownload
        // is blocked in settings.
        var ids = _dlJobs
            .SelectMany(j => j.Tracker.Mods)
            .Where(m => m.Stage != ModDlStage.Done)
            .Select(m => m.Id)
            .Distinct()
            .Where(id => !_settings.IsWorkshopRedownloadBlocked(id))
            .ToList();
        if (ids.Count == 0)
        {
            Interlocked.Exchange(ref _dlSteamNudgeBusy, 0);
            return;
        }

        if (!WorkshopDownloader.IsSteamRunning())
        {
            BannerSubText.Text = "Steam is not running — open Steam to continue this download.";
            Interlocked.Exchange(ref _dlSteamNudgeBusy, 0);
            return;
        }

        try
        {
            var result = await WorkshopDownloader.StartDownloadsAsync(ids, false, null, false);
            // The Steam downloads page is opened whether or not the start aborted.
            TryOpenSteamUri("steam://open/downloads");
            if (result.Aborted)
            {
                BannerSubText.Text = result.Message;
                if (!quiet)
                    Alert("Continue download", result.Message);
            }
            else
            {
                // Appends the join-or-download-only intent, and the last three log entries go to
                // the diagnostics line.
                BannerSubText.Text = result.Message + (_dlJoinWhenDone ? " · will join when done" : " · download only");
                if (result.Log.Count > 0)
                    DownloadDiagText.Text = string.Join(" · ", result.Log.TakeLast(3));
            }
        }
        catch (Exception ex)
        {
            BannerSubText.Text = "Could not nudge Steam downloads.\n" + ex.Message;
            if (!quiet)
                Alert("Continue download", ex.Message);
        }
        finally { Interlocked.Exchange(ref _dlSteamNudgeBusy, 0); }
    }

    private void FocusDownloadServerInList()
    {
        if (_dlTracker == null)
            return;
        // Off the desk tab, the list is switched to favourites and reloaded before searching, so
        // the server row can be found there.
        if (!IsDeskTab)
        {
            _serverTab = ServerListTab.Favourites;
            ReloadServers();
        }

        var row = _servers.FirstOrDefault(r =>
            r.Entry.Ip.Equals(_dlTracker.Server.Ip, StringComparison.OrdinalIgnoreCase) &&
            r.Entry.Port == _dlTracker.Server.Port);
        if (row == null)
            return;
        // Selection handling is suppressed while the row is selected programmatically, so only the
        // list's highlight and scroll change.
        _suppressServerSelection = true;
        ServerList.UnselectAll();
        ServerList.SelectedItem = row;
        _suppressServerSelection = false;
        ServerList.ScrollIntoView(row);
    }
}
