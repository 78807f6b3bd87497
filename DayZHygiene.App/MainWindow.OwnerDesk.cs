/*
 * Builds the owner pane for the user's own servers and drives the local DayZ Server on this PC.
 * UpdateOwnerDesk renders status from `_ownerNeeds`, which RunOwnerWatchAsync fills on a timer
 * with Workshop items missing on disk. It also renders from the per-server folder overrides in
 * settings and from any DayZServer processes running under that folder. The click handlers each
 * resolve the focused owned row with FocusedMineServer and its folder with FolderForServer. They
 * then save settings, start or stop the server, or run Start & Play, and refresh the pane. State
 * shared across these paths includes `_ownerStartPlayCts`, which only the newest Start & Play
 * owns, `_stageBusy` while mods copy, and `_ownerWatchBusy`, which keeps watch runs from
 * overlapping. Rows are matched everywhere by the key "ip:port".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DayZHygiene.Core;

namespace DayZHygiene.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks one owned server and rewrites every owner-pane text from cached state; it reads
        /// `_ownerNeeds` and settings but never queries Steam itself.
        /// </summary>
        private void UpdateOwnerDesk()
        {
            // Off the Mine tab the pane is left exactly as it was.
            if (!IsMineTab) return;

            var owned = _service.ActiveState.Servers.Where(s => s.IsMine).ToList();
            // With no owned servers everything is cleared; passing a null folder also collapses
            // the Start and Stop buttons through ApplyOwnerStartButton.
            if (owned.Count == 0)
            {
                OwnerDeskStatus.Text = "No server yet.";
                OwnerDeskMods.Text = "";
                OwnerFolderText.Text = "";
                OwnerFolderClearBtn.Visibility = Visibility.Collapsed;
                ApplyOwnerPlayRow(false, null);
                ApplyOwnerBuildNote(null);
                OwnerDeskHint.Text = "Add a server by address, or point Paths at the DayZ Server folder on this PC.";
                return;
            }

            var selected = ServerList.SelectedItems.Cast<ServerRow>().ToList();
            // The selected row whose key equals `_ownerFocusKey` wins; otherwise the last selected
            // row is used. Example: rows A and B selected with focus key A gives A, and with a
            // focus key matching neither it gives B.
            var pick = selected.FirstOrDefault(r => r.Key == _ownerFocusKey)?.Entry
                       ?? selected.LastOrDefault()?.Entry;
            // Owned servers exist but none is selected, so the play row and build note hide while
            // the status text keeps its previous value.
            if (pick == null)
            {
                ApplyOwnerPlayRow(false, null);
                ApplyOwnerBuildNote(null);
                return;
            }

            var key = $"{pick.Ip}:{pick.Port}";
            var name = string.IsNullOrWhiteSpace(pick.Name) ? key : pick.Name!;

            // No entry yet means RunOwnerWatchAsync has not stored a result for this key, so the
            // pane says it is still checking.
            if (_ownerNeeds.TryGetValue(key, out var items))
            {
                // Only the filtered list is counted, so a non-empty `items` that filters to
                // nothing still reads as matching Steam.
                var shown = VisibleOwnerNeeds(items);
                if (shown.Count == 0)
                {
                    OwnerDeskStatus.Text = $"{name} — mods match Steam.";
                    OwnerDeskMods.Text = "";
                }
                else
                {
                    // Example: 1 item gives "1 outdated mod", and 3 items give "3 outdated mods".
                    OwnerDeskStatus.Text = shown.Count == 1 ? $"{name} — 1 outdated mod" : $"{name} — {shown.Count} outdated mods";
                    OwnerDeskMods.Text = string.Join("\n", shown.Select(n => "• " + n.Name));
                }
            }
            else
            {
                OwnerDeskStatus.Text = $"{name} — checking Workshop…";
                OwnerDeskMods.Text = "";
            }

            var folder = FolderForServer(pick);
            // The Clear button depends only on an explicit override stored for this key, not on
            // whether FolderForServer found a folder.
            var hasFolderOverride = _settings.OwnerServerFolders != null &&
                                    _settings.OwnerServerFolders.ContainsKey(key);
            OwnerFolderClearBtn.Visibility = hasFolderOverride ? Visibility.Visible : Visibility.Collapsed;
            // Three wordings: no folder, a real server install (copies wait until it stops), or a
            // plain folder that must be uploaded to a host.
            if (folder == null)
                OwnerFolderText.Text = "No folder on this PC yet. Choose one and newer Workshop files copy there. A rented host still needs you to upload that folder.";
            else if (ServerFolderMods.IsServerInstall(folder))
                OwnerFolderText.Text = "Folder on this PC:\n" + folder + "\nNewer files copy in while this server is not running.";
            else
                OwnerFolderText.Text = "Folder on this PC:\n" + folder + "\nNewer files copy in here. Upload this folder to the host when you restart it there.";

            var playerHint = string.IsNullOrWhiteSpace(_settings.OwnerDiscordWebhook)
                ? "Add a Discord webhook on Paths so this reaches you when you are away."
                : "Discord posts when this list changes.";
            var autoNote = _settings.OwnerAutoUpdateMods
                ? "Auto update is on. Local builds and junctions stay as they are."
                : "Auto update for your server is off. Turn it on in Settings → Options → Owner.";
            // The latest watch message goes first, above the auto-update line.
            if (!string.IsNullOrWhiteSpace(_ownerWatchNote))
                autoNote = _ownerWatchNote + "\n" + autoNote;

            // Seeding refreshes the cached mod lists before they are described below; its changed
            // flag is ignored here.
            if (!string.IsNullOrWhiteSpace(folder) && ServerFolderMods.IsServerInstall(folder))
                SeedLocalServerFromInstall();

            // A non-empty local-install description replaces the outdated-mod bullet list written
            // above.
            var localNote = DescribeLocalInstallMods(pick);
            if (!string.IsNullOrWhiteSpace(localNote))
                OwnerDeskMods.Text = localNote;

            ApplyOwnerPlayRow(true, folder);

            // Only a real server install can report server-only mods; the '@' prefix is trimmed
            // for display, so "@Foo" shows as "Foo".
            var serverOnly = !string.IsNullOrWhiteSpace(folder) && ServerFolderMods.IsServerInstall(folder)
                ? ServerLaunch.ServerOnlyNames(folder, pick.CachedModIds)
                : new List<string>();
            if (serverOnly.Count > 0)
            {
                var list = string.Join(", ", serverOnly.Select(n => n.TrimStart('@')));
                autoNote += "\nLeft off the player mod list (no signature): " + list + ". They stay on the server only.";
            }

            OwnerDeskHint.Text = playerHint + "\n" + autoNote;
            // Runs last so the build note reflects the same folder as the rest of the pane.
            ApplyOwnerBuildNote(folder);
        }

        /// <summary>
        /// Starts hidden and shows at most one warning. First it checks whether the server's build
        /// is older than the client on this PC; failing that, it checks whether a running server
        /// predates its own exe. Example: server build 100 against client build 101 gives the first
        /// note and returns.
        /// </summary>
        private void ApplyOwnerBuildNote(string? folder)
        {
            OwnerBuildNote.Text = "";
            OwnerBuildNote.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(folder) || !ServerFolderMods.IsServerInstall(folder))
                return;

            var exe = ServerLaunch.FindExecutable(folder);
            var gameExe = WorkshopDownloader.FindDayZGameExe(_service.Paths.DayZClient);
            int? installed = GameBuild.ReadBuild(exe);
            int? latest = GameBuild.ReadBuild(gameExe);
            // Both builds must read as numbers; if either is null the first check is skipped and
            // the process check runs.
            if (installed is int got && latest is int want && got < want)
            {
                OwnerBuildNote.Text =
                    $"DayZ on this PC is build {want}. This server is build {got}. " +
                    "Update the server, with it stopped, before players can join.";
                OwnerBuildNote.Visibility = Visibility.Visible;
                return;
            }

            if (exe != null && RunningServerStartedBeforeExe(folder, exe))
            {
                // The disk build is appended only when it could be read.
                var note = installed is int disk ? $" The files on disk are build {disk}." : "";
                OwnerBuildNote.Text =
                    "This server was started before the new DayZ Server files." + note +
                    " Stop it, then Start server, so players on the new client can join.";
                OwnerBuildNote.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// True when a DayZServer process whose main module lies under serverRoot started more than
        /// 2 seconds before the exe was last written. Example: a process started 10 s before the
        /// write returns true, while one started 1 s before returns false.
        /// </summary>
        private static bool RunningServerStartedBeforeExe(string serverRoot, string exePath)
        {
            DateTime exeUtc;
            // If the exe timestamp cannot be read, no warning is raised.
            try { exeUtc = File.GetLastWriteTimeUtc(exePath); }
            catch { return false; }

            // The trailing separator stops "C:\Srv" from matching a process in "C:\Srv2\".
            var prefix = Path.GetFullPath(serverRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // The name filter comes first, so MainModule is only read for candidate
                    // processes.
                    if (!p.ProcessName.StartsWith("DayZServer", StringComparison.OrdinalIgnoreCase)) continue;
                    string? path = null;
                    // Reading MainModule can throw for processes this app cannot inspect; the path
                    // then stays null and the process is skipped.
                    try { path = p.MainModule?.FileName; }
                    catch { }
                    if (string.IsNullOrWhiteSpace(path) ||
                        !path!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    DateTime start;
                    // A start time that cannot be read skips only that process.
                    try { start = p.StartTime.ToUniversalTime(); }
                    catch { continue; }
                    if (start < exeUtc.AddSeconds(-2))
                        return true;
                }
                finally
                {
                    // Every Process object from GetProcesses is disposed, including skipped ones,
                    // because this runs in finally.
                    p.Dispose();
                }
            }
            return false;
        }

        /// <summary>
        /// The fade runs last and can turn IsEnabled back off after this method enabled it.
        /// </summary>
        private void ApplyOwnerPlayRow(bool hasServer, string? folder)
        {
            OwnerPlayRow.Visibility = hasServer ? Visibility.Visible : Visibility.Collapsed;
            OwnerPlayBtn.IsEnabled = hasServer;
            ApplyOwnerStartButton(folder);
            SyncOwnerPlayButtonFade();
        }

        /// <summary>
        /// Fades Play on the server pane while DayZ is launching/running, without permanently
        /// disabling it once the client window finally appears.
        /// </summary>
        private void SyncOwnerPlayButtonFade()
        {
            // Neither the button nor its row is on screen, so there is nothing to fade.
            if (OwnerPlayBtn.Visibility != Visibility.Visible &&
                OwnerPlayRow.Visibility != Visibility.Visible)
                return;

            // Either client-process check counts as running.
            var clientRunning = ProcessLock.IsDayZClientRunning() || ProcessLock.IsDayZGameProcessRunning();
            // Launch in progress is inferred from the banner text prefixes or a set
            // `_playingBannerLabel`, which covers the gap before the game window exists.
            var launching = (BannerSubText.Text?.StartsWith("Loading into ", StringComparison.Ordinal) ?? false) ||
                            (BannerSubText.Text?.StartsWith("Starting DayZ", StringComparison.Ordinal) ?? false) ||
                            !string.IsNullOrWhiteSpace(_playingBannerLabel);

            if (clientRunning || launching)
            {
                OwnerPlayBtn.IsEnabled = false;
                OwnerPlayBtn.Opacity = 0.45;
                OwnerPlayBtn.ToolTip = "DayZ is already running — close the game before Play again.";
                return;
            }

            // Re-enabling happens only when the row is shown; a hidden row keeps the disabled
            // state from ApplyOwnerPlayRow.
            if (OwnerPlayRow.Visibility == Visibility.Visible)
            {
                OwnerPlayBtn.IsEnabled = true;
                OwnerPlayBtn.Opacity = 1;
                OwnerPlayBtn.ToolTip = "Launch DayZ and join this server";
            }
        }

        private void OwnerPlay_Click(object sender, RoutedEventArgs e)
        {
            var pick = FocusedMineServer();
            if (pick == null) return;
            // On failure the join is not recorded and no watch starts.
            if (!TryPlayServer(pick, out var error))
            {
                Alert("Play", error);
                return;
            }

            _service.NoteServerJoined(pick.Ip, pick.Port, true);
            WatchPlayUntilReady(FriendlyName(pick), false);
        }

        /// <summary>
        /// The dialog opens at the current folder when there is one; cancelling leaves settings
        /// untouched.
        /// </summary>
        private void OwnerFolderChoose_Click(object sender, RoutedEventArgs e)
        {
            var pick = FocusedMineServer();
            if (pick == null) return;
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Select this server's folder on this PC"
            };
            if (FolderForServer(pick) is { } folder)
                dlg.InitialDirectory = folder;
            if (dlg.ShowDialog(this) != true)
                return;
            // The case-insensitive dictionary is created only on first use; an existing one keeps
            // its comparer.
            _settings.OwnerServerFolders ??= new(StringComparer.OrdinalIgnoreCase);
            // An existing override for the same "ip:port" is replaced.
            _settings.OwnerServerFolders[$"{pick.Ip}:{pick.Port}"] = dlg.FolderName;
            _settings.Save();
            UpdateOwnerDesk();
        }

        private void OwnerFolderClear_Click(object sender, RoutedEventArgs e)
        {
            var pick = FocusedMineServer();
            if (pick == null || _settings.OwnerServerFolders == null) return;
            // Removing a missing key does nothing, but settings are still saved and the pane
            // refreshed.
            _settings.OwnerServerFolders.Remove($"{pick.Ip}:{pick.Port}");
            _settings.Save();
            UpdateOwnerDesk();
        }

        /// <summary>
        /// Four states, checked in this order: hidden (no server install), copying, running, and
        /// ready. Copying is tested before running, so an active stage always shows "Copying
        /// mods…".
        /// </summary>
        private void ApplyOwnerStartButton(string? folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !ServerFolderMods.IsServerInstall(folder))
            {
                OwnerStartServerBtn.Visibility = Visibility.Collapsed;
                OwnerStopServerBtn.Visibility = Visibility.Collapsed;
                return;
            }

            OwnerStartServerBtn.Visibility = Visibility.Visible;

            if (_stageBusy != 0)
            {
                OwnerStartServerBtn.Content = "Copying mods…";
                OwnerStartServerBtn.IsEnabled = false;
                OwnerStopServerBtn.Visibility = Visibility.Collapsed;
                return;
            }

            if (CopyHeldBecauseServerIsRunning(folder))
            {
                OwnerStartServerBtn.Content = "Server is running";
                OwnerStartServerBtn.IsEnabled = false;
                OwnerStartServerBtn.ToolTip =
                    "DayZServer_x64 is running for this folder. Use Stop, or close its console window.";
                OwnerStopServerBtn.Visibility = Visibility.Visible;
                OwnerStopServerBtn.IsEnabled = true;
                OwnerStopServerBtn.ToolTip =
                    "Stop DayZServer for this folder (closes the process; same as closing its console).";
                // The running state keeps the button watch going; the ready branch below clears
                // it.
                KickOwnerStartButtonWatch(folder, justStarted: false);
                return;
            }

            ClearOwnerStartButtonWatch(keepFolder: false);
            OwnerStopServerBtn.Visibility = Visibility.Collapsed;
            // Label and tooltip follow the OwnerStartThenPlay setting.
            OwnerStartServerBtn.Content = _settings.OwnerStartThenPlay ? "Start & Play" : "Start server";
            OwnerStartServerBtn.IsEnabled = true;
            OwnerStartServerBtn.ToolTip = _settings.OwnerStartThenPlay
                ? "Start this DayZ Server, wait until it answers, then launch DayZ with its mods"
                : "Start this DayZ Server on this PC";
        }

        /// <summary>
        /// Confirms, cancels any Start &amp; Play wait, kills the console process tree this app
        /// started, then stops DayZServer processes for the folder.
        /// </summary>
        private void OwnerStopServer_Click(object sender, RoutedEventArgs e)
        {
            var pick = FocusedMineServer();
            var folder = pick == null ? null : FolderForServer(pick);
            if (string.IsNullOrWhiteSpace(folder) || !ServerFolderMods.IsServerInstall(folder))
            {
                Alert("Stop server", "No DayZ Server folder is linked to this row.");
                return;
            }

            // Nothing runs, so only the button is refreshed and no prompt appears.
            if (!ProcessLock.IsDayZServerRunning(folder))
            {
                ApplyOwnerStartButton(folder);
                return;
            }

            // Without a row the folder's last segment is used; trailing slashes are trimmed first,
            // so "C:\Srv\" gives "Srv".
            var name = pick == null
                ? Path.GetFileName(folder.TrimEnd('\\', '/'))
                : FriendlyName(pick);
            if (!Confirm("Stop server", $"Stop DayZServer for:\n\n{name}\n\n" +
                                        "Players on this host will disconnect. Continue?"))
                return;

            // Cancelling first makes a pending Start & Play leave through its cancelled branch
            // instead of launching DayZ.
            _ownerStartPlayCts?.Cancel();
            try
            {
                var console = _ownerStartConsoleProcess;
                // Kill failures are swallowed, and StopDayZServer still runs afterwards.
                if (console != null && !console.HasExited)
                    console.Kill(entireProcessTree: true);
            }
            catch { }

            var stopped = ProcessLock.StopDayZServer(folder);
            ClearOwnerStartButtonWatch(keepFolder: false);
            // Zero stopped is treated as a failure only if the server is still running, since the
            // console kill may already have ended it.
            if (stopped == 0 && ProcessLock.IsDayZServerRunning(folder))
            {
                Alert("Stop server", "Could not stop DayZServer for this folder.\n\n" +
                                     "Close its console window, or end DayZServer_x64 in Task Manager.");
            }

            ApplyOwnerStartButton(folder);
            if (IsMineTab) ReloadServers();
        }

        /// <summary>
        /// An async void handler, so every failure after the launch is caught here and turned into
        /// an alert plus a restored button and banner.
        /// </summary>
        private async void OwnerStartServer_Click(object sender, RoutedEventArgs e)
        {
            var pick = FocusedMineServer();
            var folder = pick == null ? null : FolderForServer(pick);
            // Start is offered only for a real server install on this PC.
            if (pick == null || string.IsNullOrWhiteSpace(folder) || !ServerFolderMods.IsServerInstall(folder))
            {
                Alert("Start server", "This server has no DayZ Server install on this PC.\n\n" +
                                      "A rented host is started there, after you upload the folder.");
                return;
            }

            if (_stageBusy != 0)
            {
                Alert("Start server", "Mods are still copying into this folder. Start the server when that finishes.");
                return;
            }

            if (CopyHeldBecauseServerIsRunning(folder))
            {
                ApplyOwnerStartButton(folder);
                return;
            }

            // A row port from 1 to 65535 is used as is; otherwise the port is read from the
            // folder. Example: port 0 falls back to ReadGamePort.
            var port = pick.Port is >= 1 and <= 65535 ? pick.Port : ServerFolderMods.ReadGamePort(folder);
            // Seeding can update the row's cached mod ids, so the focused row is fetched again;
            // the earlier pick is kept if focus is lost.
            SeedLocalServerFromInstall();
            pick = FocusedMineServer() ?? pick;
            var modIds = pick.CachedModIds;

            Process console;
            try
            {
                // If launch throws, the button state is left as it was.
                console = ServerLaunch.Start(folder, port, modIds);
            }
            catch (Exception ex)
            {
                Alert("Start server", "Could not start DayZ Server.\n\n" + ex.Message);
                return;
            }

            // Sets the same running state as ApplyOwnerStartButton's running branch right away,
            // with the new console handed to the watch.
            OwnerStartServerBtn.Content = "Server is running";
            OwnerStartServerBtn.IsEnabled = false;
            OwnerStartServerBtn.ToolTip =
                "DayZServer_x64 is running for this folder. Use Stop, or close its console window.";
            OwnerStopServerBtn.Visibility = Visibility.Visible;
            OwnerStopServerBtn.IsEnabled = true;
            OwnerStopServerBtn.ToolTip =
                "Stop DayZServer for this folder (closes the process; same as closing its console).";
            KickOwnerStartButtonWatch(folder, justStarted: true, console: console);

            if (!_settings.OwnerStartThenPlay)
            {
                BannerSubText.Text = "DayZ Server is starting.";
                return;
            }

            // Any older Start & Play is cancelled and disposed; the new source becomes the only
            // current one.
            _ownerStartPlayCts?.Cancel();
            _ownerStartPlayCts?.Dispose();
            CancelPlayStatusWatch();
            var cts = new CancellationTokenSource();
            _ownerStartPlayCts = cts;
            var label = FriendlyName(pick);

            _playingBannerLabel = null;
            BannerSubText.Foreground = (Brush)FindResource("MutedBrush");
            // Every exit path below except a successful Play unwinds busy completely by calling
            // SetAppBusy(false) until `_appBusyDepth` is zero.
            SetAppBusy(true, "DayZ Server is starting — waiting for IdleMode…");

            try
            {
                await LocalServerReady.WaitIdleModeAsync(folder, status =>
                {
                    // Status updates go through the Dispatcher and are dropped once a newer Start
                    // & Play owns `_ownerStartPlayCts`.
                    Dispatcher.Invoke(() =>
                    {
                        if (_ownerStartPlayCts != cts) return;
                        BannerSubText.Foreground = (Brush)FindResource("MutedBrush");
                        BannerSubText.Text = status;
                    });
                }, cts.Token).ConfigureAwait(true);

                // Cancellation can arrive after the wait completes without throwing, so the token
                // and the current source are checked again before Play, and leave through the
                // cancelled exit below.
                if (cts.IsCancellationRequested || _ownerStartPlayCts != cts)
                    throw new OperationCanceledException(cts.Token);

                BannerSubText.Text = "Server IdleMode — settling before Play…";
                // The settle delay uses the same token, so Stop during these 8 seconds goes to the
                // cancelled branch.
                await Task.Delay(TimeSpan.FromSeconds(8), cts.Token).ConfigureAwait(true);

                // A failed Play unwinds busy and restores the button and banner, leaving the
                // server running.
                if (!TryPlayServer(pick, out var playError))
                {
                    Alert("Start & Play", playError);
                    while (_appBusyDepth > 0)
                        SetAppBusy(false);
                    ApplyOwnerStartButton(folder);
                    ApplyBannerStatus();
                    return;
                }

                _service.NoteServerJoined(pick.Ip, pick.Port, true);
                BannerSubText.Text = "Starting DayZ (BattlEye + mods)…";
                WatchPlayUntilReady(label, true);
            }
            catch (OperationCanceledException)
            {
                // Stop or a newer Start & Play ends up here silently, with no alert.
                while (_appBusyDepth > 0)
                    SetAppBusy(false);
                ApplyOwnerStartButton(folder);
                ApplyBannerStatus();
            }
            catch (LocalServerStartFailedException ex)
            {
                // A start failure reported by the readiness wait shows its own message without the
                // generic prefix.
                while (_appBusyDepth > 0)
                    SetAppBusy(false);
                Alert("Start & Play", ex.Message);
                ApplyOwnerStartButton(folder);
                ApplyBannerStatus();
            }
            catch (Exception ex)
            {
                // Any other error is reported with the note that the server itself did start.
                while (_appBusyDepth > 0)
                    SetAppBusy(false);
                Alert("Start & Play", "Server was started, but waiting to Play failed.\n\n" + ex.Message);
                ApplyOwnerStartButton(folder);
                ApplyBannerStatus();
            }
            finally
            {
                // The source is disposed only if it is still current; a newer click has already
                // disposed this one and owns the field.
                if (_ownerStartPlayCts == cts)
                {
                    _ownerStartPlayCts.Dispose();
                    _ownerStartPlayCts = null;
                }
            }
        }

        /// <summary>
        /// Runs one owner check. It first refreshes the local server identity and defers while DayZ
        /// runs or Steam is in a quiet period. Otherwise it stores each owned server's needs,
        /// notifies, and may start one download, then stages folders and player updates. The
        /// finally block then sets the next timer interval.
        /// </summary>
        private async Task RunOwnerWatchAsync()
        {
            // A call made while another run is active returns at once; only the run that set the
            // flag clears it in finally.
            if (Interlocked.CompareExchange(ref _ownerWatchBusy, 1, 0) != 0) return;
            var retrySoon = false;
            try
            {
                await RefreshLocalServerIdentityAsync().ConfigureAwait(true);
                // With DayZ open the Workshop check is skipped, but local seeding still runs, and
                // Reclassify runs only when seeding changed something.
                if (ProcessLock.IsDayZClientRunning())
                {
                    _dayZClientWasRunning = true;
                    _ownerWatchNote = "DayZ is open, so the Workshop check waits. It runs again when DayZ is closed.";
                    retrySoon = true;
                    if (SeedLocalServerFromInstall())
                        Reclassify();
                    if (IsMineTab) ReloadServers();
                    StampOwnerModNotes();
                    return;
                }

                if (SteamHostInQuietPeriod(out var wait))
                {
                    _ownerWatchNote = wait;
                    retrySoon = true;
                    if (IsMineTab) ReloadServers();
                    StampOwnerModNotes();
                    return;
                }

                var owned = _service.ActiveState.Servers.Where(s => s.IsMine).ToList();
                var startedDownload = false;
                foreach (var entry in owned)
                {
                    var pack = await CollectPackDownloadNeedsAsync(entry, false,
                                   CancellationToken.None, true, true)
                               .ConfigureAwait(true);
                    var key = $"{entry.Ip}:{entry.Port}";
                    _ownerNeeds[key] = pack.Needs;
                    // This note is overwritten for every server, so after the loop it reflects the
                    // last server processed; it is null when nothing is missing.
                    _ownerWatchNote = pack.Needs.Count == 0 ? null
                        : string.IsNullOrWhiteSpace(pack.SteamSkipReason)
                            ? $"{pack.Needs.Count} Workshop mod(s) missing on disk."
                            : pack.SteamSkipReason;

                    await NotifyOwnerIfChangedAsync(entry, pack.Needs).ConfigureAwait(true);
                    // At most one download starts per run, because the loop breaks whether or not
                    // it started. Servers after the break keep their old `_ownerNeeds` until a
                    // later run.
                    if (_settings.OwnerAutoUpdateMods && pack.Needs.Count > 0 && !IsWatchingServer(entry))
                    {
                        if (await StartSilentWorkshopDownloadAsync(entry, pack.Needs, DownloadJobKind.Owner).ConfigureAwait(true))
                        {
                            startedDownload = true;
                            break;
                        }

                        // A download that could not start schedules the 20-second retry.
                        retrySoon = true;
                        break;
                    }
                }

                // Staging is skipped while a fresh download is running.
                if (!startedDownload)
                    await StageOwnerFoldersAsync().ConfigureAwait(true);

                if (_settings.PlayerAutoUpdateMods && !ProcessLock.IsDayZClientRunning())
                    await TryPlayerAutoUpdateAsync().ConfigureAwait(true);

                if (IsMineTab)
                {
                    ReloadServers();
                    var pick = FocusedMineServer();
                    ApplyOwnerStartButton(pick == null ? null : FolderForServer(pick));
                }

                StampOwnerModNotes();
            }
            finally
            {
                // Set in finally, so the interval is also updated after an exception: 20 seconds
                // when a retry is wanted, otherwise 3 minutes.
                _ownerWatchTimer.Interval = retrySoon
                    ? TimeSpan.FromSeconds(20)
                    : TimeSpan.FromMinutes(3);
                Interlocked.Exchange(ref _ownerWatchBusy, 0);
            }
        }

        /// <summary>
        /// Seeds owned entries from each listed server folder that either has a readable game port
        /// or is the default server path. It returns true if any entry changed.
        /// </summary>
        private bool SeedLocalServerFromInstall()
        {
            var changed = false;
            var defaultRoot = ResolveDayZServerPath();
            var defaultNorm = string.IsNullOrWhiteSpace(defaultRoot)
                ? null
                : Path.GetFullPath(defaultRoot);

            foreach (var root in ListServerFolders())
            {
                var port = ServerFolderMods.TryReadGamePort(root);
                var hasConfig = port.HasValue;
                var isDefault = defaultNorm != null &&
                                root.Equals(defaultNorm, StringComparison.OrdinalIgnoreCase);
                if (!hasConfig && !isDefault)
                    continue;

                // 2302 is used only for the default folder when no port could be read.
                var effectivePort = port ?? 2302;
                changed |= SeedOneServerFolder(root, effectivePort);
            }

            return changed;
        }

        private bool SeedOneServerFolder(string root, int port)
        {
            var installed = ServerFolderMods.Read(root);
            if (installed.Count == 0)
                return false;

            var hostname = ServerFolderMods.ReadHostname(root);
            var seedName = string.IsNullOrWhiteSpace(hostname) ? "Local server" : hostname;
            var seed = _service.EnsureOwnerServer(seedName, "127.0.0.1", port,
                addIfMissing: false, out var storeChanged);

            // LocalBuild mods and mods without a published id are left out, since only Workshop
            // items can be checked against Steam.
            var workshop = installed.Where(m => m.Kind != ServerModKind.LocalBuild && m.PublishedId != 0).ToList();
            // Duplicate ids collapse, and the first display name wins. Example: two installed
            // folders with id 123 give one id with the first folder's name.
            var ids = workshop.Select(m => m.PublishedId).Distinct().ToList();
            var names = workshop.GroupBy(m => m.PublishedId)
                .ToDictionary(g => g.Key, g => g.First().DisplayName);

            var installChanged = SyncOwnerCachedPack(seed, ids, names,
                tagServerFolder: true, reconcileToDisk: ServerFolderMods.IsServerInstall(root));
            if (installChanged)
                storeChanged = true;

            var seedRoot = Path.GetFullPath(root);
            foreach (var entry in _service.ActiveState.Servers.Where(s => s.IsMine))
            {
                if (ReferenceEquals(entry, seed))
                    continue;

                var folder = FolderForServer(entry);
                if (string.IsNullOrWhiteSpace(folder))
                    continue;

                // GetFullPath can throw on a malformed stored path; that entry is skipped.
                try
                {
                    if (!Path.GetFullPath(folder).Equals(seedRoot, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                catch
                {
                    continue;
                }

                if (SyncOwnerCachedPack(entry, ids, names, tagServerFolder: false,
                        reconcileToDisk: ServerFolderMods.IsServerInstall(root)))
                    storeChanged = true;
            }

            // One save covers the seed entry and every matching entry.
            if (storeChanged)
                _service.SaveActive();
            return storeChanged;
        }
    }
}
