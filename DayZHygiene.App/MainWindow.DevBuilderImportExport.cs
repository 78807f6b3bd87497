/*
 * Handles the Dev Builder tab's buttons, and keeps the owner Start button in step with a DayZ
 * server process for a given folder. Most Dev Builder handlers save the pane first, then read
 * CurrentDevBuilderProfile, and stop quietly when it is null. The server watch keeps its state in
 * shared fields: the watched folder, a seen-running flag, a start time, the set of hooked PIDs and
 * an optional console process. KickOwnerStartButtonWatch fills these fields. Process Exited events
 * and the timer's ticks both funnel into RefreshOwnerStartButtonAfterServerExit, which either
 * re-hooks a server that is still running or clears the watch. The Mine-tab status helpers read
 * _ownerNeeds, keyed by "ip:port", and can hide pinned mods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DayZHygiene.Core;
using WinForms = System.Windows.Forms;

namespace DayZHygiene.App
{
    public partial class MainWindow : Window
    {
        private void DevBuilderLaunch_Click(object sender, RoutedEventArgs e)
        {
            // The pane is saved before the profile is read, so the launch uses what is on screen;
            // the copy, export and import-from-server handlers follow the same order.
            PersistDevBuilderProfile();
            var profile = CurrentDevBuilderProfile();
            if (profile == null)
            {
                return;
            }

            // Warnings do not block the launch: they are joined one per line into a confirm
            // prompt, and only a refusal stops before any process is started.
            var warnings = DevBuilder.CollectWarnings(profile, _service.Paths.WorkshopContent);
            if (warnings.Count > 0
                && !Confirm("Launch Builder", string.Join("\n", warnings) + "\n\nLaunch offline Editor anyway?", false))
            {
                return;
            }

            // On failure, the error text goes to an alert and the status and banner lines keep
            // their previous text.
            if (!DevBuilder.TryLaunchOffline(_service.Paths.DayZClient, _service.Paths.WorkshopContent, profile, out var error))
            {
                Alert("Launch Builder", error);
                return;
            }

            DevBuilderStatusText.Text = "Launched DayZ offline with this profile’s mods (no connect).";
            BannerSubText.Text = "Dev Builder launched — offline Editor session.";
        }

        private void DevBuilderOpenEditorFolder_Click(object sender, RoutedEventArgs e)
        {
            // A null folder is reported here and nothing is opened; exceptions from the shell call
            // are caught below.
            var folder = DevBuilder.FindEditorSaveFolder();
            if (folder == null)
            {
                Alert("Editor folder", "Could not find or create the DayZ Editor save folder.");
                return;
            }

            try
            {
                // UseShellExecute is needed because the target is a folder path, not an
                // executable, so the shell opens it in its file browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true,
                });
                DevBuilderStatusText.Text = folder;
            }
            catch (Exception ex)
            {
                Alert("Editor folder", ex.Message);
            }
        }

        private void DevBuilderBrowseExportDest_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Export destination for Editor files",
            };
            // The dialog starts in the current destination only when a profile is selected and the
            // box is not blank; otherwise it keeps its default location.
            if (CurrentDevBuilderProfile() != null && !string.IsNullOrWhiteSpace(DevBuilderExportDestBox.Text))
            {
                dlg.InitialDirectory = DevBuilderExportDestBox.Text;
            }
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            DevBuilderExportDestBox.Text = dlg.FolderName;
            // The chosen folder is saved straight away, so the copy handler and later sessions
            // read the new destination.
            PersistDevBuilderProfile();
        }

        private void DevBuilderCopyExport_Click(object sender, RoutedEventArgs e)
        {
            PersistDevBuilderProfile();
            var profile = CurrentDevBuilderProfile();
            if (profile == null)
            {
                return;
            }

            // A blank box falls back to the default destination under the profile's linked server
            // folder; otherwise the box text is trimmed, so "  D:\out  " becomes "D:\out".
            var dest = string.IsNullOrWhiteSpace(DevBuilderExportDestBox.Text)
                ? DevBuilder.DefaultExportDest(ResolveLinkedServerFolder(profile))
                : DevBuilderExportDestBox.Text.Trim();

            // Unlike the open-folder handler, this one passes the editor lookup result on even
            // when it is null, and leaves any failure report to TryCopyLatestExport.
            var editor = DevBuilder.FindEditorSaveFolder();
            if (!DevBuilder.TryCopyLatestExport(editor, dest, out var error, out var written))
            {
                Alert("Copy export", error);
                return;
            }

            // The status line shows the path the copy reported as written, not the destination
            // that was asked for.
            DevBuilderStatusText.Text = "Copied → " + written;
            BannerSubText.Text = "Editor export copied. Wire it with Editor Loader or BuildLoader yourself.";
        }

        private void DevBuilderExportProfile_Click(object sender, RoutedEventArgs e)
        {
            PersistDevBuilderProfile();
            var profile = CurrentDevBuilderProfile();
            if (profile == null)
            {
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Dev Builder profile",
                Filter = "Hygiene Dev Builder (*.json)|*.json",
                FileName = SanitizeFileName(profile.Name) + ".json",
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // A write error lands in the catch block, and the status line changes only after a
                // successful write.
                File.WriteAllText(dlg.FileName, DevBuilder.ExportProfileJson(profile));
                DevBuilderStatusText.Text = "Profile exported.";
            }
            catch (Exception ex)
            {
                Alert("Export profile", ex.Message);
            }
        }

        private void DevBuilderImportProfileFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import Dev Builder profile",
                Filter = "Hygiene Dev Builder (*.json)|*.json|All files (*.*)|*.*",
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // A null result means the text was read but is not a profile; read and parse
                // exceptions go to the catch block instead.
                var imported = DevBuilder.ImportProfileJson(File.ReadAllText(dlg.FileName));
                if (imported == null)
                {
                    Alert("Import profile", "That file is not a Dev Builder profile.");
                    return;
                }

                EnsureDevBuilderProfiles();
                // The imported profile is appended as a new entry and becomes the selection.
                // Settings are saved before the pane refresh and Reclassify run, the same order
                // the server import uses.
                _settings.DevBuilderProfiles.Add(imported);
                _settings.DevBuilderSelectedProfileId = imported.Id;
                _settings.SaveIncludingDevBuilder();
                RefreshDevBuilderPane();
                Reclassify();
                DevBuilderStatusText.Text = "Profile imported.";
            }
            catch (Exception ex)
            {
                Alert("Import profile", ex.Message);
            }
        }

        private void DevBuilderImportServer_Click(object sender, RoutedEventArgs e)
        {
            // Only entries flagged IsMine are offered, and an empty list stops the handler before
            // any dialog opens.
            var mineEntries = _service.ActiveState.Servers
                .Where(s => s.IsMine)
                .ToList();
            if (mineEntries.Count == 0)
            {
                Alert("Import from server", "Add a server under My servers first.");
                return;
            }

            var picked = PromptPickServer(mineEntries);
            if (picked == null)
            {
                return;
            }

            // The profile is saved and read only after a server is picked, so cancelling the
            // picker leaves the pane untouched.
            PersistDevBuilderProfile();
            var profile = CurrentDevBuilderProfile();
            if (profile == null)
            {
                return;
            }

            profile.LinkedServerKey = $"{picked.Ip}:{picked.Port}";
            // A blank server name keeps the profile's existing name; otherwise the trimmed server
            // name replaces it.
            profile.Name = string.IsNullOrWhiteSpace(picked.Name) ? profile.Name : picked.Name.Trim();

            var allModIds = new List<ulong>();
            // Cached mod IDs are preferred, and ResolveModList is called only when the cache is
            // null or empty. Zero IDs are dropped on both paths.
            if (picked.CachedModIds is { Count: > 0 })
            {
                allModIds.AddRange(picked.CachedModIds.Where(id => id != 0));
            }
            else
            {
                var info = _service.ResolveModList(picked);
                if (info?.ModIds is { Count: > 0 })
                {
                    allModIds.AddRange(info.ModIds.Where(id => id != 0));
                }
            }

            // Extra mods are cleared. Recommended becomes the server's distinct mods that appear
            // in the Recommended list, in server order: server [5,3,5,9] with recommended {3,9}
            // gives [3,9].
            var recommendedSet = DevBuilder.Recommended.Select(r => r.Id).ToHashSet();
            profile.ExtraModIds = new List<ulong>();
            profile.RecommendedEnabled = allModIds.Distinct().Where(recommendedSet.Contains).ToList();

            var content = _service.Paths.WorkshopContent;
            var candidates = new List<(ulong Id, string Name)>();
            // For each distinct ID, a non-blank cached name is tried first and the workshop scan
            // second. IDs with no name are left out of the map candidates but stay in the
            // recommended selection above.
            foreach (var id in allModIds.Distinct())
            {
                var name = picked.CachedModNames is { } cachedNames
                        && cachedNames.TryGetValue(id, out var cached)
                        && !string.IsNullOrWhiteSpace(cached)
                    ? cached
                    : null;
                name ??= WorkshopScanner.TryResolveName(content, id);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    candidates.Add((id, name));
                }
            }

            // A pick above zero means a workshop map and clears the vanilla key; any other result
            // falls back to "ChernarusPlus".
            profile.MapWorkshopId = DevBuilder.TryPickMapWorkshopId(candidates, picked.Name ?? profile.Name);
            if (profile.MapWorkshopId > 0)
            {
                profile.MapVanillaKey = string.Empty;
            }
            else
            {
                profile.MapVanillaKey = "ChernarusPlus";
            }

            // The export destination is replaced only when a local folder is found for the server;
            // otherwise the profile keeps its previous destination.
            var folder = FolderForServer(picked);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                profile.ExportDestFolder = DevBuilder.DefaultExportDest(folder);
            }

            // The timestamp is set before saving, then the pane refresh and Reclassify run in the
            // same order as a file import.
            profile.UpdatedUtc = DateTimeOffset.UtcNow;
            _settings.SaveIncludingDevBuilder();
            RefreshDevBuilderPane();
            Reclassify();

            // The status line shows the map's resolved name, then its numeric ID when no name
            // resolves, or the vanilla key when no workshop map was picked.
            var mapLabel = profile.MapWorkshopId > 0
                ? WorkshopScanner.TryResolveName(content, profile.MapWorkshopId) ?? profile.MapWorkshopId.ToString()
                : profile.MapVanillaKey;
            DevBuilderStatusText.Text =
                $"Imported from {picked.Name ?? profile.LinkedServerKey} · Map: {mapLabel}. Extra is empty — Add only props you need, then Launch Builder.";
        }

        /// <summary>
        /// Builds a modal list of the given servers and returns the chosen entry, or null on
        /// Cancel, Escape or closing the window. Each item's Tag holds its entry, so the selection
        /// maps straight back.
        /// </summary>
        private ActiveServerEntry PromptPickServer(List<ActiveServerEntry> mine)
        {
            var win = new Window
            {
                Title = "Import from server",
                Width = 420,
                Height = 360,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = (Brush)FindResource("BgBrush"),
                ResizeMode = ResizeMode.NoResize,
            };
            var list = new ListBox
            {
                Margin = new Thickness(12),
                Background = (Brush)FindResource("PanelBrush"),
                Foreground = (Brush)FindResource("TextBrush"),
                BorderBrush = (Brush)FindResource("ButtonBorderBrush"),
            };
            foreach (var entry in mine)
            {
                list.Items.Add(new ListBoxItem
                {
                    Content = $"{entry.Name}  ({entry.Ip}:{entry.Port})",
                    Tag = entry,
                    Foreground = (Brush)FindResource("TextBrush"),
                });
            }
            // The first row is preselected so Import works without a click; the caller has already
            // checked that the list is not empty.
            list.SelectedIndex = 0;

            var ok = new Button
            {
                Content = "Import",
                Padding = new Thickness(12, 6, 12, 6),
                IsDefault = true,
                Margin = new Thickness(0, 0, 8, 0),
            };
            var cancel = new Button
            {
                Content = "Cancel",
                Padding = new Thickness(12, 6, 12, 6),
                IsCancel = true,
            };
            // The closures below capture chosen, and the dialog reports true only when a row
            // resolved to an entry.
            ActiveServerEntry chosen = null;
            ok.Click += (_, _) =>
            {
                if (list.SelectedItem is ListBoxItem item && item.Tag is ActiveServerEntry entry)
                {
                    chosen = entry;
                }
                win.DialogResult = chosen != null;
                win.Close();
            };
            cancel.Click += (_, _) =>
            {
                win.DialogResult = false;
                win.Close();
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(12),
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var panel = new DockPanel();
            // The buttons are docked first, so the list, as the last child, fills the rest of the
            // DockPanel.
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(list);
            win.Content = panel;

            // Only the Import path can set DialogResult to true, so any other close returns null.
            return win.ShowDialog() == true ? chosen : null;
        }

        /// <summary>
        /// Returns the edited text on OK, which may be an empty string, and returns null on Cancel
        /// or close, so callers can tell the two apart.
        /// </summary>
        private string PromptText(string title, string label, string initial)
        {
            var win = new Window
            {
                Title = title,
                Width = 360,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = (Brush)FindResource("BgBrush"),
                ResizeMode = ResizeMode.NoResize,
            };
            var box = new TextBox
            {
                Text = initial,
                Margin = new Thickness(12, 8, 12, 8),
                Padding = new Thickness(8, 5, 8, 5),
                Background = (Brush)FindResource("PanelBrush"),
                Foreground = (Brush)FindResource("TextBrush"),
                BorderBrush = (Brush)FindResource("ButtonBorderBrush"),
                CaretBrush = (Brush)FindResource("TextBrush"),
            };
            string result = null;
            var ok = new Button { Content = "OK", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (_, _) => { result = box.Text; win.DialogResult = true; win.Close(); };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(12, 4, 12, 4) };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(12) };
            row.Children.Add(ok);
            row.Children.Add(cancel);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = label, Margin = new Thickness(12, 12, 12, 0), Foreground = (Brush)FindResource("MutedBrush") });
            stack.Children.Add(box);
            stack.Children.Add(row);
            win.Content = stack;
            // All text is selected and focused before the modal opens, so typing replaces the
            // initial value at once.
            box.SelectAll();
            box.Focus();
            return win.ShowDialog() == true ? result : null;
        }

        /// <summary>
        /// Replaces each character not allowed in file names with '_' and then trims. A result that
        /// is blank after trimming becomes "profile": "  " gives "profile", and "a/b" gives "a_b".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(safe) ? "profile" : safe;
        }

        private bool IsMineTab => _serverTab == ServerListTab.Mine;

        private void StartOwnerWatch()
        {
            // The returned task is discarded, so the tick handler returns at once; the owner-watch
            // timer starts here, but the Start-button timer only gets its handler and is started
            // by KickOwnerStartButtonWatch.
            _ownerWatchTimer.Tick += (_, _) => _ = RunOwnerWatchAsync();
            _ownerWatchTimer.Start();
            _ownerStartBtnTimer.Tick += (_, _) => TickOwnerStartButtonWatch();
        }

        private void KickOwnerStartButtonWatch(string folder, bool justStarted = false, Process console = null)
        {
            // The folder is stored as a full path, so later process lookups and refreshes all use
            // one normalized form; a blank folder clears the whole watch.
            _ownerStartBtnWatchFolder = string.IsNullOrWhiteSpace(folder)
                ? null
                : Path.GetFullPath(folder);
            if (_ownerStartBtnWatchFolder == null)
            {
                ClearOwnerStartButtonWatch(keepFolder: false);
                return;
            }

            // A console process handed in replaces any earlier one, so its Exited event can
            // trigger the cleanup below.
            if (console != null)
            {
                AttachOwnerStartConsole(console);
            }

            // Running processes are hooked on both paths below, so exits already in progress are
            // still caught.
            var runningNow = ProcessLock.IsDayZServerRunning(_ownerStartBtnWatchFolder);
            HookOwnerStartServerExits(_ownerStartBtnWatchFolder);
            // Right after a start, the server may not be running yet. The timer starts anyway,
            // with the seen flag set to the current state, and TickOwnerStartButtonWatch then
            // allows a 12-second grace period.
            if (justStarted)
            {
                _ownerStartBtnSeenRunning = runningNow;
                _ownerStartBtnWatchSinceUtc = DateTime.UtcNow;
                if (!_ownerStartBtnTimer.IsEnabled)
                {
                    _ownerStartBtnTimer.Start();
                }
                return;
            }

            // Outside a fresh start, a folder with no running server is not worth watching, so the
            // watch is cleared together with its folder.
            if (!runningNow)
            {
                ClearOwnerStartButtonWatch(keepFolder: false);
                return;
            }

            _ownerStartBtnSeenRunning = true;
            _ownerStartBtnWatchSinceUtc = DateTime.UtcNow;
            if (!_ownerStartBtnTimer.IsEnabled)
            {
                _ownerStartBtnTimer.Start();
            }
        }

        /// <summary>
        /// Resets the watch: it stops the timer, forgets hooked PIDs and the seen flag, and
        /// releases the console. The folder is kept only when keepFolder is true.
        /// </summary>
        private void ClearOwnerStartButtonWatch(bool keepFolder)
        {
            _ownerStartBtnTimer.Stop();
            if (!keepFolder)
            {
                _ownerStartBtnWatchFolder = null;
            }
            _ownerStartBtnSeenRunning = false;
            _ownerStartServerPids.Clear();
            DetachOwnerStartConsole();
        }

        /// <summary>
        /// Only one console is held at a time, because any earlier one is detached first.
        /// EnableRaisingEvents must be set for Exited to fire; if subscribing throws, the process
        /// stays stored but unwatched.
        /// </summary>
        private void AttachOwnerStartConsole(Process console)
        {
            DetachOwnerStartConsole();
            _ownerStartConsoleProcess = console;
            try
            {
                console.EnableRaisingEvents = true;
                console.Exited += OwnerStartConsole_Exited;
            }
            catch
            {
                // ignore
            }
        }

        private void DetachOwnerStartConsole()
        {
            // The field is cleared before unsubscribing and disposing, so a second call during
            // cleanup finds null and returns.
            var console = _ownerStartConsoleProcess;
            _ownerStartConsoleProcess = null;
            if (console == null)
            {
                return;
            }

            try
            {
                console.Exited -= OwnerStartConsole_Exited;
            }
            catch
            {
                // ignore
            }

            try
            {
                console.Dispose();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Process.Exited is raised off the UI thread, so the work is marshalled to the dispatcher.
        /// The folder is read when the exit fires, so a later change to the watched folder does not
        /// redirect this stop.
        /// </summary>
        private void OwnerStartConsole_Exited(object sender, EventArgs e)
        {
            var folder = _ownerStartBtnWatchFolder;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Closing the console also stops a server still running from that folder, before
                // the button is refreshed.
                if (!string.IsNullOrWhiteSpace(folder) && ProcessLock.IsDayZServerRunning(folder))
                {
                    ProcessLock.StopDayZServer(folder);
                }

                RefreshOwnerStartButtonAfterServerExit(folder);
            }));
        }

        /// <summary>
        /// Subscribes to Exited once per server PID: a PID already in the set has its new Process
        /// object disposed at once. On exit, the PID is removed and the process disposed on the UI
        /// thread, and then the button is refreshed.
        /// </summary>
        private void HookOwnerStartServerExits(string folder)
        {
            foreach (var proc in ProcessLock.EnumerateDayZServerProcesses(folder))
            {
                try
                {
                    if (!_ownerStartServerPids.Add(proc.Id))
                    {
                        proc.Dispose();
                        continue;
                    }

                    proc.EnableRaisingEvents = true;
                    proc.Exited += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _ownerStartServerPids.Remove(proc.Id);
                        try
                        {
                            proc.Dispose();
                        }
                        catch
                        {
                            // ignore
                        }

                        RefreshOwnerStartButtonAfterServerExit(folder);
                    }));
                }
                catch
                {
                    // When setting up the hook throws, the Process object is still disposed so its
                    // handle is released.
                    try
                    {
                        proc.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// If another server process still runs from the folder, it is hooked and the watch goes
        /// on. Otherwise the watch is cleared, and the button is reapplied only on the Mine tab,
        /// using the focused server's folder before the exited one.
        /// </summary>
        private void RefreshOwnerStartButtonAfterServerExit(string folder)
        {
            if (!string.IsNullOrWhiteSpace(folder) && ProcessLock.IsDayZServerRunning(folder))
            {
                HookOwnerStartServerExits(folder);
                return;
            }

            ClearOwnerStartButtonWatch(keepFolder: false);
            if (!IsMineTab)
            {
                return;
            }

            var focused = FocusedMineServer();
            ApplyOwnerStartButton(focused != null ? FolderForServer(focused) : folder);
        }

        /// <summary>
        /// Runs on each timer tick and hooks new processes every time, so a server that starts late
        /// still gets an Exited handler.
        /// </summary>
        private void TickOwnerStartButtonWatch()
        {
            var folder = _ownerStartBtnWatchFolder;
            if (string.IsNullOrWhiteSpace(folder))
            {
                ClearOwnerStartButtonWatch(keepFolder: false);
                return;
            }

            HookOwnerStartServerExits(folder);

            var running = ProcessLock.IsDayZServerRunning(folder);
            // While the server runs, the seen flag is latched and the button is refreshed, but
            // only when the Mine tab is showing.
            if (running)
            {
                _ownerStartBtnSeenRunning = true;
                if (IsMineTab)
                {
                    var focused = FocusedMineServer();
                    ApplyOwnerStartButton(focused != null ? FolderForServer(focused) : folder);
                }
                return;
            }

            // A server never seen running gets 12 seconds from the watch start: a tick 5 seconds
            // in simply waits, while a tick 13 seconds in treats the server as gone and clears the
            // watch.
            var elapsed = DateTime.UtcNow - _ownerStartBtnWatchSinceUtc;
            if (!_ownerStartBtnSeenRunning && elapsed < TimeSpan.FromSeconds(12))
            {
                return;
            }

            RefreshOwnerStartButtonAfterServerExit(folder);
        }

        /// <summary>
        /// On window activation, the button is reapplied on the Mine tab only, using the focused
        /// server's folder or else the watched folder; nothing happens when both are blank.
        /// </summary>
        private void NudgeOwnerStartButtonOnActivate()
        {
            if (!IsMineTab)
            {
                return;
            }

            var focused = FocusedMineServer();
            var folder = focused != null ? FolderForServer(focused) : _ownerStartBtnWatchFolder;
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            ApplyOwnerStartButton(folder);
        }

        /// <summary>
        /// Removal clears IsMine rather than deleting entries, which is why the message says player
        /// lists stay. It also drops the server's cached needs and the focus key before saving and
        /// reloading.
        /// </summary>
        private void MineServer_Click(object sender, RoutedEventArgs e)
        {
            var rows = ServerList.SelectedItems.Cast<ServerRow>().ToList();
            if (rows.Count == 0)
            {
                Alert("Remove", "Mark one or more servers first.");
                return;
            }
            // The names are joined with a newline and a bullet, and the message adds the first
            // bullet, so each name sits on its own bullet line.
            var names = string.Join("\n• ", rows.Select(r => FriendlyName(r.Entry)));
            if (!Confirm("Remove", "Remove these server(s) from your list?\n\n• " + names + "\n\nPlayer lists stay as they are.", false))
            {
                return;
            }

            foreach (var row in rows)
            {
                row.Entry.IsMine = false;
                _ownerNeeds.Remove($"{row.Entry.Ip}:{row.Entry.Port}");
            }
            _ownerFocusKey = null;
            _service.SaveActive();
            ReloadServers();
            BannerSubText.Text = rows.Count == 1 ? "Removed from your servers." : $"Removed {rows.Count} from your servers.";
        }

        /// <summary>
        /// Returns zero both when no check result is stored yet and when every stored need is
        /// hidden as a pinned mod.
        /// </summary>
        private int OwnerNeedsCount(ActiveServerEntry entry)
        {
            var key = $"{entry.Ip}:{entry.Port}";
            return _ownerNeeds.TryGetValue(key, out var needs) ? VisibleOwnerNeeds(needs).Count : 0;
        }

        /// <summary>
        /// A loaded mod decides by its Pinned tag or its model's pin flag. Only mods not in
        /// _allMods fall back to the pin policy, with a null name passed as an empty string.
        /// </summary>
        private bool IsAlwaysKeepMod(ulong id, string name)
        {
            var loaded = _allMods.FirstOrDefault(m => m.Id == id);
            if (loaded != null)
            {
                return loaded.Tag == ModTag.Pinned || loaded.Model.IsPinned;
            }
            return PinPolicyLoader.IsPinned(_service.Pins, id, name ?? string.Empty, string.Empty);
        }

        /// <summary>
        /// With ShowAlwaysKeep on, all needs are returned as a new list; otherwise pinned mods are
        /// filtered out.
        /// </summary>
        private List<(ulong Id, string Name)> VisibleOwnerNeeds(IReadOnlyList<(ulong Id, string Name)> needs)
        {
            if (_settings.ShowAlwaysKeep)
            {
                return needs.ToList();
            }
            return needs.Where(n => !IsAlwaysKeepMod(n.Id, n.Name)).ToList();
        }

        /// <summary>
        /// A stored result gives "Mods match Steam" or a count with the right plural: 1 gives "1
        /// outdated mod" and 3 gives "3 outdated mods". With no result stored, the text depends on
        /// whether a watch note is set.
        /// </summary>
        private string OwnerRowStatus(ActiveServerEntry entry)
        {
            var key = $"{entry.Ip}:{entry.Port}";
            if (_ownerNeeds.TryGetValue(key, out var needs))
            {
                var visible = VisibleOwnerNeeds(needs);
                if (visible.Count == 0)
                {
                    return "Mods match Steam";
                }
                return visible.Count == 1 ? "1 outdated mod" : $"{visible.Count} outdated mods";
            }

            return !string.IsNullOrWhiteSpace(_ownerWatchNote) ? "Workshop check is waiting" : "Checking Workshop…";
        }
    }
}
