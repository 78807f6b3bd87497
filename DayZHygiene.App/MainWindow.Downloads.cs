/*
 * Moves the wait-game host between the download desk pane and a fullscreen overlay, and can
 * stretch the whole window over its monitor and restore it later. It also runs the periodic
 * download watch tick, which reconciles each tracked mod's stage with disk, polled amounts and
 * Steam state, then refreshes rows, nudges Steam and finishes jobs. The fields _arcadeFreeplay,
 * _arcadeMonitor, _dlTrackerUiOpen, _dlJobs and _settings are shared by these handlers and decide
 * where the host lives. StartWaitGameIfEnabled docks the host and hooks SizeChanged. The collapsed
 * and fullscreen handlers re-parent it, and each path ends by re-sizing the strip through
 * ApplyDownloadListScrollForArcade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DayZHygiene.Core;
using WinForms = System.Windows.Forms;

namespace DayZHygiene.App;

public partial class MainWindow
{
    /// <summary>
    /// Re-sizes first, then picks one case. A running game that is collapsed shows the restore
    /// banner and hides the freeplay overlay. An expanded host in freeplay moves into the overlay.
    /// An expanded, unparented host in download mode is docked back into the desk pane.
    /// </summary>
    private void WaitGameHost_CollapsedChanged(bool collapsed)
    {
        ApplyDownloadListScrollForArcade();
        if (collapsed && WaitGameHost.IsRunning)
        {
            if (_arcadeFreeplay)
                ArcadeFullscreenOverlay.Visibility = Visibility.Collapsed;

            ShowArcadeRestoreBanner();
            return;
        }

        HideArcadeRestoreBanner();
        if (_arcadeFreeplay && !collapsed)
        {
            // An element can have only one parent panel, so it is removed from its current one
            // before being added. Clear also drops anything else the overlay host held.
            if (!ReferenceEquals(WaitGameHost.Parent, ArcadeFullscreenHost))
            {
                if (WaitGameHost.Parent is Panel pp)
                    pp.Children.Remove(WaitGameHost);

                ArcadeFullscreenHost.Children.Clear();
                ArcadeFullscreenHost.Children.Add(WaitGameHost);
            }

            WaitGameHost.Visibility = Visibility.Visible;
            ArcadeFullscreenOverlay.Visibility = Visibility.Visible;
            // Freeplay already fills the overlay, so the host is told not to offer fullscreen.
            WaitGameHost.SetFullscreenOffer(false);
            return;
        }

        // Re-docks only when the host has no parent at all. If it is still inside the desk pane,
        // nothing moves.
        if (!_arcadeFreeplay &&
            !collapsed &&
            _dlTrackerUiOpen &&
            WaitGameHost.Parent == null &&
            DownloadDeskPane.Visibility == Visibility.Visible)
        {
            // Index 0 keeps the host out of the last-child slot, which a DockPanel stretches by
            // default. Dock.Bottom pins it under the list.
            DockPanel.SetDock(WaitGameHost, Dock.Bottom);
            DownloadDeskPane.Children.Insert(0, WaitGameHost);
            WaitGameHost.Visibility = Visibility.Visible;
        }
    }

    private void ShowArcadeRestoreBanner()
    {
        // The banner carries the host's score summary, so the score stays visible while the game
        // is collapsed.
        ArcadeRestoreScoreText.Text = WaitGameHost.ScoreSummary;
        ArcadeRestoreBanner.Visibility = Visibility.Visible;
    }

    private void HideArcadeRestoreBanner() =>
        ArcadeRestoreBanner.Visibility = Visibility.Collapsed;

    private void ArcadeRestoreShow_Click(object sender, RoutedEventArgs e) =>
        WaitGameHost.SetCollapsed(false);

    /// <summary>
    /// Sizes the game strip inside the desk pane. When the game is disabled, the host is hidden
    /// unless freeplay owns it. A collapsed host gets a fixed 56-high strip, and a fullscreen host
    /// is left untouched.
    /// </summary>
    private void ApplyDownloadListScrollForArcade()
    {
        if (!_settings.WaitGameEnabled)
        {
            if (!_arcadeFreeplay)
                WaitGameHost.Visibility = Visibility.Collapsed;
            return;
        }

        if (!_dlTrackerUiOpen || WaitGameHost.Visibility != Visibility.Visible)
            return;

        if (WaitGameHost.IsCollapsed || WaitGameHost.IsFullscreen)
        {
            if (!WaitGameHost.IsFullscreen)
                WaitGameHost.FitCompactStrip(56);
            return;
        }

        // Before layout has run, ActualHeight can be 0. The fallback is the right pane minus the
        // header and 16, but at least 200, or 360 when that pane is also unmeasured. For example,
        // a 600 pane with a 100 header gives 484.
        var avail = DownloadDeskPane.ActualHeight;
        if (avail < 80)
            avail = RightJobPane.ActualHeight > 80
                ? Math.Max(200, RightJobPane.ActualHeight - ModsHeaderStack.ActualHeight - 16)
                : 360;

        // The game takes 34% of the height, clamped to 140–280, while the list keeps at least 180.
        // For example, avail 500 gives gameH 170 and leaves 330 for the list. Avail 300 gives 140,
        // which is cut to max(96, 120).
        var gameH = Math.Min(280, Math.Max(140, avail * 0.34));
        const double listMin = 180;
        if (avail - gameH < listMin)
            gameH = Math.Max(96, avail - listMin);

        WaitGameHost.FitCompactStrip(gameH);
    }

    /// <summary>
    /// The host changed and saved settings itself, so they are reloaded from storage and every
    /// toggle is re-synced before the panel and chrome are rebuilt.
    /// </summary>
    private void WaitGameHost_SettingsChanged()
    {
        _settings = HygieneSettings.Load();
        WaitGameEnabledToggle.IsChecked = _settings.WaitGameEnabled;
        WaitGameAutoFullscreenToggle.IsChecked = _settings.WaitGameAutoFullscreen;
        if (ShowDevBuilderToggle != null)
            ShowDevBuilderToggle.IsChecked = _settings.ShowDevBuilder;
        BindWaitGamePanel();
        ApplyDeskChrome();
    }

    /// <summary>
    /// When fullscreen turns on, the window first fills the monitor, then the host moves into the
    /// overlay. When it turns off, the window is restored and the host leaves the overlay. A
    /// collapsed host is then hidden, showing the banner if a game still runs. Otherwise an
    /// unparented host is re-docked. Either way the strip is re-sized at the end.
    /// </summary>
    private void WaitGameHost_FullscreenChanged(bool on)
    {
        if (on)
        {
            EnterArcadeMonitor();
            if (WaitGameHost.Parent is Panel parent)
                parent.Children.Remove(WaitGameHost);

            ArcadeFullscreenHost.Children.Clear();
            ArcadeFullscreenHost.Children.Add(WaitGameHost);
            ArcadeFullscreenOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            LeaveArcadeMonitor();
            ArcadeFullscreenHost.Children.Remove(WaitGameHost);
            ArcadeFullscreenOverlay.Visibility = Visibility.Collapsed;

            if (WaitGameHost.IsCollapsed)
            {
                WaitGameHost.Visibility = Visibility.Collapsed;
                if (WaitGameHost.IsRunning)
                    ShowArcadeRestoreBanner();
            }
            else if (WaitGameHost.Parent == null && DownloadDeskPane.Visibility == Visibility.Visible)
            {
                DockPanel.SetDock(WaitGameHost, Dock.Bottom);
                DownloadDeskPane.Children.Insert(0, WaitGameHost);
                WaitGameHost.Visibility = Visibility.Visible;
            }
        }

        ApplyDownloadListScrollForArcade();
    }

    /// <summary>
    /// The _arcadeMonitor guard keeps a second call from overwriting the saved style and bounds
    /// with the borderless ones. When the window is maximized or minimized, Left/Top/Width/Height
    /// do not describe its normal size, so RestoreBounds is saved instead.
    /// </summary>
    private void EnterArcadeMonitor()
    {
        if (_arcadeMonitor)
            return;

        _arcadePrevStyle = WindowStyle;
        _arcadePrevResize = ResizeMode;
        _arcadePrevState = WindowState;

        if (WindowState == WindowState.Normal)
        {
            _arcadePrevLeft = Left;
            _arcadePrevTop = Top;
            _arcadePrevWidth = Width;
            _arcadePrevHeight = Height;
        }
        else
        {
            var rb = RestoreBounds;
            _arcadePrevLeft = rb.Left;
            _arcadePrevTop = rb.Top;
            _arcadePrevWidth = rb.Width;
            _arcadePrevHeight = rb.Height;
        }

        _arcadeMonitor = true;
        // A maximized window ignores explicit bounds, so the state becomes Normal before the style
        // is stripped and the bounds are set below.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;

        // Screen bounds come in device pixels, and TransformFromDevice converts them to
        // device-independent units. At 150% scaling, a 1920×1080 monitor becomes 1280×720.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        var screen = WinForms.Screen.FromHandle(hwnd).Bounds;
        var source = PresentationSource.FromVisual(this);
        // Without a presentation source, the window stays borderless at its old bounds. The flag
        // remains set, so LeaveArcadeMonitor still restores the saved style.
        if (source?.CompositionTarget == null)
            return;

        var fromDevice = source.CompositionTarget.TransformFromDevice;
        var topLeft = fromDevice.Transform(new Point(screen.Left, screen.Top));
        var bottomRight = fromDevice.Transform(new Point(screen.Right, screen.Bottom));
        Left = topLeft.X;
        Top = topLeft.Y;
        Width = Math.Max(1, bottomRight.X - topLeft.X);
        Height = Math.Max(1, bottomRight.Y - topLeft.Y);
    }

    /// <summary>
    /// Bounds are restored in Normal state so they take effect. The saved state is applied last, so
    /// a window that was maximized maximizes again over the saved restore bounds.
    /// </summary>
    private void LeaveArcadeMonitor()
    {
        if (!_arcadeMonitor)
            return;

        _arcadeMonitor = false;
        WindowState = WindowState.Normal;
        WindowStyle = _arcadePrevStyle;
        ResizeMode = _arcadePrevResize;
        Left = _arcadePrevLeft;
        Top = _arcadePrevTop;
        Width = _arcadePrevWidth;
        Height = _arcadePrevHeight;
        WindowState = _arcadePrevState;
    }

    private void PlayHygieneAim_Click(object sender, RoutedEventArgs e) =>
        OpenHygieneAimFreeplay();

    /// <summary>
    /// Opens freeplay. It closes settings, drops the host's own fullscreen and its offer, and
    /// expands the game, persisting WaitGameCollapsed as false so it stays open. The host then
    /// moves into the overlay.
    /// </summary>
    private void OpenHygieneAimFreeplay()
    {
        if (_settingsOpen)
            CloseSettings(false);

        _arcadeFreeplay = true;
        HideArcadeRestoreBanner();
        if (WaitGameHost.IsFullscreen)
            WaitGameHost.SetFullscreen(false);
        WaitGameHost.SetFullscreenOffer(false);

        if (WaitGameHost.IsCollapsed || _settings.WaitGameCollapsed)
            WaitGameHost.SetCollapsed(false);

        if (_settings.WaitGameCollapsed)
        {
            _settings.WaitGameCollapsed = false;
            _settings.Save();
        }

        BindWaitGamePanel();
        // Put into freeplay range mode before the game is shown and started below.
        WaitGameHost.EnsureFreeplayRangeMode();

        if (!ReferenceEquals(WaitGameHost.Parent, ArcadeFullscreenHost))
        {
            if (WaitGameHost.Parent is Panel pp)
                pp.Children.Remove(WaitGameHost);

            ArcadeFullscreenHost.Children.Clear();
            ArcadeFullscreenHost.Children.Add(WaitGameHost);
        }
        WaitGameHost.Visibility = Visibility.Visible;
        ArcadeFullscreenOverlay.Visibility = Visibility.Visible;

        // A game already running is restarted in freeplay rather than started a second time.
        if (WaitGameHost.IsRunning)
            WaitGameHost.RestartFreeplay();
        else
            WaitGameHost.Start();
    }

    /// <summary>
    /// Starts the game for download tracking. If the tracker is closed, in verify mode or the game
    /// is disabled, it leaves the game alone when freeplay owns it and otherwise stops it.
    /// Otherwise freeplay is cleared and the host is docked and started.
    /// </summary>
    private void StartWaitGameIfEnabled()
    {
        if (!_dlTrackerUiOpen || _dlVerifyMode || !_settings.WaitGameEnabled)
        {
            if (_arcadeFreeplay)
                return;

            if (WaitGameHost.IsFullscreen)
                WaitGameHost.SetFullscreen(false);

            WaitGameHost.Stop();
            return;
        }

        _arcadeFreeplay = false;
        BindWaitGamePanel();
        WaitGameHost.SetFullscreenOffer(true);

        if (WaitGameHost.Parent == null)
        {
            DockPanel.SetDock(WaitGameHost, Dock.Bottom);
            DownloadDeskPane.Children.Insert(0, WaitGameHost);
        }

        // Taken before Start. A game already playing inline is not pushed into auto-fullscreen
        // again when this runs a second time.
        var wasRunning = WaitGameHost.IsVisible && WaitGameHost.IsRunning && !WaitGameHost.IsCollapsed && !WaitGameHost.IsFullscreen;
        WaitGameHost.Start();
        if (!wasRunning && WaitGameHost.WantAutoFullscreen && !WaitGameHost.IsFullscreen)
            WaitGameHost.SetFullscreen(true);

        ApplyDownloadListScrollForArcade();
        // Unsubscribing first keeps exactly one handler, however often this method runs.
        DownloadDeskPane.SizeChanged -= DownloadDeskPane_SizeChanged;
        DownloadDeskPane.SizeChanged += DownloadDeskPane_SizeChanged;
    }

    private void DownloadDeskPane_SizeChanged(object sender, SizeChangedEventArgs e) =>
        ApplyDownloadListScrollForArcade();

    /// <summary>App version without +build hash, e.g. 1.4.0.</summary>
    private static string GetAppVersionShort()
    {
        // The version falls back to "1.0.0" when the attribute is absent. For "1.4.0+abc" it
        // returns "1.4.0". The plus > 0 test returns a string that starts with '+' unchanged.
        var info = typeof(App).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0";
        var plus = info.IndexOf('+');
        return plus > 0 ? info[..plus] : info;
    }

    /// <summary>
    /// With one job, the headline is that tracker's summary plus the watch label. With more, it
    /// counts the jobs neither done nor held. For example, 3 jobs with one done and one held gives
    /// "1 of 3 downloads still going". Diagnostics come from the first unfinished job, or from the
    /// first job.
    /// </summary>
    private void UpdateDownloadSummary()
    {
        if (_dlJobs.Count == 0)
            return;

        foreach (var j in _dlJobs)
            j.Section.Summary = j.HoldForJoin
                ? "Ready — join waits for the other downloads"
                : j.Tracker.Summary;

        var first = _dlJobs.FirstOrDefault(j => !j.Tracker.AllDone) ?? _dlJobs[0];
        DownloadSummaryText.Text = _dlJobs.Count == 1
            ? first.Tracker.Summary + "  ·  " + DownloadWatchLabel(56)
            : $"{_dlJobs.Count(j => !j.Tracker.AllDone && !j.HoldForJoin)} of {_dlJobs.Count} downloads still going";

        DownloadDiagText.Text = first.Tracker.LastDiag +
                                (first.Tracker.LogPath != null ? "\nLog: " + first.Tracker.LogPath : "");
    }

    /// <summary>Steam still holds staging files for the mod, or its manifest is behind the latest one.</summary>
    private bool UpdateNotYetApplied(ulong id) =>
        _service.WorkshopDownloadStagingPresent(id) || _service.WorkshopModAcfStale(id);

    /// <summary>
    /// Runs once per timer tick. It stops the timer when no jobs remain, advances each tracker,
    /// then runs the disk pass, the poll pass and the verify-mode pass in that order, so each later
    /// pass can override the earlier ones.
    /// </summary>
    private void TickDownloadWatch()
    {
        if (_dlJobs.Count == 0)
        {
            _downloadTimer.Stop();
            return;
        }

        foreach (var job in _dlJobs)
            job.Tracker.Tick();

        // A mod tracked by several jobs appears several times here, which is why the poll below
        // asks for distinct ids.
        var allMods = _dlJobs.SelectMany(j => j.Tracker.Mods).ToList();
        // Disk state overrides the tracker in both directions. A Done mod whose files are not
        // ready drops back to Growing if staging files exist, else to NearlyThere. A mod ready
        // on disk is promoted to Done only after at least one stable tick, and not while Steam
        // has yet to apply an update to it.
        foreach (var m in allMods)
        {
            var diskOk = _service.WorkshopModReadyOnDisk(m.Id);
            if (m.Stage == ModDlStage.Done && !diskOk)
                m.Stage = _service.WorkshopDownloadStagingPresent(m.Id) ? ModDlStage.Growing : ModDlStage.NearlyThere;
            else if (diskOk && m.StableTicks >= 1 && m.Stage is ModDlStage.Appeared or ModDlStage.Growing or ModDlStage.NearlyThere
                     && !UpdateNotYetApplied(m.Id))
            {
                m.Stage = ModDlStage.Done;
                m.EverGrew = true;
            }
        }

        // Polled fractions refine the stage. Bands are: above 0.85 means NearlyThere when the files
        // are on disk, else Growing. Above 0.02 means Growing, and above 0 means Appeared.
        // A mod never seen in the log can only move from Waiting to Appeared. Failures are
        // ignored so a tick never aborts.
        try
        {
            // This pass can override the disk pass, even moving a Done mod back. For example, f =
            // 1 with files on disk while Steam still holds staging files is not Done; a logged mod
            // becomes NearlyThere.
            var frac = WorkshopDownloader.PollDownloadAmounts(allMods.Select(m => m.Id).Distinct());
            foreach (var m in allMods)
            {
                if (!frac.TryGetValue(m.Id, out var f))
                    continue;
                var fromLog = m.Bytes > 0 || !string.IsNullOrEmpty(m.FoundIn);
                var diskOk = _service.WorkshopModReadyOnDisk(m.Id);
                if (f >= 1f && diskOk && !UpdateNotYetApplied(m.Id))
                {
                    m.Stage = ModDlStage.Done;
                    m.EverGrew = true;
                }
                else if (fromLog && f > 0.85f)
                    m.Stage = diskOk ? ModDlStage.NearlyThere : ModDlStage.Growing;
                else if (fromLog && f > 0.02f)
                    m.Stage = ModDlStage.Growing;
                else if (fromLog && f > 0f)
                    m.Stage = ModDlStage.Appeared;
                else if (!fromLog && f > 0f && m.Stage == ModDlStage.Waiting)
                    m.Stage = ModDlStage.Appeared;
            }
        }
        catch
        {
            // optional
        }

        // In verify mode Steam's own state for each mod wins. Unknown freshness leaves the stage
        // untouched. A Done mod that Steam says needs an update, or that is missing on disk, is
        // reset to Appeared.
        if (_dlVerifyMode)
        {
            try
            {
                foreach (var m in allMods)
                {
                    var st = WorkshopDownloader.PeekModSteamState(m.Id);
                    var diskOk = _service.WorkshopModReadyOnDisk(m.Id);
                    if (st.Freshness == ModSteamFreshness.Unknown)
                        continue;
                    // An active download is checked first, so it shows Growing even when older
                    // files are already installed.
                    if (st.IsDownloading)
                    {
                        m.Stage = ModDlStage.Growing;
                        m.EverGrew = true;
                    }
                    else if (!st.NeedsUpdate && st.IsInstalled && diskOk)
                    {
                        // Steam says this mod is current with files on disk
                        m.Stage = ModDlStage.Done;
                        m.EverGrew = true;
                    }
                    else if ((st.NeedsUpdate || !diskOk || !st.IsInstalled) && m.Stage == ModDlStage.Done)
                        m.Stage = ModDlStage.Appeared;
                }
            }
            catch
            {
                // optional
            }
        }

        // Rows refresh only after all three passes, so they show this tick's final stages.
        foreach (var row in _downloadSections.SelectMany(s => s.Rows))
            row.Refresh();
        UpdateDownloadSummary();
        ApplyBannerStatus();

        var stillGoing = allMods.Any(m => m.Stage != ModDlStage.Done);
        WaitGameHost.NotifyDownloadStillGoing(stillGoing);

        // Runs only while every tracked mod is still Waiting, meaning nothing has moved yet.
        // The nudge happens at most once per 20 seconds, and only when Steam is running, no
        // blocking process holds the game session, no host client runs and no nudge is already in
        // flight. If a blocking process exists, the banner lists it instead.
        if (allMods.Count > 0 && allMods.All(m => m.Stage == ModDlStage.Waiting))
        {
            if (!_dlVerifyMode && WorkshopDownloader.IsSteamRunning() &&
                ProcessLock.GetBlockingProcesses().Count == 0 &&
                !SteamHostClient.IsHostRunning() &&
                _dlSteamNudgeBusy == 0 &&
                DateTime.UtcNow - _lastDlSteamNudgeUtc > TimeSpan.FromSeconds(20))
            {
                // The timestamp is set before the nudge starts, so the 20-second spacing counts
                // from the attempt.
                _lastDlSteamNudgeUtc = DateTime.UtcNow;
                PushSteamDownloadsAsync(quiet: true);
            }
            else if (allMods.Count > 0 && ProcessLock.GetBlockingProcesses().Count > 0)
            {
                BannerSubText.Text =
                    "Close DayZ / DZSA / DayZ Launcher first (leave Steam running).\n" +
                    "Only one app can own DayZ’s Steam session — Hygiene needs it to download.\n\n" +
                    string.Join("\n", ProcessLock.GetBlockingProcesses());
            }
        }

        // Servers are reloaded and the watch is persisted only when the total done count changes,
        // so this disk work is not repeated on every tick.
        var doneNow = _dlJobs.Sum(j => j.Tracker.DoneCount);
        if (IsDeskTab && !_dlVerifyMode && doneNow != _lastDlDoneCount)
        {
            _lastDlDoneCount = doneNow;
            ReloadServers();
            try
            {
                // Prefers an unfinished Chosen job, else any unfinished job. Its not-yet-done mods
                // are persisted with its server and join settings. The watch is cleared when
                // nothing remains.
                var job = _dlJobs.FirstOrDefault(j => j.Kind == DownloadJobKind.Chosen && !j.Tracker.AllDone)
                          ?? _dlJobs.FirstOrDefault(j => !j.Tracker.AllDone);
                if (job == null)
                {
                    DownloadWatchState.Clear();
                }
                else
                {
                    var watchMods = job.Tracker.Mods
                        .Where(m => m.Stage != ModDlStage.Done)
                        .Select(m => (m.Id, m.Name))
                        .ToList();
                    if (watchMods.Count == 0)
                        DownloadWatchState.Clear();
                    else
                        PersistDownloadWatch(job.Tracker.Server, job.JoinPort, watchMods, job.JoinWhenDone);
                }
            }
            catch
            {
                // optional
            }
        }

        // Iterates a snapshot, so changes to _dlJobs made while a job finishes do not break the
        // enumeration.
        foreach (var job in _dlJobs.ToList())
        {
            // A held job waits until every job is done and no finish is in progress, then finishes
            // with joinNow. CompletionStarted is set before the call so a later tick never starts
            // it twice.
            if (job.HoldForJoin)
            {
                if (_dlJobs.All(j => j.Tracker.AllDone) && _dlFinishBusy == 0)
                {
                    job.HoldForJoin = false;
                    job.CompletionStarted = true;
                    FinishDownloadJobAsync(job, joinNow: true);
                }

                continue;
            }

            if (job.Tracker.AllDone && !job.CompletionStarted)
            {
                job.CompletionStarted = true;
                FinishDownloadJobAsync(job, joinNow: false);
            }
        }

        // The timer keeps running while any job is held or a finish is busy, so a pending join can
        // still fire on a later tick.
        if (_dlJobs.Count > 0 && _dlJobs.All(j => j.Tracker.AllDone) &&
            !_dlJobs.Any(j => j.HoldForJoin) && _dlFinishBusy == 0)
            _downloadTimer.Stop();
    }

    /// <summary>Returns how many Workshop folders were newly added to the server folder.</summary>
    private int StageLocalServerCopies(ActiveServerEntry? server, IReadOnlyCollection<ulong> publishedIds)
    {
        if (!_settings.OwnerAutoUpdateMods || server == null || !server.IsMine)
            return 0;

        var local = server.Ip.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                    || server.Source.Contains("server-folder", StringComparison.OrdinalIgnoreCase);
        if (!local)
            return 0;

        var serverFolder = FolderForServer(server);
        var workshopRoot = _service.Paths.WorkshopContent;
        if (string.IsNullOrWhiteSpace(serverFolder) || string.IsNullOrWhiteSpace(workshopRoot))
            return 0;

        if (CopyHeldBecauseServerIsRunning(serverFolder))
        {
            _ownerWatchNote =
                "The Workshop file is downloading. That server is still running, so the copy into its folder waits until you stop it.";
            return 0;
        }

        // A null drop list excludes nothing. For ids {1, 2, 3} with {2} dropped, only 1 and 3 are
        // staged.
        var ids = publishedIds
            .Where(id => server.DroppedModIds == null || !server.DroppedModIds.Contains(id))
            .ToList();

        var staged = ServerFolderMods.StageWorkshopCopies(serverFolder, workshopRoot, ids);
        foreach (var id in staged)
        {
            // Each copied id is recorded and taken off the drop list, so later calls no longer
            // exclude it.
            _ownerJustCopied.Add(id);
            server.DroppedModIds?.Remove(id);
        }

        return staged.Count;
    }
}
