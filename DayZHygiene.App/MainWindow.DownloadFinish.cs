/*
 * Handles what happens after the download watcher, Settings and the mod list need a response on
 * the main window. FinishDownloadJobAsync closes out one download job. It is guarded by the shared
 * _dlFinishBusy flag and uses a fixed order: verify handling, a disk recheck that can send the job
 * back to waiting, owner and player jobs, an optional safety scan, then join or report. The
 * session, key, tab and tray handlers switch panes by toggling control visibility and save through
 * _settings. The mod list column methods share _suppressModColFit so that width changes they make
 * themselves do not re-trigger clamping, saving or fitting.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DayZHygiene.Core;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Work done here depends on the job's Kind, the global _dlVerifyMode and _dlJoinWhenDone
    /// flags, and whether joinNow skips the disk recheck. Several early returns leave the job in
    /// _dlJobs; only the owner and player branches call DropDownloadJob.
    /// </summary>
    private async Task FinishDownloadJobAsync(DownloadJob job, bool joinNow)
    {
        // Only one completion runs at a time. If another is in progress, the job's
        // CompletionStarted is reset so it is not left marked as finishing, and nothing else
        // happens.
        if (Interlocked.CompareExchange(ref _dlFinishBusy, 1, 0) != 0)
        {
            job.CompletionStarted = false;
            return;
        }

        try
        {
            var tracker = job.Tracker;

            // A verify job, or any job while verify mode is on, only marks its mods as updated. It
            // then clears the verify and join flags, rescans Steam freshness and stops the timer,
            // skipping the recheck, scan and join steps below.
            if (job.Kind == DownloadJobKind.Verify || _dlVerifyMode)
            {
                // Ids are recorded in _modJustUpdatedIds and then matched against every mod row,
                // so rows not tracked by this job keep their status.
                var doneIds = tracker.Mods.Select(m => m.Id).ToList();
                foreach (var id in doneIds)
                    _modJustUpdatedIds.Add(id);
                foreach (var row in _allMods.Where(m => doneIds.Contains(m.Id)))
                {
                    row.UpdateStatus = ModSteamFreshness.UpToDate;
                    row.JustUpdatedFlash = true;
                }

                _dlVerifyMode = false;
                _dlJoinWhenDone = false;
                DownloadWatchState.Clear();
                BannerSubText.Text = tracker.Summary + " — verify / update finished.";
                job.Section.Summary = tracker.Summary;
                KickModSteamScan();
                _downloadTimer.Stop();
                return;
            }

            // Unless the caller asked to join immediately, the server's mod list is refreshed with
            // force, the server cache and list are reloaded and classification is redone, so that
            // GetMissingMods reflects the current disk before completion is accepted.
            if (!joinNow)
            {
                BannerSubText.Text = tracker.Summary + " — checking mods…";
                await EnsureLiveModsForEntryAsync(tracker.Server, force: true).ConfigureAwait(true);
                _service.ReloadServersCache();
                ReloadServers();
                Reclassify();
                var gone = _service.GetMissingMods(tracker.Server);
                // Some mods are still absent on disk, so the job goes back to waiting: NearlyThere
                // rows drop to Growing, the stable-tick count resets and the timer restarts.
                if (gone.Count > 0)
                {
                    // Only tracked mods that are still missing are reset. Mods already present
                    // keep their stage and stable-tick count.
                    var goneIds = gone.Select(m => m.Id).ToHashSet();
                    foreach (var m in tracker.Mods)
                    {
                        if (!goneIds.Contains(m.Id))
                            continue;
                        if (m.Stage == ModDlStage.NearlyThere)
                            m.Stage = ModDlStage.Growing;
                        m.StableTicks = 0;
                    }

                    // With CompletionStarted cleared and the timer restarted, the job is back in
                    // the waiting state; the banner reports how many mods are still missing.
                    job.CompletionStarted = false;
                    BannerSubText.Text = $"{FriendlyName(tracker.Server)} — still transferring {gone.Count} mod(s)…";
                    job.Section.Summary = tracker.Summary + " — waiting for disk";
                    _downloadTimer.Start();
                    return;
                }

                // Every mod is on disk, so the keep set is seeded from installed packs before
                // reloading and reclassifying, letting lists show the new pack.
                _service.SeedKeepSetFromInstalledPacks();
                ReloadServers();
                Reclassify();

                // A join request waits for every other job whose tracker is not done. For example,
                // if job A wants to join and job B is still downloading, A is held with
                // HoldForJoin and CompletionStarted set, and the timer keeps running.
                if (job.JoinWhenDone && _dlJobs.Any(j => !ReferenceEquals(j, job) && !j.Tracker.AllDone))
                {
                    job.HoldForJoin = true;
                    job.CompletionStarted = true;
                    job.Section.Summary = "Ready — join waits for the other downloads";
                    BannerSubText.Text = FriendlyName(tracker.Server) +
                                         " is ready. Join waits until the other downloads finish.";
                    _downloadTimer.Start();
                    return;
                }
            }

            // Owner jobs copy the tracked mods into the local server folder and stamp owner notes.
            // The banner shows the copy count, with singular and plural texts, when anything was
            // copied. Otherwise it shows _ownerWatchNote if that note contains "waits", and
            // failing that a "files are current" line.
            if (job.Kind == DownloadJobKind.Owner)
            {
                var ownerCopied = StageLocalServerCopies(tracker.Server,
                    tracker.Mods.Select(m => m.Id).ToList());
                StampOwnerModNotes();
                BannerSubText.Text = ownerCopied > 0
                    ? ownerCopied == 1
                        ? "Updated 1 Workshop copy in the DayZ Server folder. Restart the server when you choose."
                        : $"Updated {ownerCopied} Workshop copies in the DayZ Server folder. Restart the server when you choose."
                    : !string.IsNullOrWhiteSpace(_ownerWatchNote) &&
                      _ownerWatchNote.Contains("waits", StringComparison.OrdinalIgnoreCase)
                        ? _ownerWatchNote
                        : FriendlyName(tracker.Server) + " — Workshop files are current.";

                // The job is removed. The timer stops and the download pane hides only when this
                // was the last job.
                DropDownloadJob(tracker.Server);
                DownloadWatchState.Clear();
                if (_dlJobs.Count == 0)
                {
                    _downloadTimer.Stop();
                    ShowDownloadPane(false);
                }

                return;
            }

            // Player jobs are auto-updates: they report, drop the job and tidy up like owner jobs,
            // with no scan or join.
            if (job.Kind == DownloadJobKind.Player)
            {
                BannerSubText.Text = FriendlyName(tracker.Server) + " — auto update finished.";
                DropDownloadJob(tracker.Server);
                DownloadWatchState.Clear();
                if (_dlJobs.Count == 0)
                {
                    _downloadTimer.Stop();
                    ShowDownloadPane(false);
                }

                return;
            }

            // Scan ids skip zero and repeats, so a tracker listing one mod twice yields one scan
            // entry.
            var modIds = tracker.Mods
                .Select(m => m.Id)
                .Where(id => id != 0)
                .Distinct()
                .ToList();

            // The optional safety scan runs before any join and is told whether a join is
            // intended.
            if (_settings.ScanModsAfterDownload)
            {
                BannerText.Content = DownloadWatchLabel() + " — safety scan…";
                BannerSubText.Text = tracker.Summary + " — safety scan (file-type + Defender)…";
                job.Section.Summary = tracker.Summary + " — safety scan…";

                // A blocked scan cancels the join both on the job and globally. The timer stops
                // only when no job's tracker is still unfinished.
                if (!await TryPostDownloadFileScanAsync(modIds, job.JoinWhenDone || joinNow).ConfigureAwait(true))
                {
                    job.JoinWhenDone = false;
                    _dlJoinWhenDone = false;
                    BannerSubText.Text = tracker.Summary + " — safety scan blocked · join cancelled.";
                    job.Section.Summary = tracker.Summary + " — safety scan blocked";
                    DownloadWatchState.Clear();
                    if (!_dlJobs.Any(j => !j.Tracker.AllDone))
                        _downloadTimer.Stop();
                    return;
                }

                job.Section.Summary = tracker.Summary + " — safety scan OK";
            }

            // Both join flags are cleared before the trust gate, so whether the gate refuses, the
            // join fails or the join succeeds, this job will not try to join again.
            if (job.JoinWhenDone || joinNow)
            {
                job.JoinWhenDone = false;
                _dlJoinWhenDone = false;
                BannerSubText.Text = tracker.Summary + " — joining…";
                if (!await PassJoinTrustGateAsync(tracker.Server).ConfigureAwait(true))
                {
                    BannerSubText.Text = tracker.Summary + " — pack ready · join cancelled.";
                }
                else
                {
                    TryEnrichServerNameFromCache(tracker.Server);
                    string reason;
                    // A failed join shows the reason from TryPlayServer in an alert. A successful
                    // one records the join by IP and port, reloads the list and watches play until
                    // ready.
                    if (!TryPlayServer(tracker.Server, out reason))
                        Alert("Download complete",
                            "Downloads finished, but join failed.\n\n" + reason + "\n\nTry Play again from Favourites.");
                    else
                    {
                        _service.NoteServerJoined(tracker.Server.Ip, tracker.Server.Port);
                        ReloadServers();
                        WatchPlayUntilReady(FriendlyName(tracker.Server));
                    }
                }
            }
            else
            {
                // Without a join request the user is told the pack is ready, with the tracker's
                // total in the alert.
                BannerSubText.Text = tracker.Summary + " — pack ready · on Active when Favourited.";
                Alert("Download complete",
                    $"All {tracker.Total} missing mods look done on disk.\n\n" +
                    "Favourites should turn green. Complete Favourites also land on Active\n" +
                    "for Unique cleanup — open Active to mark them, or Play when you want to join.");
            }

            // The normal path marks the section done but keeps the job in _dlJobs. The timer stops
            // only once every tracker reports AllDone.
            job.Section.Summary = tracker.Summary + " — done";
            DownloadWatchState.Clear();
            if (!_dlJobs.Any(j => !j.Tracker.AllDone))
                _downloadTimer.Stop();
        }
        finally
        {
            // The guard is released in finally so that an exception or early return never blocks
            // later completions.
            Interlocked.Exchange(ref _dlFinishBusy, 0);
        }
    }

    /// <summary>
    /// While a session is active, closing the tracker first blocks Workshop redownload of every mod
    /// id tracked by any job, with duplicates removed. It then ends the session and hides the pane.
    /// </summary>
    private void CloseDownloadTracker_Click(object sender, RoutedEventArgs e)
    {
        if (IsDownloadSessionActive)
        {
            var ids = _dlJobs.SelectMany(j => j.Tracker.Mods).Select(m => m.Id).Distinct().ToList();
            if (ids.Count > 0)
                _settings.BlockWorkshopRedownload(ids);
        }

        EndDownloadSession();
        ShowDownloadPane(false);
    }

    /// <summary>Stop downloads and drop in-flight server rows (Keep / mod marks are untouched).</summary>
    private void EndDownloadSession()
    {
        // The timer is stopped before the jobs are cleared, and the wait game leaves fullscreen
        // before it is stopped.
        _downloadTimer.Stop();
        _dlTrackerUiOpen = false;
        _dlJoinWhenDone = false;
        _dlVerifyMode = false;
        DownloadWatchState.Clear();
        ClearDownloadJobs(shutdownSteam: true);
        if (WaitGameHost.IsFullscreen)
            WaitGameHost.SetFullscreen(false);
        WaitGameHost.Stop();
    }

    /// <summary>
    /// Refreshes server and keep state when no download session is active. The steps are: reload
    /// the cache, seed the keep set, on the Mine tab seed the local server from the install, demote
    /// incomplete Active entries, then refresh the list the current tab shows. Reclassify runs only
    /// when the local server changed and owner mods or the Active tab are in view.
    /// </summary>
    private void SoftRefreshPresence()
    {
        if (IsDownloadSessionActive)
            return;
        try
        {
            _service.ReloadServersCache();
            _service.SeedKeepSetFromInstalledPacks();
            var mineChanged = false;
            if (IsMineTab)
                mineChanged = SeedLocalServerFromInstall();
            _service.DemoteIncompleteActive();
            if (IsFindTab)
                KickLivePlayerRefresh();
            else if (IsDeskTab || IsActiveTab || IsMineTab)
                ReloadServers();
            if (IsMineTab && !_ownerPaths && !_ownerMods)
                UpdateOwnerDesk();
            if (mineChanged && (_ownerMods || IsActiveTab))
                Reclassify();
        }
        catch
        {
            /* presence is best-effort */
        }
    }

    // --- Tools ---

    private void FindPacks_Click(object sender, RoutedEventArgs e)
    {
        // Active servers are snapshotted as case-insensitive "ip:port" keys before and after
        // SuggestServersFromInstalledMods, so the message can show the real net change.
        if (!Confirm("Match mods on disk",
                "Find played servers that match the mods already on your PC,\nand put the best of those (up to 5) on your Active list.\n\nNever adds servers you have not played.\nContinue?"))
            return;

        var before = _service.ActiveState.Servers
            .Where(s => s.IsActive)
            .Select(s => $"{s.Ip}:{s.Port}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Unused counts are read before the suggestion; Reclassify updates _lastClassify afterwards, so
        // both snapshots can be shown.
        var unusedMods0 = _lastClassify?.UnusedCount ?? 0;
        var unusedSize0 = FormatGb(_lastClassify?.UnusedBytes ?? 0);

        var added = _service.SuggestServersFromInstalledMods();
        ReloadServers();
        Reclassify();

        var after = _service.ActiveState.Servers
            .Where(s => s.IsActive)
            .Select(s => $"{s.Ip}:{s.Port}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Net changes compare the two key sets. Before {a, b} and after {b, c} gives Added 1 and
        // Removed 1.
        var netAdded = after.Count(k => !before.Contains(k));
        var netRemoved = before.Count(k => !after.Contains(k));

        var unusedMods1 = _lastClassify?.UnusedCount ?? 0;
        var unusedSize1 = FormatGb(_lastClassify?.UnusedBytes ?? 0);

        string body;
        // The message is chosen in order. A zero return from the service means no match; equal
        // sets mean no change, with current unused figures; otherwise counts are shown with unused
        // mods before and after.
        if (added == 0)
        {
            body = "No strong matches found.\nActive list unchanged.";
        }
        else if (netAdded == 0 && netRemoved == 0)
        {
            body = $"No changes to Active (still {after.Count} server(s)).\n\n" +
                   $"Unused mods: {unusedSize1} ({unusedMods1}).";
        }
        else
        {
            body = $"Active list updated.\n" +
                   $"• Now Active: {after.Count} server(s)\n" +
                   $"• Added: {netAdded} · Removed: {netRemoved}\n\n" +
                   $"Unused mods: {unusedSize0} ({unusedMods0}) → {unusedSize1} ({unusedMods1}).\n\n" +
                   "Check Active, then open Unused mods.";
        }

        Alert("Match mods on disk", body);
    }

    private void DeleteMarked_Click(object sender, RoutedEventArgs e) => DeleteMarkedAsync();

    /// <summary>
    /// Rules are checked in order and the first match handles the key. Esc leaves wait-game
    /// fullscreen, then pauses when the range control has focus, then closes Settings, then clears
    /// the server selection. Space pauses only when the snap control has focus and the game is
    /// fullscreen or the tracker is open. Left and Right step tips only when the tip lounge is
    /// visible and its keys are armed.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && WaitGameHost.IsFullscreen)
        {
            WaitGameHost.SetFullscreen(false);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && !_settingsOpen && WaitGameHost.RangeHasKeyboardFocus)
        {
            WaitGameHost.TogglePause();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Space && !_settingsOpen && WaitGameHost.SnapHasKeyboardFocus
            && (WaitGameHost.IsFullscreen || _dlTrackerUiOpen))
        {
            WaitGameHost.TogglePause();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _settingsOpen)
        {
            CloseSettings();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && !_settingsOpen && ServerList.SelectedItems.Count > 0)
        {
            // _suppressServerSelection is raised only for the duration of UnselectAll. The focus
            // key, host note and detail pane are then cleared by hand.
            _suppressServerSelection = true;
            ServerList.UnselectAll();
            _suppressServerSelection = false;
            _findFocusKey = null;
            ClearHostNoteUi();
            SetPane(PaneMode.Empty);
            e.Handled = true;
            return;
        }

        if (!_settingsOpen && TipLoungeVisible() && TipKeysArmed() &&
            (e.Key == Key.Left || e.Key == Key.Right))
        {
            AdvanceTip(e.Key == Key.Right ? 1 : -1);
            e.Handled = true;
        }
    }

    private void SettingsOpen_Click(object sender, RoutedEventArgs e) => OpenSettings();

    private void SettingsBack_Click(object sender, RoutedEventArgs e) => CloseSettings();

    /// <summary>
    /// Keep maps to tab 1, Maintenance to 2 and About to 3; any other sender, including the Paths
    /// tab, shows tab 0.
    /// </summary>
    private void SettingsTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender == SettingsTabKeep)
        {
            ShowSettingsTab(1);
            return;
        }

        if (sender == SettingsTabMaint)
        {
            ShowSettingsTab(2);
            return;
        }

        if (sender == SettingsTabAbout)
        {
            ShowSettingsTab(3);
            return;
        }

        ShowSettingsTab(0);
    }

    private void OptionsSubTab_Click(object sender, RoutedEventArgs e)
    {
        // Arcade, Player, Owner and Find map to 1 to 4; any other sender maps to 0, General.
        var sub = sender == OptionsSubArcade ? 1 :
            sender == OptionsSubPlayer ? 2 :
            sender == OptionsSubOwner ? 3 :
            sender == OptionsSubFind ? 4 : 0;
        ShowOptionsSub(sub);
    }

    private void ShowOptionsSub(int sub)
    {
        // Out-of-range values fall back to General before being stored in _optionsSub, so a later
        // ShowSettingsTab(1) always restores a valid sub-tab.
        if (sub is < 0 or > 4)
            sub = 0;
        _optionsSub = sub;
        OptionsSubGeneral.IsChecked = sub == 0;
        OptionsSubArcade.IsChecked = sub == 1;
        OptionsSubPlayer.IsChecked = sub == 2;
        OptionsSubOwner.IsChecked = sub == 3;
        OptionsSubFind.IsChecked = sub == 4;
        OptionsGeneralPane.Visibility = sub == 0 ? Visibility.Visible : Visibility.Collapsed;
        OptionsArcadePane.Visibility = sub == 1 ? Visibility.Visible : Visibility.Collapsed;
        OptionsPlayerPane.Visibility = sub == 2 ? Visibility.Visible : Visibility.Collapsed;
        OptionsOwnerPane.Visibility = sub == 3 ? Visibility.Visible : Visibility.Collapsed;
        OptionsFindPane.Visibility = sub == 4 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Exactly one tab button is checked and one pane visible. The banner title follows the tab,
    /// with any value other than 1 to 3 titled "Paths".
    /// </summary>
    private void ShowSettingsTab(int tab)
    {
        SettingsTabPaths.IsChecked = tab == 0;
        SettingsTabKeep.IsChecked = tab == 1;
        SettingsTabMaint.IsChecked = tab == 2;
        SettingsTabAbout.IsChecked = tab == 3;
        SettingsPathsPane.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        SettingsKeepPane.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
        SettingsMaintPane.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;
        SettingsAboutPane.Visibility = tab == 3 ? Visibility.Visible : Visibility.Collapsed;
        if (tab == 1)
            ShowOptionsSub(_optionsSub);
        BannerText.Content = tab switch
        {
            1 => "Options",
            2 => "Backup, reset, Workshop zip",
            3 => "About",
            _ => "Paths",
        };
    }

    /// <summary>
    /// Controls are filled from _settings before the panel is shown. The main view, disk-mods and
    /// open buttons are hidden, and the banner is disabled until CloseSettings re-enables it.
    /// </summary>
    private void OpenSettings()
    {
        _settingsOpen = true;
        FillSettingsPaths();
        ShowAlwaysKeepToggle.IsChecked = _settings.ShowAlwaysKeep;
        CloseToTrayToggle.IsChecked = _settings.CloseToTray;
        JoinWhenUpToastToggle.IsChecked = _settings.JoinWhenUpToast;
        WaitGameEnabledToggle.IsChecked = _settings.WaitGameEnabled;
        WaitGameAutoFullscreenToggle.IsChecked = _settings.WaitGameAutoFullscreen;
        SyncOwnerSettingsUi();
        SyncFindFilterTogglesFromSettings();
        SettingsTipsLoadedText.Text = $"DayZ tips loaded: {_tips.Count}";
        ApplySupportLinks();
        ShowSettingsTab(0);

        SettingsPanel.Visibility = Visibility.Visible;
        MainRoot.Visibility = Visibility.Collapsed;
        DiskModsBtn.Visibility = Visibility.Collapsed;
        SettingsOpenBtn.Visibility = Visibility.Collapsed;
        SettingsBackBtn.Visibility = Visibility.Visible;
        HeaderTitleText.Text = "SETTINGS";
        BannerText.IsEnabled = false;
        BannerText.Cursor = Cursors.Arrow;
        BannerText.ToolTip = null;
        BannerSubText.Text = "Esc or Back returns to Hygiene — your server marks stay.";
        UpdateFooterTipVisibility();
    }

    private void CloseSettings(bool refreshFind = true)
    {
        // The player name is sanitized and settings are saved before the panel closes, so Esc and
        // Back both persist the name.
        _settings.PlayerName = HygieneSettings.SanitizePlayerName(SettingsPlayerName.Text);
        _settings.Save();
        _settingsOpen = false;
        SettingsPanel.Visibility = Visibility.Collapsed;
        MainRoot.Visibility = Visibility.Visible;
        ApplyDiskModsButton();
        SettingsOpenBtn.Visibility = Visibility.Visible;
        SettingsBackBtn.Visibility = Visibility.Collapsed;
        HeaderTitleText.Text = "DAYZ HYGIENE";
        BannerText.IsEnabled = true;
        BannerText.Cursor = Cursors.Hand;
        ApplyBannerStatus();
        UpdateFooterTipVisibility();
        // Callers can pass refreshFind false to skip reloading the Find tab's servers.
        if (refreshFind && IsFindTab)
            ReloadServers();
    }

    /// <summary>
    /// Saved widths are used only when they are above 1 and within their min and max; a null or
    /// out-of-range value gives the default. The Id column is shown only when ShowAlwaysKeep is on.
    /// _suppressModColFit stops the width watchers from clamping or saving while these values are
    /// applied.
    /// </summary>
    private void ApplyModListChrome()
    {
        var active = _settings.ShowAlwaysKeep;
        _suppressModColFit = true;
        try
        {
            ColUpdate.Width = _settings.ModListUpdateColWidth is > 1 and >= MinModUpdateColWidth and <= MaxModUpdateColWidth
                ? _settings.ModListUpdateColWidth!.Value
                : DefaultModUpdateColWidth;
            ColSize.Width = _settings.ModListSizeColWidth is > 1 and >= MinModSizeColWidth and <= MaxModSizeColWidth
                ? _settings.ModListSizeColWidth!.Value
                : DefaultModSizeColWidth;
            ColKind.Width = _settings.ModListKindColWidth is > 1 and >= MinModKindColWidth and <= MaxModKindColWidth
                ? _settings.ModListKindColWidth!.Value
                : DefaultModKindColWidth;
            var idW = _settings.ModListIdColWidth is > 1 and >= MinModIdColWidth and <= MaxModIdColWidth
                ? _settings.ModListIdColWidth!.Value
                : DefaultModIdColWidth;
            ColId.Width = active ? idW : 0;
            // Notes keep a width of 72 or more. A narrower width becomes 100 with ShowAlwaysKeep
            // and 200 when owner notes show, and the column is hidden otherwise.
            if (active)
                ColNotes.Width = ColNotes.Width >= 72 ? ColNotes.Width : 100;
            else if (_ownerNotesVisible)
                ColNotes.Width = ColNotes.Width >= 72 ? ColNotes.Width : 200;
            else
                ColNotes.Width = 0;
        }
        finally
        {
            _suppressModColFit = false;
        }

        FitModNameColumnToViewport();
    }

    /// <summary>
    /// _modColHooksAttached ensures the resize and width-change handlers are attached only once.
    /// The name column is refitted whenever the list resizes.
    /// </summary>
    private void HookModListColumnResize()
    {
        if (_modColHooksAttached)
            return;
        _modColHooksAttached = true;
        ModList.SizeChanged += (_, _) => FitModNameColumnToViewport();
        var w = DependencyPropertyDescriptor.FromProperty(GridViewColumn.WidthProperty,
            typeof(GridViewColumn));
        w?.AddValueChanged(ColUpdate, OnModColumnWidthChanged);
        w?.AddValueChanged(ColSize, OnModColumnWidthChanged);
        w?.AddValueChanged(ColKind, OnModColumnWidthChanged);
        w?.AddValueChanged(ColId, OnModColumnWidthChanged);
    }

    /// <summary>
    /// When a user drag changes a fixed column, it is clamped into range and then saved. Changes
    /// made while _suppressModColFit is set are ignored.
    /// </summary>
    private void OnModColumnWidthChanged(object? sender, EventArgs e)
    {
        if (_suppressModColFit)
            return;
        ClampModFixedColumnWidths();
        PersistModListColumnWidths();
    }

    private void ClampModFixedColumnWidths()
    {
        _suppressModColFit = true;
        try
        {
            if (ColUpdate.Width is < MinModUpdateColWidth or > MaxModUpdateColWidth)
                ColUpdate.Width = Math.Clamp(ColUpdate.Width, MinModUpdateColWidth, MaxModUpdateColWidth);
            if (ColSize.Width < MinModSizeColWidth || ColSize.Width > MaxModSizeColWidth)
                ColSize.Width = Math.Clamp(ColSize.Width, MinModSizeColWidth, MaxModSizeColWidth);
            if (ColKind.Width < MinModKindColWidth || ColKind.Width > MaxModKindColWidth)
                ColKind.Width = Math.Clamp(ColKind.Width, MinModKindColWidth, MaxModKindColWidth);
            // An Id width of 1 or less means hidden and is left alone, so clamping never reveals
            // the column.
            if (ColId.Width > 1 && ColId.Width is < MinModIdColWidth or > MaxModIdColWidth)
                ColId.Width = Math.Clamp(ColId.Width, MinModIdColWidth, MaxModIdColWidth);
        }
        finally
        {
            _suppressModColFit = false;
        }
    }

    /// <summary>
    /// Widths below the minimum are not saved, so hiding the Id column (width 0) keeps the last
    /// visible width in settings.
    /// </summary>
    private void PersistModListColumnWidths()
    {
        if (ColUpdate.Width >= MinModUpdateColWidth)
            _settings.ModListUpdateColWidth = ColUpdate.Width;
        if (ColSize.Width >= MinModSizeColWidth)
            _settings.ModListSizeColWidth = ColSize.Width;
        if (ColKind.Width >= MinModKindColWidth)
            _settings.ModListKindColWidth = ColKind.Width;
        if (ColId.Width >= MinModIdColWidth)
            _settings.ModListIdColWidth = ColId.Width;
    }

    /// <summary>
    /// The name column gets what is left. Subtract 28 from the list width, then the size column's
    /// minimum, then every other visible column, never going below MinModNameColWidth. For example,
    /// at 900 wide with 400 used by other columns, the target is 472 minus MinModSizeColWidth.
    /// Changes under half a pixel are skipped.
    /// </summary>
    private void FitModNameColumnToViewport()
    {
        if (_suppressModColFit)
            return;
        // Widths are not fitted while the list is hidden or narrower than 80.
        if (ModList.Visibility != Visibility.Visible || ModList.ActualWidth < 80)
            return;

        _suppressModColFit = true;
        try
        {
            var inner = ModList.ActualWidth - 28;
            var nameBudget = Math.Max(0, inner - MinModSizeColWidth);
            var others = ColUpdate.Width + ColSize.Width + ColUpdated.Width + Math.Max(ColKind.Width, 0)
                         + (ColId.Width > 1 ? ColId.Width : 0)
                         + (ColNotes.Width > 1 ? ColNotes.Width : 0);
            var target = Math.Max(MinModNameColWidth, nameBudget - others);
            if (Math.Abs(ColName.Width - target) >= 0.5)
                ColName.Width = target;
        }
        finally
        {
            _suppressModColFit = false;
        }
    }

    private void CloseToTray_Changed(object sender, RoutedEventArgs e)
    {
        // Before the window has loaded, toggle changes are ignored so that filling the control
        // does not save settings.
        if (!IsLoaded)
            return;
        _settings.CloseToTray = CloseToTrayToggle.IsChecked == true;
        _settings.Save();
        SyncTrayPresence();
    }

    /// <summary>
    /// With close-to-tray off, any existing icon is hidden. Otherwise the icon is created on first
    /// use and shown, and any failure is swallowed.
    /// </summary>
    private void SyncTrayPresence()
    {
        if (!_settings.CloseToTray)
        {
            _tray?.Hide();
            return;
        }

        try
        {
            _tray ??= new TrayPresence(OpenFromTray, ExitFromTray);
            _tray.Show();
        }
        catch
        {
            /* tray is best-effort — never block startup or Settings */
        }
    }

    /// <summary>Last played uses a flat list; other tabs follow the grouping settings.</summary>
    private bool UseIpGrouping => _serverTab switch
    {
        ServerListTab.LastJoined => false,
        _ => IsFindTab ? _settings.FindGroupSameIp : _settings.GroupClusterServers,
    };
}
