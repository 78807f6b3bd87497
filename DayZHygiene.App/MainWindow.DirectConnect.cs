/*
 * Runs the server refresh button, the direct-connect dialog and the connect-or-download flow, plus
 * the download lanes those flows start. A direct connect goes from the prompt, to endpoint
 * resolution against the server cache, to an optional favourite, and then to
 * ConnectOrDownloadEntryAsync. That method either joins when nothing needs fetching or passes the
 * needed mods to ServiceDownloadForActiveAsync. Download lanes are held in _dlJobs and
 * _downloadSections, which StartDownloadWatch, DropDownloadJob and ClearDownloadJobs change
 * together. A pending download is saved through DownloadWatchState so that TryResumeDownloadWatch
 * can rebuild its lane on a later run, and ShowDownloadPane swaps the download desk in or out of
 * the main area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using DayZHygiene.Core;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Has two paths. The Find tab re-queries the rows it already shows, while every other tab
    /// first refreshes or reloads the server list, rebuilds the rows and then waits for the live
    /// pass.
    /// </summary>
    private async void UpdateServers_Click(object sender, RoutedEventArgs e)
    {
        if (IsFindTab)
        {
            BannerSubText.Text = "Refreshing players + ms…";
            try
            {
                // Find rows come from a search or Sync, so an empty list means there is nothing to
                // query.
                if (_servers.Count == 0)
                {
                    BannerSubText.Text = "No servers on Find — search or Sync first.";
                    ApplyBannerStatus();
                    return;
                }
                // The kick starts a new live query even if one ran recently. The await below
                // waits for that run, so the counts reflect it.
                KickLivePlayerRefresh(findResortAfterPass: true);
                await _liveRefreshTask!.ConfigureAwait(true);
                var liveAnsweredRefresh = _liveAnsweredKeys.Count;
                // A cluster header stands for all of its members, so it counts as its member
                // count. For example, a header with 3 members plus one plain row gives 4; with 2
                // answered, the banner shows 2 online and 2 offline.
                var totalRows = _servers.Sum(r => r.IsClusterHeader ? r.ClusterMembers.Count : 1);
                // Clamped at zero so that more answered keys than rows never shows a negative
                // offline count.
                var offlineRefresh = Math.Max(0, totalRows - liveAnsweredRefresh);
                BannerSubText.Text = offlineRefresh > 0
                    ? $"Refresh · {liveAnsweredRefresh} online · {offlineRefresh} offline (players + ms)"
                    : $"Refresh · {liveAnsweredRefresh} online (players + ms)";
                ApplyBannerStatus();
            }
            catch (Exception ex)
            {
                BannerSubText.Text = "Refresh failed: " + ex.Message;
                ApplyBannerStatus();
            }

            return;
        }

        BannerSubText.Text = "Refreshing players + ms…";
        try
        {
            // The online list is fetched again only when the saved copy is older than six hours;
            // otherwise the local cache is reloaded from disk.
            if (DzsaServerListFetch.NeedsRefresh(TimeSpan.FromHours(6)))
            {
                var (ok, _, msg) = await _service.RefreshServerListOnlineAsync().ConfigureAwait(true);
                // A failed fetch stops here only when there is no cache at all. With an older
                // cache, the refresh goes on quietly with stale data and leaves the banner
                // unchanged.
                if (!ok && _service.Cache == null)
                {
                    Alert("Refresh", msg);
                    ApplyBannerStatus();
                    return;
                }

                if (ok)
                    BannerSubText.Text = msg;
            }
            else
                _service.ReloadServersCache();

            // Map filters are rebuilt before the rows so that any filter choice matches the maps
            // in the current list.
            RebuildMapFilterItems();
            ReloadServers();
            if (_servers.Count == 0)
            {
                BannerSubText.Text = "No servers on this tab to ping.";
                ApplyBannerStatus();
                return;
            }

            // Expects ReloadServers to have left a live refresh task in _liveRefreshTask. The
            // counts below are read only after that pass completes.
            await _liveRefreshTask!.ConfigureAwait(true);
            var liveAnswered = _liveAnsweredKeys.Count;
            // Counts rows here, not cluster members. For example, 10 rows with 7 answered gives "7
            // online · 3 offline", and with all 10 answered it gives "10/10 online".
            var offlineCount = Math.Max(0, _servers.Count - liveAnswered);
            BannerSubText.Text = offlineCount > 0
                ? $"Refresh · {liveAnswered} online · {offlineCount} offline (players + ms)"
                : $"Refresh · {liveAnswered}/{_servers.Count} online (players + ms)";
        }
        catch (Exception ex)
        {
            Alert("Refresh", "Refresh failed.\n\n" + ex.Message);
            ApplyBannerStatus();
        }
    }

    private async void DownloadServer_Click(object sender, RoutedEventArgs e)
    {
        // Each row button carries its ServerRow in Tag. Any other sender is ignored.
        if (sender is not FrameworkElement { Tag: ServerRow row })
            return;

        await ConnectOrDownloadEntryAsync(row.Entry).ConfigureAwait(true);
    }

    private async void DirectConnect_Click(object sender, RoutedEventArgs e)
    {
        if (!TryPromptDirectConnect(out var ip, out var port, out var addFav))
            return;

        var entry = ResolveDirectConnectEntry(ip, port);
        if (addFav)
        {
            // Saving the favourite is separate from joining. A failure is reported, but the
            // connect attempt still goes ahead.
            var favRes = _service.AddFavourites(new[] { entry });
            if (!favRes.Ok)
                Alert("Direct connect", "Could not add favourite.\n\n" + favRes.Error);
        }

        await ConnectOrDownloadEntryAsync(entry).ConfigureAwait(true);
    }

    private bool TryPromptDirectConnect(out string ip, out int port, out bool addFav)
    {
        // Out parameters must be set on every path, including the cancel and invalid-input
        // returns, so safe defaults are assigned first.
        ip = "";
        port = 2302;
        addFav = false;

        // The dialog is built in code and styled from the window's resources, so FindResource
        // throws if a brush or style key is missing.
        var dlg = new Window
        {
            Title = "Direct connect",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420,
            ShowInTaskbar = false,
            Background = (System.Windows.Media.Brush)FindResource("BgBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
        };

        var ipBox = new TextBox
        {
            Style = (Style)FindResource("HygieneTextBox"),
            MinWidth = 260,
            Margin = new Thickness(0, 0, 0, 10),
        };

        var portBox = new TextBox
        {
            Style = (Style)FindResource("HygieneTextBox"),
            Text = "2302",
            Width = 100,
            Margin = new Thickness(0, 0, 0, 10),
        };

        var favBox = new CheckBox
        {
            Content = "Add to Favourites",
            FontSize = 13,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
            Margin = new Thickness(0, 4, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Two columns (labels, then inputs) by three rows (IP, port, favourite checkbox). The
        // checkbox sits in the input column so that it lines up with the text boxes.
        var inputGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inputGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inputGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inputGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var ipLabel = new TextBlock
        {
            Text = "IP Address:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 10),
        };
        Grid.SetRow(ipLabel, 0);
        Grid.SetColumn(ipLabel, 0);
        Grid.SetRow(ipBox, 0);
        Grid.SetColumn(ipBox, 1);

        var portLabel = new TextBlock
        {
            Text = "Port:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 10),
        };
        Grid.SetRow(portLabel, 1);
        Grid.SetColumn(portLabel, 0);
        Grid.SetRow(portBox, 1);
        Grid.SetColumn(portBox, 1);
        portBox.HorizontalAlignment = HorizontalAlignment.Left;

        Grid.SetRow(favBox, 2);
        Grid.SetColumn(favBox, 1);

        inputGrid.Children.Add(ipLabel);
        inputGrid.Children.Add(ipBox);
        inputGrid.Children.Add(portLabel);
        inputGrid.Children.Add(portBox);
        inputGrid.Children.Add(favBox);

        var hint = new TextBlock
        {
            Text = "Uses query/game port from DZSA when known. Downloads missing mods, then joins.",
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };

        // Records that Connect was actually chosen. A dialog closed any other way leaves it null,
        // and the check after ShowDialog then returns false.
        string? chosen = null;
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = new Button { Content = "Connect", MinWidth = 96, Padding = new Thickness(12, 4, 12, 4), IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", MinWidth = 88, Padding = new Thickness(12, 4, 12, 4), IsCancel = true };
        // Setting DialogResult on a modal WPF window closes it and makes ShowDialog return that
        // value.
        ok.Click += (_, _) =>
        {
            chosen = "Connect";
            dlg.DialogResult = true;
        };
        cancel.Click += (_, _) => dlg.DialogResult = false;
        btns.Children.Add(ok);
        btns.Children.Add(cancel);

        // Enter in either text box confirms straight away, without needing focus on the default
        // button.
        System.Windows.Input.KeyEventHandler enterToConnect = (_, ke) =>
        {
            if (ke.Key == Key.Enter)
            {
                chosen = "Connect";
                dlg.DialogResult = true;
            }
        };
        ipBox.KeyDown += enterToConnect;
        portBox.KeyDown += enterToConnect;

        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(btns, Dock.Bottom);
        root.Children.Add(btns);
        var mid = new StackPanel();
        mid.Children.Add(inputGrid);
        mid.Children.Add(hint);
        root.Children.Add(mid);
        dlg.Content = root;
        // Focus is moved only after Loaded, once the box is in the visual tree, so typing goes
        // straight to the IP field.
        dlg.Loaded += (_, _) => ipBox.Focus();

        if (dlg.ShowDialog() != true || chosen != "Connect")
            return false;

        var ipRaw = ipBox.Text?.Trim() ?? "";
        var portRaw = portBox.Text?.Trim() ?? "2302";
        if (ipRaw.Contains(':'))
        {
            var parts = ipRaw.Split(':');
            if (parts.Length >= 2 && int.TryParse(parts[^1], out var inlinePort))
            {
                portRaw = inlinePort.ToString();
                ipRaw = string.Join(':', parts.Take(parts.Length - 1));
            }
        }

        // IPAddress.TryParse takes only literal addresses, so host names are rejected here.
        if (string.IsNullOrWhiteSpace(ipRaw) || !IPAddress.TryParse(ipRaw, out _))
        {
            Alert("Direct connect", "Enter a valid IP address.");
            return false;
        }

        // Zero, negative and values above 65535 are all rejected, as is text that isn't a number.
        if (!int.TryParse(portRaw, out var parsedPort) || parsedPort <= 0 || parsedPort > 65535)
        {
            Alert("Direct connect", "Enter a valid port (1–65535).\n\nVanilla default is 2302.");
            return false;
        }

        ip = ipRaw;
        port = parsedPort;
        addFav = favBox.IsChecked == true;
        return true;
    }

    private ActiveServerEntry ResolveDirectConnectEntry(string ip, int port)
    {
        // Lookups go from most to least specific: the canonical endpoint, then the typed endpoint,
        // then the best server on that IP. The first hit wins.
        var (resolvedIp, resolvedPort) = _service.CanonicalEndpoint(ip, port);
        var cached = _service.Cache?.Resolve(resolvedIp, resolvedPort)
                     ?? _service.Cache?.Resolve(ip, port)
                     ?? _service.Cache?.BestByIp(ip);
        // A cache hit uses the cached endpoint rather than the typed one, along with its name,
        // falling back to "ip:port" when the name is blank.
        if (cached != null)
        {
            return new ActiveServerEntry
            {
                Ip = cached.Endpoint.Ip,
                Port = cached.Endpoint.Port,
                Name = !string.IsNullOrWhiteSpace(cached.Name)
                    ? cached.Name
                    : $"{cached.Endpoint.Ip}:{cached.Endpoint.Port}",
                IsActive = false,
                Source = "direct-connect",
            };
        }

        // With no cache match, the entry uses the canonical endpoint and an "ip:port" name.
        // ConnectOrDownloadEntryAsync can later replace a name that contains a colon.
        return new ActiveServerEntry
        {
            Ip = resolvedIp,
            Port = resolvedPort,
            Name = $"{resolvedIp}:{resolvedPort}",
            IsActive = false,
            Source = "direct-connect",
        };
    }

    private async Task ConnectOrDownloadEntryAsync(ActiveServerEntry entry)
    {
        SetAppBusy(true, "Checking which mods this server uses…");
        try
        {
            // force: true fetches the server's live mod list even when one is already known, so
            // that the checks below use current data.
            await EnsureLiveModsForEntryAsync(entry, force: true).ConfigureAwait(true);
            var info = _service.ResolveModList(entry)
                        ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
            var name = string.IsNullOrWhiteSpace(entry.Name) ? $"{entry.Ip}:{entry.Port}" : entry.Name;
            // Long names are cut for dialogs. A 60-character name becomes its first 45 characters
            // plus "…".
            if (name.Length > 48) name = name[..45] + "…";

            // Stops unless a mod list is known and holds at least one mod.
            if (info == null || !info.ModListKnown || info.ModIds.Count == 0)
            {
                SetAppBusy(false);
                Alert("Download / Play", "Couldn’t read which mods this server uses.\n\n" +
                                         "Sync while the host is up, or open it in Find once so Hygiene can remember the pack.");
                return;
            }

            // The cached name replaces the entry's name only when the entry has none or looks like
            // an "ip:port" placeholder. It is applied only after the join is confirmed.
            var enrichName = !string.IsNullOrWhiteSpace(info.Name) &&
                             (string.IsNullOrWhiteSpace(entry.Name) || entry.Name.Contains(':'))
                ? info.Name
                : null;

            BannerSubText.Text = "Checking Steam for mod updates…";
            var packCheck = await CollectPackDownloadNeedsAsync(entry, allowSteamInit: true).ConfigureAwait(true);
            // The busy state is dropped before any dialog or download starts, so the prompts below
            // are not shown under the busy overlay.
            SetAppBusy(false);

            // No Steam needs does not mean nothing is missing. Mods absent locally are still
            // checked next and downloaded with a join afterwards.
            if (packCheck.Needs.Count == 0)
            {
                var missing = _service.GetMissingMods(entry);
                if (missing.Count > 0)
                {
                    await ServiceDownloadForActiveAsync(entry, missing, joinWhenDone: true).ConfigureAwait(true);
                    return;
                }

                // If Steam could not be checked for a known reason, the join is refused rather
                // than risking stale Workshop content.
                if (!packCheck.SteamChecked && packCheck.SteamSkipReason != null)
                {
                    Alert("Direct connect",
                        "Couldn’t check Steam for Workshop updates.\n\n" + packCheck.SteamSkipReason);
                    return;
                }

                if (!Confirm("Join server",
                        $"Pack looks complete for:\n{name}\n\n" +
                        "Join with BattlEye + this server's mods?", default))
                    return;

                // The trust gate runs after the user has confirmed and before anything is
                // launched. If it fails, nothing is recorded.
                if (!await PassJoinTrustGateAsync(entry).ConfigureAwait(true))
                    return;

                if (enrichName != null)
                    entry.Name = enrichName;
                else
                    TryEnrichServerNameFromCache(entry);

                if (!TryPlayServer(entry, out var launchErr))
                {
                    Alert("Join", launchErr);
                    return;
                }

                // The join is recorded only after a successful launch, and the list is reloaded so
                // that the row shows it.
                _service.NoteServerJoined(entry.Ip, entry.Port, true);
                ReloadServers();
                return;
            }

            // Steam reported updates or missing items, so those are downloaded and the join
            // follows when they finish.
            await ServiceDownloadForActiveAsync(entry, packCheck.Needs, joinWhenDone: true).ConfigureAwait(true);
        }
        finally
        {
            // Covers the early paths and exceptions thrown before the busy state was dropped.
            if (_appBusyDepth > 0)
                SetAppBusy(false);
        }
    }

    private void PersistDownloadWatch(ActiveServerEntry entry, int gamePort,
        IReadOnlyList<(ulong Id, string Name)> missing, bool? joinWhenDone = null)
    {
        try
        {
            // joinWhenDone overrides the current _dlJoinWhenDone only when it is passed. Save
            // errors are swallowed, so a failed save never stops the download itself.
            DownloadWatchState.FromSession(
                    entry,
                    gamePort,
                    joinWhenDone ?? _dlJoinWhenDone,
                    missing)
                .Save();
        }
        catch
        {
            /* best-effort */
        }
    }

    private async void TryResumeDownloadWatch()
    {
        // Rebuilds a lane from the state saved by PersistDownloadWatch. Saved state without an IP
        // or a positive port is ignored.
        var state = DownloadWatchState.Load();
        if (state == null || string.IsNullOrWhiteSpace(state.Ip) || state.Port <= 0)
            return;

        var entry = _service.ActiveState.Servers.FirstOrDefault(s =>
            s.Ip.Equals(state.Ip, StringComparison.OrdinalIgnoreCase) && s.Port == state.Port);
        // A server the user dismissed is not resumed, and its saved state is cleared so that it is
        // not offered again.
        if (entry?.ActiveDismissed == true)
        {
            DownloadWatchState.Clear();
            return;
        }

        // If the server is no longer in the active list, a stand-alone entry is built from the
        // saved IP, port and name.
        entry ??= new ActiveServerEntry
        {
            Ip = state.Ip,
            Port = state.Port,
            Name = string.IsNullOrWhiteSpace(state.Name) ? $"{state.Ip}:{state.Port}" : state.Name,
            IsActive = false,
            Source = "download-watch-resume",
        };

        // Missing mods are worked out again now, skipping those whose re-download is blocked in
        // settings. Anything installed while the app was closed drops out here.
        var stillMissing = _service.GetMissingMods(entry)
            .Where(m => !_settings.IsWorkshopRedownloadBlocked(m.Id))
            .ToList();
        if (stillMissing.Count == 0)
        {
            DownloadWatchState.Clear();
            BannerSubText.Text = "Previous download finished while Hygiene was closed — pack looks complete.";
            return;
        }

        // Names from the saved state are preferred, and a blank saved name falls back to the name
        // found now.
        var nameById = state.Mods.ToDictionary(m => m.Id, m => m.Name);
        var fresh = stillMissing
            .Select(m => (m.Id, nameById.TryGetValue(m.Id, out var n) && !string.IsNullOrWhiteSpace(n) ? n : m.Name))
            .ToList();

        _dlJoinWhenDone = state.JoinWhenDone;
        _dlJoinIp = state.Ip;
        // The join uses the saved game port when there is one. For example, GamePort 0 with Port
        // 2302 joins on 2302.
        _dlJoinPort = state.GamePort > 0 ? state.GamePort : state.Port;

        // replace: true clears any existing lanes before this lane is added. The state is then
        // saved again with the shorter list, so a later resume starts from here.
        StartDownloadWatch(entry, fresh, DownloadJobKind.Chosen, replace: true);
        PersistDownloadWatch(entry, _dlJoinPort, fresh);

        _serverTab = ServerListTab.Favourites;
        ReloadServers();
        BannerSubText.Text =
            $"Resuming Steam downloads · {fresh.Count} still missing · {DownloadWatchLabel(48)}" +
            (_dlJoinWhenDone ? " · will join when done" : " · download only");
        await PushSteamDownloadsAsync(true);
    }

    /// <summary>
    /// UseShellExecute passes the URI to the shell, which opens whatever handler is registered for
    /// it. Any failure returns false rather than throwing.
    /// </summary>
    private static bool TryOpenSteamUri(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <param name="replace">Clear all lanes first.</param>
    private bool StartDownloadWatch(ActiveServerEntry entry, IReadOnlyList<(ulong Id, string Name)> missingOverride,
        DownloadJobKind kind, bool replace)
    {
        // Clearing keeps the Steam session open so that the new lane can use it at once.
        if (replace)
            ClearDownloadJobs(shutdownSteam: false);

        // A non-verify request for a server that already has a lane only reopens the pane and
        // counts as success, so no duplicate lane is added.
        if (kind != DownloadJobKind.Verify && IsWatchingServer(entry))
        {
            ShowDownloadPane(true);
            return true;
        }

        // When adding rather than replacing, a non-verify lane is refused in verify mode, when a
        // lane of the same kind already exists, or when the lane limit is reached.
        if (!replace && kind != DownloadJobKind.Verify)
        {
            if (_dlVerifyMode || HasDownloadRole(kind) || _dlJobs.Count >= MaxDownloadSections)
                return false;
        }

        // A null tracker means there was nothing to watch, so no section or job is created.
        var tr = _service.BeginDownloadWatch(entry, missingOverride);
        if (tr == null)
            return false;

        var section = new DownloadSectionVm
        {
            Heading = kind switch
            {
                DownloadJobKind.Owner => "Your server — " + FriendlyName(entry),
                DownloadJobKind.Player => "Auto update — " + FriendlyName(entry),
                DownloadJobKind.Verify => "Updating mods",
                _ => "Downloading for " + FriendlyName(entry),
            },
            Summary = tr.Summary,
        };
        foreach (var m in tr.Mods)
            section.Rows.Add(new DownloadModRow(m));

        // Only a Chosen lane can join when done. Its join port is _dlJoinPort when positive, and
        // otherwise the entry's port.
        _dlJobs.Add(new DownloadJob
        {
            Kind = kind,
            Tracker = tr,
            JoinWhenDone = kind == DownloadJobKind.Chosen && _dlJoinWhenDone,
            JoinPort = kind == DownloadJobKind.Chosen && _dlJoinPort > 0 ? _dlJoinPort : entry.Port,
            Section = section,
        });
        _downloadSections.Add(section);
        // Runs after the job is added so that the primary tracker can take the new lane into
        // account.
        SyncPrimaryTracker();
        // -1 matches no real count of finished mods.
        _lastDlDoneCount = -1;

        ShowDownloadPane(true);
        UpdateDownloadSummary();
        _downloadTimer.Start();
        // One immediate tick fills the pane without waiting for the timer's first interval.
        TickDownloadWatch();
        return true;
    }

    private void ClearDownloadJobs(bool shutdownSteam)
    {
        // Jobs, sections, primary tracker and downloads are all cleared together so that none of
        // them points at a removed lane.
        _dlJobs.Clear();
        _downloadSections.Clear();
        _dlTracker = null;
        _downloads.Clear();
        if (shutdownSteam)
            WorkshopDownloader.ShutdownSteamSession();
    }

    private void DropDownloadJob(ActiveServerEntry entry)
    {
        // A lane is matched by its tracker's server IP (ignoring case) and port. Only the first
        // match is removed, and an unknown server does nothing.
        var job = _dlJobs.FirstOrDefault(j =>
            j.Tracker.Server.Ip.Equals(entry.Ip, StringComparison.OrdinalIgnoreCase) &&
            j.Tracker.Server.Port == entry.Port);
        if (job == null)
            return;
        _dlJobs.Remove(job);
        _downloadSections.Remove(job.Section);
        SyncPrimaryTracker();
        UpdateDownloadSummary();
    }

    private void ShowDownloadPane(bool on)
    {
        // The pane opens only when there is at least one lane, so ShowDownloadPane(true) with no
        // jobs closes it.
        _dlTrackerUiOpen = on && _dlJobs.Count > 0;
        DownloadDeskPane.Visibility = _dlTrackerUiOpen ? Visibility.Visible : Visibility.Collapsed;
        DownloadHeaderRow.Visibility = _dlTrackerUiOpen ? Visibility.Visible : Visibility.Collapsed;
        // While open, the download desk replaces the home, favourites, owner and mod list panes,
        // and the mods header is reused for the download title and hint.
        if (_dlTrackerUiOpen)
        {
            SetRightJobOpen(true);
            HomePane.Visibility = Visibility.Collapsed;
            FavouriteDeskPane.Visibility = Visibility.Collapsed;
            OwnerDeskPane.Visibility = Visibility.Collapsed;
            ModList.Visibility = Visibility.Collapsed;
            ModSearchRow.Visibility = Visibility.Collapsed;
            ModFilterPanel.Visibility = Visibility.Collapsed;
            ModsHeaderStack.Visibility = Visibility.Visible;
            if (_dlVerifyMode)
            {
                ModsTitleText.Text = "Updating mods";
                ModsHintText.Text = "Verify / Repair via Steam Workshop (close vanilla launcher + DZSA). Done when Steam says current.";
            }
            else
            {
                ModsTitleText.Text = "Downloading mods";
                // The hint changes once more than one lane is shown, noting that all lanes share
                // Steam's single queue.
                ModsHintText.Text = _dlJobs.Count > 1
                    ? "Chosen server, your server, and one auto update can sit here together. Steam still uses one queue."
                    : "Steam Workshop API download (close vanilla launcher + DZSA). Stages update as folders land.";
            }
            UnusedEmptyPane.Visibility = Visibility.Collapsed;
            ApplyBannerStatus();
            UpdateFooterTipVisibility();
            // Opening the pane starts the wait game when that option is on, and closing it stops
            // the game below.
            StartWaitGameIfEnabled();
            return;
        }
        // Fullscreen is exited before Stop so that the host is not left in its fullscreen state
        // once stopped.
        if (WaitGameHost.IsFullscreen)
            WaitGameHost.SetFullscreen(false);
        WaitGameHost.Stop();
        // The normal pane layout and selection text are restored only on close.
        UpdatePaneChrome();
        UpdateSelectionText();
        ApplyBannerStatus();
    }

    private void BindWaitGamePanel()
    {
        WaitGameHost.BindSettings(_settings, GetAppVersionShort());
        // Each handler is removed before it is added, so calling this again never subscribes the
        // same handler twice.
        WaitGameHost.SettingsChanged -= WaitGameHost_SettingsChanged;
        WaitGameHost.SettingsChanged += WaitGameHost_SettingsChanged;
        WaitGameHost.FullscreenChanged -= WaitGameHost_FullscreenChanged;
        WaitGameHost.FullscreenChanged += WaitGameHost_FullscreenChanged;
        WaitGameHost.CollapsedChanged -= WaitGameHost_CollapsedChanged;
        WaitGameHost.CollapsedChanged += WaitGameHost_CollapsedChanged;
        WaitGameHost.SessionExitRequested -= WaitGameHost_SessionExitRequested;
        WaitGameHost.SessionExitRequested += WaitGameHost_SessionExitRequested;
        ApplyDownloadListScrollForArcade();
    }

    private void WaitGameHost_SessionExitRequested()
    {
        // Ends freeplay and takes the host out of the fullscreen overlay, but only if the overlay
        // is where it is currently parented.
        _arcadeFreeplay = false;
        HideArcadeRestoreBanner();
        if (WaitGameHost.Parent == ArcadeFullscreenHost)
            ArcadeFullscreenHost.Children.Remove(WaitGameHost);
        ArcadeFullscreenOverlay.Visibility = Visibility.Collapsed;
    }
}
