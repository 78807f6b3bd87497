/*
 * Drives the side panel that describes the marked server and its Play and Download buttons, and
 * runs the Play sequence behind that button. UpdateFavouriteDesk rebuilds the panel from the
 * current selection and from HygieneService's view of the disk. It is called again after every
 * busy period, launch step or cancellation so that the buttons match the new state. SetAppBusy
 * keeps a nesting counter that both it and UpdateFavouriteDesk read to keep the buttons disabled
 * while work runs. FavDeskPlay_Click chains the mod-list sync, the optional wait for the host, the
 * Steam update check, the trust gates and the launch. Each path that stops early refreshes the
 * panel.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole panel on each call rather than patching it. Each branch sets every
    /// control it depends on because an earlier call may have left any state behind. Branches are
    /// tried in order: nothing marked, several favourites, several rows on the Find tab, an active
    /// download, the Find tab, then the pack state. The join-wait and launch overrides run last and
    /// are applied on top of that state.
    /// </summary>
    private void UpdateFavouriteDesk()
    {
        var marked = ServerList.SelectedItems.Cast<ServerRow>().ToList();
        // With nothing marked, the panel is hidden and the map URL is cleared, so a stale link
        // cannot be opened for a server that is no longer selected.
        if (marked.Count == 0)
        {
            FavDeskEmptyHint.Visibility = Visibility.Collapsed;
            FavDeskBody.Visibility = Visibility.Collapsed;
            FavDeskMapLink.Visibility = Visibility.Collapsed;
            FindPackModsPanel.Visibility = Visibility.Collapsed;
            FindPackModsList.ItemsSource = null;
            _favDeskMapUrl = null;
            UpdateFooterTipVisibility();
            return;
        }

        FavDeskEmptyHint.Visibility = Visibility.Collapsed;
        FavDeskBody.Visibility = Visibility.Visible;
        UpdateFooterTipVisibility();

        // Several marked favourites turn the panel into a bulk unfavourite action, and the button
        // text carries the count; for example, three marked rows show "Unfav 3".
        if (_serverTab == ServerListTab.Favourites && marked.Count > 1)
        {
            FavDeskName.Text = "";
            FavDeskStatus.Text = $"{marked.Count} favourites marked";
            FavDeskMissingList.Visibility = Visibility.Collapsed;
            FavDeskMissingList.Text = "";
            FavDeskDownloadBtn.Visibility = Visibility.Collapsed;
            FavDeskPlayBtn.Visibility = Visibility.Collapsed;
            FavDeskMapLink.Visibility = Visibility.Collapsed;
            _favDeskMapUrl = null;
            FavDeskUnfavBtn.Visibility = Visibility.Visible;
            FavDeskUnfavBtn.Content = $"Unfav {marked.Count}";
            FavDeskUnfavBtn.ToolTip =
                "Unfav all marked in Hygiene, DZSA, and vanilla. Unique mods may show under Unused.";
            return;
        }

        if (IsFindTab && marked.Count > 1)
        {
            FavDeskName.Text = "";
            FavDeskStatus.Text = $"{marked.Count} marked — click one to see its Workshop pack";
            FavDeskMissingList.Visibility = Visibility.Collapsed;
            FavDeskMissingList.Text = "";
            FindPackModsPanel.Visibility = Visibility.Collapsed;
            FindPackModsList.ItemsSource = null;
            FavDeskDownloadBtn.Visibility = Visibility.Collapsed;
            FavDeskPlayBtn.Visibility = Visibility.Collapsed;
            FavDeskMapLink.Visibility = Visibility.Collapsed;
            _favDeskMapUrl = null;
            FavDeskUnfavBtn.Visibility = Visibility.Collapsed;
            return;
        }

        // Past the two multi-selection cases, the first marked row drives the panel. This includes
        // the case where several rows are marked on a tab that is neither Favourites nor Find.
        var row = marked[0];
        ApplyFavDeskMapLink(row.Entry.Ip);
        FavDeskName.Text = FriendlyName(row.Entry);

        var focusScore = _service.ScoreAgainstDisk(row.Entry);
        var missingForDisk = _service.GetMissingMods(row.Entry);
        var presentMods = _service.GetPresentMods(row.Entry);
        var packConflicts = _service.GetPackPboConflicts(row.Entry);
        // The pack only counts as ready when its presence is Complete and no PBO conflicts exist.
        // A complete pack with one shared file therefore falls into the kick-risk branch further
        // down.
        var packReady =
            _service.GetPackPresence(row.Entry) == PackPresence.Complete
            && packConflicts.Count == 0;

        FavDeskUnfavBtn.Content = "Unfav";
        FavDeskUnfavBtn.Visibility =
            _serverTab == ServerListTab.Favourites && HygieneService.LooksFavourited(row.Entry)
                ? Visibility.Visible
                : Visibility.Collapsed;
        FavDeskUnfavBtn.ToolTip = "Unfav in Hygiene, DZSA, and vanilla — Unique mods optional";

        // While this server's download runs, the panel only offers a way back to the tracker. The
        // job is matched by IP (case-insensitive) and port, and the summary falls back to the
        // shared tracker when no job matches.
        if (IsWatchingServer(row.Entry))
        {
            var job = _dlJobs.FirstOrDefault(j =>
                j.Tracker.Server.Ip.Equals(row.Entry.Ip, StringComparison.OrdinalIgnoreCase)
                && j.Tracker.Server.Port == row.Entry.Port);
            FavDeskStatus.Text = "Downloading · " + (job?.Tracker.Summary ?? _dlTracker.Summary);
            FavDeskMissingList.Visibility = Visibility.Collapsed;
            FavDeskMissingList.Text = "";
            FavDeskDownloadBtn.Visibility = Visibility.Visible;
            FavDeskDownloadBtn.Content = "Show download";
            FavDeskDownloadBtn.IsEnabled = true;
            FavDeskDownloadBtn.FontWeight = FontWeights.Bold;
            FavDeskDownloadBtn.Margin = new Thickness(0, 0, 0, 14);
            FavDeskDownloadBtn.ToolTip = "Open the live download tracker (Steam is still working)";
            FavDeskPlayBtn.Visibility = Visibility.Collapsed;
            return;
        }

        // The tooltip is set before the Find-tab branch so it is current whenever the button is
        // shown. It shows missing mods first, then a general update hint when the mod list is
        // known, and otherwise a hint to sync.
        FavDeskDownloadBtn.Content = "Download missing";
        FavDeskDownloadBtn.ToolTip =
            missingForDisk.Count > 0
                ? "Missing:\n" + FormatMissingModLines(missingForDisk, 14)
                : focusScore.ModListKnown
                    ? "Download / update Workshop mods for this server"
                    : "Sync when the server is online to learn which mods it needs";

        // The Find tab only reports coverage and lists the pack's mods. For example, Total 20 with
        // Overlap 17 and 3 missing reads "Already installed 17 of 20 · 3 not on this PC".
        if (IsFindTab)
        {
            FavDeskDownloadBtn.Visibility = Visibility.Collapsed;
            FavDeskPlayBtn.Visibility = Visibility.Collapsed;
            FavDeskMapLink.Visibility = Visibility.Collapsed;
            FavDeskUnfavBtn.Visibility = Visibility.Collapsed;
            FavDeskMissingList.Visibility = Visibility.Collapsed;
            FavDeskMissingList.Text = "";
            _favDeskMapUrl = null;
            FavDeskRootStack.VerticalAlignment = VerticalAlignment.Top;
            FavDeskBody.VerticalAlignment = VerticalAlignment.Top;
            FavDeskActionsStack.Visibility = Visibility.Collapsed;
            FavDeskStatus.Margin = new Thickness(4, 0, 4, 6);
            FavDeskStatus.TextAlignment = TextAlignment.Left;
            if (!focusScore.ModListKnown || focusScore.Total <= 0)
            {
                FavDeskStatus.Text = "No mod list yet — Sync when the server is online";
            }
            else
            {
                FavDeskStatus.Text = $"Already installed {focusScore.Overlap} of {focusScore.Total}"
                    + (missingForDisk.Count > 0 ? $" · {missingForDisk.Count} not on this PC" : " · Add to Fav to Play");
            }
            PopulateFindPackModsList(row.Entry);
            SetFavDeskDetailTone(warningNotMissing: false);
            return;
        }

        // Undoes the top alignment, hidden actions and left-aligned status that the Find-tab
        // branch sets. Without this, returning from Find would keep that layout on the other tabs.
        FavDeskRootStack.VerticalAlignment = VerticalAlignment.Center;
        FavDeskBody.VerticalAlignment = VerticalAlignment.Center;
        FavDeskActionsStack.Visibility = Visibility.Visible;
        FavDeskStatus.Margin = new Thickness(4, 2, 4, 10);
        FavDeskStatus.TextAlignment = TextAlignment.Center;
        FindPackModsPanel.Visibility = Visibility.Collapsed;
        FindPackModsList.ItemsSource = null;

        // With a ready pack, the status shows Total twice, for example "Ready · 12/12 mods on
        // disk". It falls back to plain "Ready to play" when the list is unknown or empty.
        if (packReady)
        {
            FavDeskStatus.Text = !focusScore.ModListKnown || focusScore.Total <= 0
                ? "Ready to play"
                : $"Ready · {focusScore.Total}/{focusScore.Total} mods on disk";
            FavDeskMissingList.Visibility = Visibility.Collapsed;
            FavDeskMissingList.Text = "";
            FavDeskDownloadBtn.Visibility = Visibility.Collapsed;
            FavDeskPlayBtn.Visibility = Visibility.Visible;
            FavDeskPlayBtn.IsEnabled = true;
            FavDeskPlayBtn.Margin = new Thickness(0, 0, 0, 4);
            FavDeskPlayBtn.ToolTip = "BattlEye + load this server's mods, then join";
            FavDeskPlayBtn.FontWeight = FontWeights.Bold;
        }
        else
        {
            // The conflict text is built once here because several branches below embed it in
            // their detail block.
            var conflictList = FormatPackConflictLines(packConflicts, 8);
            // The gap panel covers a server whose mod list arrived CutOff while every mod it did
            // name is on disk and nothing conflicts. Play stays available here, with a warning.
            var showGapPanel =
                _service.GetPackPresence(row.Entry) == PackPresence.CutOff
                && missingForDisk.Count == 0
                && packConflicts.Count == 0;

            if (showGapPanel)
            {
                FavDeskStatus.Text = $"Mod list incomplete · {focusScore.Total} mods known";
                FavDeskMissingList.Text =
                    "Some mods are missing from the list this server sent. The ones Hygiene could " +
                    "see are on disk. Play can still kick for a mod that never arrived.";
                FavDeskMissingList.Visibility = Visibility.Visible;
                SetFavDeskDetailTone(warningNotMissing: true);
                FavDeskDownloadBtn.Visibility = Visibility.Visible;
                FavDeskDownloadBtn.IsEnabled = true;
                FavDeskDownloadBtn.FontWeight = FontWeights.Bold;
                FavDeskDownloadBtn.Margin = new Thickness(0, 0, 0, 14);
                FavDeskPlayBtn.Visibility = Visibility.Visible;
                FavDeskPlayBtn.IsEnabled = true;
                FavDeskPlayBtn.Margin = new Thickness(0, 0, 0, 4);
                FavDeskPlayBtn.ToolTip = "Join anyway — a mod missing from the list can still kick";
            }
            else if (packConflicts.Count > 0 && missingForDisk.Count == 0)
            {
                // Conflicts are counted by distinct third tuple item, ignoring case. Two conflict
                // entries that name "a.pbo" and "A.PBO" therefore count as 1 and read "1 shared
                // file".
                var conflictCount = packConflicts.Select(c => c.Item3).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                FavDeskStatus.Text = focusScore.ModListKnown && focusScore.Total > 0
                    ? $"Ready · {focusScore.Total}/{focusScore.Total} on disk · kick risk ({conflictCount} shared file{(conflictCount == 1 ? "" : "s")})"
                    : $"Ready · kick risk ({conflictCount} shared file{(conflictCount == 1 ? "" : "s")})";
                FavDeskMissingList.Text = conflictList;
                FavDeskMissingList.Visibility = Visibility.Visible;
                SetFavDeskDetailTone(warningNotMissing: true);
                FavDeskDownloadBtn.Visibility = Visibility.Collapsed;
                FavDeskPlayBtn.Visibility = Visibility.Visible;
                FavDeskPlayBtn.IsEnabled = true;
                FavDeskPlayBtn.Margin = new Thickness(0, 0, 0, 4);
                FavDeskPlayBtn.FontWeight = FontWeights.Bold;
                FavDeskPlayBtn.ToolTip = "Pack is on disk — overlapping mods can still kick with Missing PBO.";
            }
            else if (missingForDisk.Count > 0
                     && focusScore.ModListKnown
                     && focusScore.Total > 0)
            {
                FavDeskStatus.Text = $"Missing {missingForDisk.Count} · {focusScore.Overlap}/{focusScore.Total} on disk";
                FavDeskMissingList.Text = FormatFavPackGapBlock(missingForDisk, presentMods, conflictList);
                FavDeskMissingList.Visibility = Visibility.Visible;
                SetFavDeskDetailTone(warningNotMissing: false);
                FavDeskDownloadBtn.Visibility = Visibility.Visible;
                FavDeskDownloadBtn.IsEnabled = true;
                FavDeskDownloadBtn.FontWeight = FontWeights.Bold;
                FavDeskDownloadBtn.Margin = new Thickness(0, 0, 0, 14);
                FavDeskPlayBtn.Visibility = Visibility.Collapsed;
            }
            else if (missingForDisk.Count > 0)
            {
                FavDeskStatus.Text = $"Missing {missingForDisk.Count} — download to join";
                FavDeskMissingList.Text = FormatFavPackGapBlock(missingForDisk, presentMods, conflictList);
                FavDeskMissingList.Visibility = Visibility.Visible;
                SetFavDeskDetailTone(warningNotMissing: false);
                FavDeskDownloadBtn.Visibility = Visibility.Visible;
                FavDeskDownloadBtn.IsEnabled = true;
                FavDeskDownloadBtn.FontWeight = FontWeights.Bold;
                FavDeskDownloadBtn.Margin = new Thickness(0, 0, 0, 14);
                FavDeskPlayBtn.Visibility = Visibility.Collapsed;
            }
            else if (!focusScore.ModListKnown || focusScore.Total <= 0)
            {
                FavDeskStatus.Text = "No mod list yet — Sync when the server is online";
                FavDeskMissingList.Text =
                    "Hygiene doesn’t know which Workshop mods this pack needs while the host is down.\n" +
                    "When it’s up: Sync (or Play once) — then gaps show by name here.";
                FavDeskMissingList.Visibility = Visibility.Visible;
                SetFavDeskDetailTone(warningNotMissing: false);
                FavDeskDownloadBtn.Visibility = Visibility.Visible;
                FavDeskDownloadBtn.IsEnabled = focusScore.ModListKnown;
                FavDeskDownloadBtn.FontWeight = FontWeights.Bold;
                FavDeskDownloadBtn.Margin = new Thickness(0, 0, 0, 14);
                FavDeskPlayBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                FavDeskStatus.Text = focusScore.Total <= 0 || focusScore.Overlap < focusScore.Total
                    ? $"Pack incomplete · {focusScore.Overlap}/{focusScore.Total} on disk"
                    : $"On disk · {focusScore.Total}/{focusScore.Total} — Steam may still owe a refresh";
                FavDeskMissingList.Text = "All listed Workshop folders look present — try Download / update (Steam may owe a refresh)."
                    + (packConflicts.Count > 0 ? "\n\n" + conflictList : "");
                FavDeskMissingList.Visibility = Visibility.Visible;
                SetFavDeskDetailTone(warningNotMissing: focusScore.Overlap >= focusScore.Total);
                FavDeskDownloadBtn.Visibility = Visibility.Visible;
                FavDeskDownloadBtn.IsEnabled = true;
                FavDeskDownloadBtn.FontWeight = FontWeights.Bold;
                FavDeskDownloadBtn.Margin = new Thickness(0, 0, 0, 14);
                FavDeskPlayBtn.Visibility = Visibility.Collapsed;
            }
        }

        // An active auto-join wait for this row overrides every branch above. The Play button
        // becomes its Cancel, which FavDeskPlay_Click recognises by the matching key.
        if (_joinWhenUpKey == row.Key && _joinWhenUpCts != null)
        {
            FavDeskStatus.Text = _joinWhenUpStatus ?? "Waiting for server…";
            FavDeskMissingList.Visibility = Visibility.Collapsed;
            FavDeskPlayBtn.Visibility = Visibility.Visible;
            FavDeskPlayBtn.IsEnabled = true;
            FavDeskPlayBtn.Content = "Cancel";
            FavDeskPlayBtn.FontWeight = FontWeights.SemiBold;
            FavDeskPlayBtn.ToolTip = "Stop waiting and return to Play";
        }
        else
        {
            // The label is reset on every other path; otherwise a row that was once waiting would
            // keep showing "Cancel" after the wait ends.
            FavDeskPlayBtn.Content = "Play";
            // Branches above re-enable the buttons freely, so this rechecks the launch key and the
            // busy depth to keep them disabled while a launch or any busy period is running.
            if (_playLaunchKey == row.Key || _appBusyDepth > 0)
            {
                if (_playLaunchKey == row.Key)
                {
                    FavDeskStatus.Text = "Loading server…";
                }

                FavDeskPlayBtn.IsEnabled = false;
                if (FavDeskDownloadBtn.Visibility == Visibility.Visible)
                {
                    FavDeskDownloadBtn.IsEnabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Busy periods nest through a counter. For example, two calls with on and then one with off
    /// leave the depth at 1, so the spinner keeps running and the buttons stay disabled until the
    /// last release.
    /// </summary>
    private void SetAppBusy(bool on, string? status = null)
    {
        if (on)
        {
            _appBusyDepth++;
            if (!string.IsNullOrWhiteSpace(status))
            {
                // A caller's status always replaces the banner text. The generic text is only
                // written for the outermost busy period, and only when the banner is empty, so an
                // earlier message is not overwritten.
                BannerSubText.Text = status;
            }
            else if (_appBusyDepth == 1 && string.IsNullOrWhiteSpace(BannerSubText.Text))
            {
                BannerSubText.Text = "Hygiene is working…";
            }

            BusySpinner.Visibility = Visibility.Visible;
            // The storyboard is looked up from the spinner's resources once and kept. It is
            // started as controllable so the Stop call on release can halt it.
            _busySpinStory ??= (Storyboard)BusySpinner.Resources["BusySpinStory"];
            _busySpinStory.Begin(BusySpinner, true);
            FavDeskPlayBtn.IsEnabled = false;
            FavDeskDownloadBtn.IsEnabled = false;
            return;
        }

        // The counter is never taken below zero, so an extra release cannot leave a negative depth
        // that would swallow a later start.
        if (_appBusyDepth > 0)
        {
            _appBusyDepth--;
        }

        if (_appBusyDepth > 0)
        {
            return;
        }

        // Only the last release stops the spinner. The banner text is left as it is, and the desk
        // is rebuilt so the buttons that were disabled above get their proper state back.
        _busySpinStory?.Stop(BusySpinner);
        BusySpinner.Visibility = Visibility.Collapsed;
        if (IsDeskTab)
        {
            UpdateFavouriteDesk();
        }
    }

    /// <summary>
    /// When a download for the focused server is already running, this opens its tracker. Otherwise
    /// it reuses the per-row download handler by passing a new Button whose Tag holds the focused
    /// row as the sender.
    /// </summary>
    private void FavDeskDownload_Click(object sender, RoutedEventArgs e)
    {
        var row = FocusFavouriteRow();
        if (row == null)
        {
            return;
        }

        if (IsWatchingServer(row.Entry))
        {
            OpenDownloadTrackerUi();
            return;
        }

        var btn = new Button { Tag = row };
        DownloadServer_Click(btn, e);
    }

    /// <summary>
    /// While an auto-join wait runs for the focused row, the Play button acts as Cancel. Otherwise
    /// it walks through mod sync, waiting for the host, the Steam check, the trust gate and the
    /// launch. Each exit that stops early rebuilds the panel so the buttons recover.
    /// </summary>
    private async void FavDeskPlay_Click(object sender, RoutedEventArgs e)
    {
        if (_joinWhenUpCts != null && _joinWhenUpKey != null)
        {
            var focusedRow = FocusFavouriteRow();
            if (focusedRow?.Key == _joinWhenUpKey)
            {
                CancelJoinWhenUpWait();
                UpdateFavouriteDesk();
                BannerSubText.Text = "Auto-Join cancelled.";
                return;
            }
        }

        var row = FocusFavouriteRow();
        if (row == null)
        {
            return;
        }

        // The mod list is taken from the service first and from the cache second. The game port
        // comes from that entry, while the query port is the row's own port.
        var cached = _service.ResolveModList(row.Entry)
                     ?? _service.Cache?.Resolve(row.Entry.Ip, row.Entry.Port);
        var queryPort = row.Entry.Port;
        var gamePort = cached?.GamePort;

        var missingMods = _service.GetMissingMods(row.Entry);
        var loadReady = HygieneService.IsPlayableScore(row.Score)
                        || missingMods.Count == 0;
        var missingPbo = _service.GetModsMissingPbo(row.Entry);
        var needsFirstModSync =
            cached == null
            || !cached.ModListKnown
            || cached.ModIds.Count == 0;

        // A forced live mod sync runs only when the cached state looks unready. The same checks
        // are then repeated on the refreshed data. The launch UI is ended in finally, so a failed
        // sync still releases it.
        if (!loadReady || missingPbo.Count > 0 || needsFirstModSync)
        {
            BeginPlayLaunchUi(row, "Checking which mods this server uses…");
            try
            {
                await EnsureLiveModsForEntryAsync(row.Entry, force: true)
                    .ConfigureAwait(true);
            }
            finally
            {
                EndPlayLaunchUi();
            }

            cached = _service.ResolveModList(row.Entry)
                     ?? _service.Cache?.Resolve(row.Entry.Ip, row.Entry.Port);
            gamePort = cached?.GamePort;

            missingMods = _service.GetMissingMods(row.Entry);
            loadReady = HygieneService.IsPlayableScore(row.Score)
                        || missingMods.Count == 0;
            missingPbo = _service.GetModsMissingPbo(row.Entry);
            needsFirstModSync =
                cached == null
                || !cached.ModListKnown
                || cached.ModIds.Count == 0;

            // Still unready after the sync: an unknown or empty list gets the Sync advice, while a
            // known list with missing mods or missing PBOs gets the Download advice.
            if (!loadReady || missingPbo.Count > 0 || needsFirstModSync)
            {
                UpdateFavouriteDesk();
                if (cached == null || !cached.ModListKnown || cached.ModIds.Count == 0)
                {
                    Alert(
                        "Play",
                        "Couldn’t read which mods this server uses.\n\n" +
                        "Try Sync, then Play again — or wait until the server is up.");
                }
                else if (missingPbo.Count > 0 || missingMods.Count > 0)
                {
                    Alert(
                        "Play",
                        "Mods aren’t ready on disk yet.\n\n" +
                        "Use Download missing, then Play.");
                }
                return;
            }
        }

        // Auto-join is needed when a DayZ client is already running, or when the waiter reports
        // the host is not joinable yet. A password-protected server is passed as not public.
        var expectPublic = ExpectPublicServer(row, _service);
        var needsJoinWhenUp = ProcessLock.IsDayZClientRunning();
        if (!needsJoinWhenUp)
        {
            needsJoinWhenUp = await JoinWhenUpWaiter
                .NeedsAutoJoinAsync(row.Entry.Ip, queryPort, gamePort, expectPublic)
                .ConfigureAwait(true);
        }

        if (needsJoinWhenUp)
        {
            var started = await RunJoinWhenUpWaitAsync(row, queryPort, gamePort, expectPublic)
                .ConfigureAwait(true);
            if (!started)
            {
                UpdateFavouriteDesk();
                return;
            }

            // Waiting can take long and the focus may change; the awaited server's row is read
            // again by its key, keeping the old one if it is no longer listed.
            row = FindServerRowByKey(row.Key) ?? row;
        }

        // The DayZ state is read again after any wait, since the game may have been opened or
        // closed meanwhile. It decides whether Steam is checked, because that check is only
        // requested with DayZ closed.
        var dayZAlreadyOpen = ProcessLock.IsDayZClientRunning();
        BeginPlayLaunchUi(row, "Checking which mods this server uses…");
        try
        {
            await EnsureLiveModsForEntryAsync(row.Entry, force: true)
                .ConfigureAwait(true);
            row = FindServerRowByKey(row.Key) ?? row;

            if (dayZAlreadyOpen)
            {
                FavDeskStatus.Text = "Checking mods on disk…";
                BannerSubText.Text =
                    "Checking mods on disk (Steam update check needs DayZ closed)…";
            }
            else
            {
                FavDeskStatus.Text = "Checking Steam for mod updates…";
                BannerSubText.Text = "Checking Steam for mod updates…";
            }

            // Missing or incomplete mods stop the launch. With DayZ open, Hygiene can only report
            // them. With DayZ closed, it downloads them with joinWhenDone set, so joining
            // continues once the download finishes.
            var pack = await CollectPackDownloadNeedsAsync(row.Entry, !dayZAlreadyOpen).ConfigureAwait(true);
            if (pack.Needs.Count > 0)
            {
                EndPlayLaunchUi();
                ReloadServers();
                UpdateFavouriteDesk();
                if (dayZAlreadyOpen)
                {
                    Alert(
                        "Play",
                        $"{pack.Needs.Count} Workshop mod(s) missing or incomplete on disk.\n\n" +
                        "Close DayZ, then Play again (or Download / update) so Hygiene can pull them.\n\n" +
                        FormatMissingModLines(pack.Needs, 8));
                    return;
                }

                await ServiceDownloadForActiveAsync(row.Entry, pack.Needs, joinWhenDone: true).ConfigureAwait(true);
                return;
            }

            // A skipped Steam check with DayZ closed and a known reason blocks Play. When DayZ is
            // open, the skip is expected and the launch goes on.
            if (!pack.SteamChecked
                && !dayZAlreadyOpen
                && pack.SteamSkipReason != null)
            {
                EndPlayLaunchUi();
                UpdateFavouriteDesk();
                Alert(
                    "Play",
                    "Couldn’t check Steam for Workshop updates.\n\n" +
                    pack.SteamSkipReason +
                    "\n\nOpen Steam · close DayZ Launcher + DZSA, then Play again.\n" +
                    "(Verify selected / Update · Repair stay as a manual backup.)");
                return;
            }

            // With DayZ already running, no connect address can be sent. After the trust gate, the
            // banner, status and toast tell the user to press Play in DayZ, and a risky trust
            // result adds a dialog that can open the stuck-server guide.
            if (dayZAlreadyOpen)
            {
                EndPlayLaunchUi();
                var readyLabel = FriendlyName(row.Entry);
                var (trust, trustResult) = await GateJoinTrustAsync(row.Entry).ConfigureAwait(true);
                if (trust == JoinTrustDecision.StuckCoach)
                {
                    UpdateFavouriteDesk();
                    ShowStuckOnOneServerCoachAsync();
                    return;
                }

                if (trust == JoinTrustDecision.Cancel)
                {
                    UpdateFavouriteDesk();
                    return;
                }

                BannerSubText.Text = pack.SteamChecked
                    ? $"{readyLabel} · ready — press Play in DayZ"
                    : $"{readyLabel} · ready — press Play in DayZ · close DayZ + Play in Hygiene to recheck Steam updates";
                FavDeskStatus.Text = "Host ready — press Play in DayZ";
                ShowJoinWhenUpToast($"{readyLabel} is ready — press Play in DayZ");
                UpdateFavouriteDesk();
                if (trustResult.HasRisk)
                {
                    var open = AskCentered(
                        "DayZ already open",
                        "DayZ is already running, so Hygiene cannot send a new connect address.\n\n" +
                        "Press Play on the DayZ splash only if that host looks right.\n" +
                        "If every join sticks on the wrong server, close DayZ and use Stuck on one server?.\n\n" +
                        $"Listed connect: {trustResult.ConnectIp}:{trustResult.ConnectPort}",
                        new[] { "OK", "Stuck on one server?" },
                        null,
                        "OK");
                    if (string.Equals(open, "Stuck on one server?", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowStuckOnOneServerCoachAsync();
                    }
                }

                return;
            }

            // With DayZ closed, the trust gate and then TryPlayServer must both pass. A refusal or
            // a launch failure releases the launch UI and restores the panel.
            if (!await PassJoinTrustGateAsync(row.Entry).ConfigureAwait(true))
            {
                EndPlayLaunchUi();
                UpdateFavouriteDesk();
                return;
            }

            if (!TryPlayServer(row.Entry, out var msg))
            {
                EndPlayLaunchUi();
                UpdateFavouriteDesk();
                Alert("Play", msg);
                return;
            }

            // After a successful launch the join is recorded and the list reloaded. The launch UI
            // is not ended here; WatchPlayUntilReady is told that the busy state is already held.
            _service.NoteServerJoined(row.Entry.Ip, row.Entry.Port, dayZAlreadyOpen: false);
            ReloadServers();
            BannerSubText.Text = "Starting DayZ (BattlEye + mods)…";
            FavDeskStatus.Text = "Loading server…";
            WatchPlayUntilReady(FriendlyName(row.Entry), busyAlreadyHeld: true);
        }
        catch (Exception ex)
        {
            // Any exception inside the launch sequence stops the status watch, ends the launch UI
            // and rebuilds the panel before reporting, so the buttons do not stay disabled.
            CancelPlayStatusWatch();
            EndPlayLaunchUi();
            UpdateFavouriteDesk();
            Alert("Play", "Play failed:\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// A server counts as public unless the cache marks it password-protected. With no cache entry,
    /// or an unset flag, the comparison with true fails and the server is treated as public.
    /// </summary>
    private static bool ExpectPublicServer(ServerRow row, HygieneService service)
    {
        var cached = service.Cache?.Resolve(row.Entry.Ip, row.Entry.Port);
        return cached?.PasswordProtected != true;
    }
}
