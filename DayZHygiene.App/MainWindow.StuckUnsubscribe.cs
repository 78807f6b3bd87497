/*
 * Recovers from a server the player keeps landing on. A modal picker chooses a remembered server,
 * and the Workshop ids gathered for it are removed: ids with a local folder go through
 * WorkshopDeleter, which recycles the folder and unsubscribes, and the rest are unsubscribed
 * through SteamHostClient "unsub" in batches of 40. A "nuclear" path does the same for every
 * numbered folder under the Workshop content directory. Both cleanup paths refuse to run while the
 * DayZ client is up, and wrap their work in SetAppBusy. Afterwards they call Reclassify and
 * ReloadServers, and they end by shutting down the Steam session. The partial also opens related
 * folders in Explorer, centres ad-hoc dialogs on their owner, removes rows from Active, and syncs
 * the online server list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow
{
    /// <summary>
    /// Shows the picker and reports the outcome as a kind plus an entry. The entry is non-null only
    /// for Picked, which requires "Use this server" with a selected row. Back, Nuclear and Cancel
    /// always carry null.
    /// </summary>
    private (StuckServerPickKind Kind, ActiveServerEntry? Entry) AskPickStuckServer()
    {
        // Last joined first — Favourites rows are often stale / never hosted today.
        var lastJoined = _service.ActiveState.Servers
            .Where(s => !s.ActiveDismissed)
            .OrderByDescending(s => s.EffectiveJoined ?? DateTimeOffset.MinValue)
            .ThenBy(s => FriendlyName(s), StringComparer.OrdinalIgnoreCase)
            .Take(40)
            .ToList();

        // Unlike the Last joined list, this one does not filter on ActiveDismissed; it only
        // requires the Active or Favourite flag. It uses the same ordering and the same cap of 40.
        var onLists = _service.ActiveState.Servers
            .Where(s => s.IsActive || s.IsFavorite)
            .OrderByDescending(s => s.EffectiveJoined ?? DateTimeOffset.MinValue)
            .ThenBy(s => FriendlyName(s), StringComparer.OrdinalIgnoreCase)
            .Take(40)
            .ToList();

        // With nothing to list, a plain three-button prompt replaces the picker. Any answer other
        // than Back or Nuclear… maps to Cancel, and that includes closing the prompt.
        if (lastJoined.Count == 0 && onLists.Count == 0)
        {
            var empty = AskCentered(
                "Pick sticky server",
                "No Last joined / Active / Favourites with a remembered mod list.\n\n"
                + "Join once (or Add to Fav / Sync while the sticky host is up), then try again.\n\n"
                + "Nuclear Unsubscribe all is available if you have no list at all.",
                new[] { "Nuclear…", "Back", "Cancel" },
                null,
                "Cancel");
            if (string.Equals(empty, "Back", StringComparison.OrdinalIgnoreCase))
                return (StuckServerPickKind.Back, null);
            if (string.Equals(empty, "Nuclear…", StringComparison.OrdinalIgnoreCase))
                return (StuckServerPickKind.Nuclear, null);
            return (StuckServerPickKind.Cancel, null);
        }

        // Manual placement matters: CenterDialogOnOwner's handlers return early for any other
        // startup location, so without it the dialog would not be centred on this window.
        var dlg = new Window
        {
            Title = "Which server do you keep landing on?",
            Owner = this,
            Width = 540,
            Height = 460,
            MinWidth = 440,
            MinHeight = 320,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ResizeMode = ResizeMode.CanResize,
            ShowInTaskbar = false,
            Background = (Brush)FindResource("BgBrush"),
            Foreground = (Brush)FindResource("TextBrush")
        };
        // Only the "Use this server" click assigns chosen. The picker starts on Last joined when
        // that list has rows, and otherwise on Active / Fav.
        ActiveServerEntry? chosen = null;
        var showLastJoined = lastJoined.Count > 0;

        // Rows are StuckServerPickRow objects whose Label property is displayed. The click handler
        // casts SelectedItem back to that type to get the entry.
        var list = new ListBox
        {
            DisplayMemberPath = "Label",
            Background = (Brush)FindResource("BgBrush"),
            Foreground = (Brush)FindResource("TextBrush"),
            BorderBrush = (Brush)FindResource("MutedBrush")
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        var emptyHint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("MutedBrush"),
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };

        var hint = new TextBlock
        {
            Text = "Pick the host every join lands on (e.g. PapaDayZ / Manhunt). "
                 + "Next, Hygiene scans all mods for bait redirect openers — not only this pack.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("MutedBrush"),
            Margin = new Thickness(0, 0, 0, 8)
        };

        // Both chips are declared before ApplyPickList because the local function captures them.
        // The null checks inside it allow it to run before the chips are assigned.
        ToggleButton? chipLast = null;
        ToggleButton? chipLists = null;

        // Rebuilds the rows for the current mode and preselects the first one, so "Use this
        // server" works without an extra click. It also re-asserts both chip states, because
        // clicking an already checked ToggleButton unchecks it, and this call puts it back.
        void ApplyPickList()
        {
            var source = showLastJoined ? lastJoined : onLists;
            // Each server entry is mapped to a row through StuckServerPickClosure.ToPickRow, with
            // this window set as the closure's owner.
            var rows = source.Select(new StuckServerPickClosure { owner = this }.ToPickRow).ToList();
            list.ItemsSource = rows;
            list.SelectedItem = rows.FirstOrDefault();
            if (chipLast != null) chipLast.IsChecked = showLastJoined;
            if (chipLists != null) chipLists.IsChecked = !showLastJoined;
            if (source.Count == 0)
            {
                emptyHint.Text = showLastJoined
                    ? "No recent landings. Use Last joined only for hosts you joined from Hygiene."
                    : "No Active / Favourites rows with a login mod list.";
                emptyHint.Visibility = Visibility.Visible;
            }
            else
            {
                emptyHint.Visibility = Visibility.Collapsed;
            }
        }

        // Each chip is enabled only when its list has rows, so the user cannot switch to an empty
        // list.
        chipLast = new ToggleButton
        {
            Content = "Last joined",
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 3, 10, 3),
            IsEnabled = lastJoined.Count > 0,
            ToolTip = "Recent landings — includes hosts you removed from Active / Favourites"
        };
        chipLists = new ToggleButton
        {
            Content = "Active / Fav",
            Padding = new Thickness(10, 3, 10, 3),
            IsEnabled = onLists.Count > 0,
            ToolTip = "Only servers still on Active or Favourites"
        };
        chipLast.IsChecked = showLastJoined;
        chipLists.IsChecked = !showLastJoined;
        chipLast.Click += (_, _) =>
        {
            showLastJoined = true;
            ApplyPickList();
        };
        chipLists.Click += (_, _) =>
        {
            showLastJoined = false;
            ApplyPickList();
        };
        ApplyPickList();

        var listModeRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        listModeRow.Children.Add(chipLast);
        listModeRow.Children.Add(chipLists);

        var buttons = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // Holds the label of the clicked button. It stays null when the dialog is closed from the
        // title bar, which the mapping after ShowDialog treats as Cancel.
        string? pick = null;
        // Every option button sets DialogResult, which closes the modal dialog. Because Cancel is
        // the default button, Enter cancels rather than picking.
        void Option(string label, bool isDefault = false)
        {
            var b = new Button { Content = label, MinWidth = 130, Margin = new Thickness(4), IsDefault = isDefault };
            b.Click += (_, _) =>
            {
                pick = label;
                // The label text is the only link between a button and its outcome, so these
                // strings must match the comparisons made after ShowDialog.
                if (label == "Use this server")
                    chosen = (list.SelectedItem as StuckServerPickRow)?.Entry;
                dlg.DialogResult = true;
            };
            buttons.Children.Add(b);
        }

        Option("Use this server");
        Option("Nuclear…");
        Option("Back");
        Option("Cancel", isDefault: true);

        var pickStack = new StackPanel();
        pickStack.Children.Add(hint);
        pickStack.Children.Add(listModeRow);

        // The top stack and the bottom buttons are added before listWrap, so listWrap, as the last
        // child of a DockPanel, fills the space left between them.
        var pickRoot = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(pickStack, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        pickRoot.Children.Add(pickStack);
        pickRoot.Children.Add(buttons);
        var listWrap = new DockPanel();
        // The hint docks under the list, and the list, added last, takes the remaining height.
        DockPanel.SetDock(emptyHint, Dock.Bottom);
        listWrap.Children.Add(emptyHint);
        listWrap.Children.Add(list);
        pickRoot.Children.Add(listWrap);

        dlg.Content = pickRoot;
        // This must run before ShowDialog, because the centring is hooked to SourceInitialized,
        // which fires while ShowDialog opens the window.
        CenterDialogOnOwner(dlg, this);

        dlg.ShowDialog();
        // Back and Nuclear are checked first. Cancel, a closed window (null pick) and "Use this
        // server" with no selected row all end as Cancel.
        if (string.Equals(pick, "Back", StringComparison.OrdinalIgnoreCase))
            return (StuckServerPickKind.Back, null);
        if (string.Equals(pick, "Nuclear…", StringComparison.OrdinalIgnoreCase))
            return (StuckServerPickKind.Nuclear, null);
        if (string.Equals(pick, "Cancel", StringComparison.OrdinalIgnoreCase) || pick == null || chosen == null)
            return (StuckServerPickKind.Cancel, null);

        return (StuckServerPickKind.Picked, chosen);
    }

    /// <summary>
    /// Opens Explorer windows for the Workshop content folder, the 221100 Workshop manifest
    /// (highlighted when it exists), the client's !workshop folder, and the DayZ folders under
    /// Documents and LocalAppData. Paths that do not exist are skipped quietly by
    /// TryOpenExplorerPath.
    /// </summary>
    private void OpenStuckCleanupFolders()
    {
        var ws = _service.Paths.WorkshopContent;
        TryOpenExplorerPath(ws, selectFile: false);
        if (!string.IsNullOrWhiteSpace(ws))
        {
            // Two GetParent steps climb from the content folder. The manifest is looked for first
            // in a "workshop" subfolder of the result, then directly inside it.
            var content = Directory.GetParent(ws)?.FullName;
            var steamapps = content == null ? null : Directory.GetParent(content)?.FullName;
            if (!string.IsNullOrWhiteSpace(steamapps))
            {
                var acf = Path.Combine(steamapps, "workshop", "appworkshop_221100.acf");
                if (!File.Exists(acf))
                    acf = Path.Combine(steamapps, "appworkshop_221100.acf");
                // When neither candidate exists, selectFile is false and the path is not a
                // directory, so nothing opens.
                TryOpenExplorerPath(acf, selectFile: File.Exists(acf));
            }
        }

        var client = _service.Paths.DayZClient;
        if (!string.IsNullOrWhiteSpace(client))
            TryOpenExplorerPath(Path.Combine(client, "!workshop"));

        TryOpenExplorerPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DayZ"));
        TryOpenExplorerPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ"));
    }

    /// <summary>
    /// With selectFile set and an existing file, Explorer is started with /select so that file is
    /// highlighted. Otherwise only an existing directory is opened. Blank paths and missing paths
    /// do nothing, and start failures are swallowed. The quotes keep paths that contain spaces
    /// intact.
    /// </summary>
    private static void TryOpenExplorerPath(string path, bool selectFile = false)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            if (selectFile && File.Exists(path))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + path + "\"",
                    UseShellExecute = true
                });
                return;
            }

            if (Directory.Exists(path))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + path + "\"",
                    UseShellExecute = true
                });
            }
        }
        catch
        {
            /* best-effort */
        }
    }

    /// <summary>
    /// Returns an approximate count of items cleaned. It returns 0 when the list is empty or DayZ
    /// is running. quietAlert silences the empty-list, no-folders and result messages, but the
    /// DayZ-running and failure alerts still show.
    /// </summary>
    private async Task<int> RunStuckUnsubscribeIdsAsync(
        IReadOnlyList<ulong> ids,
        IReadOnlyDictionary<ulong, string>? names,
        string label,
        bool quietAlert = false)
    {
        if (ids.Count == 0)
        {
            if (!quietAlert)
                Alert("Stuck cleanup", "Nothing to unsubscribe.");
            return 0;
        }
        if (ProcessLock.IsDayZClientRunning())
        {
            Alert("Stuck cleanup", "Close DayZ first, then try again.");
            return 0;
        }

        // Ids that have a local folder become deletable entries. Ids without one are left for the
        // id-only unsubscribe.
        var mods = BuildWorkshopModsForIds(ids, names);
        if (mods.Count == 0 && !quietAlert)
        {
            Alert("Stuck cleanup",
                "None of those Workshop ids have folders under 221100 yet.\n"
                + "Steam may still be subscribed — trying unsubscribe by id anyway.");
        }

        var cleaned = 0;
        SetAppBusy(true, $"Unstuck ({label})…");
        try
        {
            if (mods.Count > 0)
            {
                // shutdownSteamWhenDone is off, leaving the session open for the id-only unsubscribe
                // that may follow; UnsubWorkshopIdsOnlyAsync closes it at the end, and it is closed
                // here when none follows.
                var result = await WorkshopDeleter.DeleteMarkedAsync(
                    mods,
                    _service.Paths.WorkshopJunctions,
                    trySteamUnsub: true,
                    destination: DeleteDestination.RecycleBin,
                    onProgress: p => BannerSubText.Text = p.Phase + ": " + p.Detail,
                    shutdownSteamWhenDone: false).ConfigureAwait(true);
                // Takes the larger of the Unsubscribed and Removed counts, falling back to the
                // folder count when both are zero. For example, 3 folders with a 0/0 result gives
                // cleaned = 3.
                cleaned = Math.Max(result.Unsubscribed, result.Removed);
                if (cleaned <= 0)
                    cleaned = mods.Count;

                // Collects the ids that have no folder entry. For example, ids {1,2,3} with
                // folders for 1 and 3 give [2]. Duplicates in ids are not removed here.
                var extraIds = ids.Where(id => mods.All(m => m.Id != id)).ToList();
                if (extraIds.Count > 0)
                {
                    cleaned += await UnsubWorkshopIdsOnlyAsync(extraIds).ConfigureAwait(true);
                }
                else
                    WorkshopDownloader.ShutdownSteamSession();

                if (!quietAlert)
                    Alert("Stuck cleanup", result.Message
                        + "\n\nTry Official (no mods), then a known-good Favourite — not the landing host.");
            }
            else
            {
                cleaned = await UnsubWorkshopIdsOnlyAsync(ids).ConfigureAwait(true);
                if (!quietAlert)
                    Alert("Stuck cleanup",
                        $"Unsubscribed about {cleaned}/{ids.Count} item(s) (no local folders).\n\n"
                        + "Test Official no-mods, then a known-good join.");
            }

            // A failure while refreshing is swallowed. Otherwise it would reach the outer catch
            // and replace the result already shown with "Cleanup failed".
            try
            {
                Reclassify();
                ReloadServers();
            }
            catch
            {
                /* ignore */
            }
        }
        catch (Exception ex)
        {
            Alert("Stuck cleanup", "Cleanup failed:\n\n" + ex.Message);
        }
        finally
        {
            // Runs in finally, so the busy banner is cleared even after an exception.
            SetAppBusy(false);
        }
        return cleaned;
    }

    /// <summary>
    /// Sends comma-joined batches of 40 ids to SteamHostClient "unsub". The timeout is 400 ms per
    /// id but never below 60,000 ms; 40 ids give 16,000 ms, so the floor applies at this batch
    /// size. A successful batch adds its reported "unsubscribed" value, or the batch size when that
    /// value is missing or the JSON cannot be parsed. A failed batch adds nothing. The Steam
    /// session is shut down afterwards.
    /// </summary>
    private async Task<int> UnsubWorkshopIdsOnlyAsync(IReadOnlyList<ulong> ids)
    {
        var unsubOk = 0;
        const int batchSize = 40;
        for (var i = 0; i < ids.Count; i += batchSize)
        {
            var slice = ids.Skip(i).Take(batchSize).ToList();
            // Shows the end of the current batch. For 95 ids the steps read 40/95, 80/95, then
            // 95/95.
            BannerSubText.Text = $"Unsubscribing {Math.Min(i + batchSize, ids.Count)}/{ids.Count}…";
            var unsub = await SteamHostClient.RunAsync(
                "unsub",
                new[] { string.Join(",", slice) },
                timeoutMs: Math.Max(60_000, slice.Count * 400)).ConfigureAwait(true);
            if (unsub.Ok)
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(unsub.DataJson);
                    if (doc.RootElement.TryGetProperty("unsubscribed", out var u))
                        unsubOk += u.GetInt32();
                    else
                        unsubOk += slice.Count;
                }
                catch
                {
                    unsubOk += slice.Count;
                }
            }
        }

        WorkshopDownloader.ShutdownSteamSession();
        return unsubOk;
    }

    /// <summary>
    /// For each distinct id whose folder exists under the Workshop content path, builds an entry
    /// sized by summing every file recursively; the size stays 0 if enumeration throws. The name is
    /// the trimmed value from names when it is non-blank, and the id otherwise. A blank content
    /// path gives an empty list.
    /// </summary>
    private List<WorkshopModInfo> BuildWorkshopModsForIds(
        IReadOnlyList<ulong> ids,
        IReadOnlyDictionary<ulong, string>? names)
    {
        var mods = new List<WorkshopModInfo>();
        var ws = _service.Paths.WorkshopContent;
        if (string.IsNullOrWhiteSpace(ws))
            return mods;

        foreach (var id in ids.Distinct())
        {
            var dir = Path.Combine(ws, id.ToString());
            if (!Directory.Exists(dir))
                continue;
            long size = 0;
            try
            {
                size = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch
            {
                /* ignore */
            }

            string name;
            if (names != null && names.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n))
                name = n.Trim();
            else
                name = id.ToString();

            // Every entry is tagged Unused and left unpinned so the deleter removes it, whatever
            // its normal classification.
            mods.Add(new WorkshopModInfo
            {
                Id = id,
                Name = name,
                FolderPath = dir,
                SizeBytes = size,
                Tag = ModTag.Unused,
                IsPinned = false
            });
        }

        return mods;
    }

    /// <summary>
    /// Acts on every numbered Workshop folder after a confirmation whose default is No. With
    /// wipeFolders set, the deleter unsubscribes, recycles the folders, closes Steam and accepts
    /// pinned mods. Without it, only Steam unsubscribes are sent, in batches of 40, and the folders
    /// stay on disk.
    /// </summary>
    private async Task RunStuckUnsubscribeAllAsync(bool wipeFolders)
    {
        // Folders are collected before the DayZ check, so an empty Workshop is reported even while
        // the game runs.
        var mods = CollectAllWorkshopModsForNuclear();
        if (mods.Count == 0)
        {
            Alert("Stuck cleanup", "No Workshop content folders found under 221100.");
            return;
        }

        if (ProcessLock.IsDayZClientRunning())
        {
            Alert("Stuck cleanup", "Close DayZ first, then try again.");
            return;
        }

        var modeLabel = wipeFolders ? "Unsubscribe + wipe" : "Unsubscribe";
        if (!Confirm(modeLabel,
            $"{modeLabel} {mods.Count} DayZ Workshop item(s)?\n\n"
            + "Includes always-keep / pinned mods.\n"
            + (wipeFolders
                ? "Folders go to the Recycle Bin."
                : "Folders stay on disk until you wipe them (or run Wipe next)."),
            defaultOk: false))
            return;

        SetAppBusy(true, wipeFolders ? "Unsubscribing + wiping Workshop…" : "Unsubscribing all DayZ Workshop…");
        try
        {
            if (wipeFolders)
            {
                var result = await WorkshopDeleter.DeleteMarkedAsync(
                    mods,
                    _service.Paths.WorkshopJunctions,
                    trySteamUnsub: true,
                    destination: DeleteDestination.RecycleBin,
                    onProgress: p => BannerSubText.Text = p.Phase + ": " + p.Detail,
                    shutdownSteamWhenDone: true,
                    allowPinnedMods: true).ConfigureAwait(true);
                Alert("Stuck cleanup", result.Message + "\n\nReopen Hygiene → Sync, then Direct connect / Favourites with a known IP.");
            }
            else
            {
                var unsubOk = 0;
                var errors = new List<string>();
                const int batchSize = 40;
                for (var i = 0; i < mods.Count; i += batchSize)
                {
                    var slice = mods.Skip(i).Take(batchSize).ToList();
                    BannerSubText.Text = $"Unsubscribing {Math.Min(i + batchSize, mods.Count)}/{mods.Count}…";
                    var ids = string.Join(",", slice.Select(m => m.Id));
                    var unsub = await SteamHostClient.RunAsync(
                        "unsub",
                        new[] { ids },
                        timeoutMs: Math.Max(60_000, slice.Count * 400)).ConfigureAwait(true);
                    // A failed batch records its error and moves on. Here a reply without
                    // "unsubscribed" adds nothing, while unparseable JSON counts the whole batch.
                    if (!unsub.Ok)
                    {
                        errors.Add(unsub.Error ?? "SteamHost unsub failed");
                        continue;
                    }
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(unsub.DataJson);
                        if (doc.RootElement.TryGetProperty("unsubscribed", out var u))
                            unsubOk += u.GetInt32();
                    }
                    catch
                    {
                        unsubOk += slice.Count;
                    }
                }
                WorkshopDownloader.ShutdownSteamSession();

                // Only the first five errors are listed in the message.
                Alert("Stuck cleanup", errors.Count == 0
                    ? $"Unsubscribed about {unsubOk}/{mods.Count} Workshop item(s).\n\n"
                      + "Folders are still on disk — use Wipe folders or clear them in Explorer.\n"
                      + "Then Sync and join a known IP."
                    : $"Unsub finished with issues ({unsubOk}/{mods.Count}).\n\n" + string.Join("\n", errors.Take(5)));
            }

            try
            {
                Reclassify();
                ReloadServers();
            }
            catch
            {
                /* ignore */
            }
        }
        catch (Exception ex)
        {
            Alert("Stuck cleanup", "Cleanup failed:\n\n" + ex.Message);
        }
        finally
        {
            SetAppBusy(false);
        }
    }

    /// <summary>
    /// Includes every subfolder whose name parses as a non-zero ulong, named after the folder
    /// itself, and skips every other subfolder. Entries are tagged Unused and left unpinned, and
    /// sizes fall back to 0 when enumeration throws. A blank or missing content path gives an empty
    /// list.
    /// </summary>
    private List<WorkshopModInfo> CollectAllWorkshopModsForNuclear()
    {
        var mods = new List<WorkshopModInfo>();
        var ws = _service.Paths.WorkshopContent;
        if (string.IsNullOrWhiteSpace(ws) || !Directory.Exists(ws))
            return mods;

        foreach (var dir in Directory.EnumerateDirectories(ws))
        {
            var n = Path.GetFileName(dir);
            if (!ulong.TryParse(n, out var id) || id == 0)
                continue;
            long size = 0;
            try
            {
                size = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch
            {
                /* ignore */
            }
            mods.Add(new WorkshopModInfo
            {
                Id = id,
                Name = n,
                FolderPath = dir,
                SizeBytes = size,
                Tag = ModTag.Unused,
                IsPinned = false
            });
        }
        return mods;
    }


    /// <summary>Keeps the dialog centered on its owner window.</summary>
    private static void CenterDialogOnOwner(Window dlg, Window owner)
    {
        // SourceInitialized fires once the window handle exists and before the window is shown, so
        // the first placement avoids a visible jump. If CenterHwndOnWindow fails, the fallback
        // uses the requested size. For example, an owner at Left 100 and 1000 wide with a 540-wide
        // dialog gives Left = 100 + (1000 − 540) / 2 = 330.
        dlg.SourceInitialized += (_, _) =>
        {
            // Centering only applies when the dialog opted into Manual placement. If the window-handle
            // centering fails, the layout size is used instead.
            if (dlg.WindowStartupLocation != WindowStartupLocation.Manual)
                return;
            dlg.Owner = owner;
            if (!CenterHwndOnWindow(dlg, owner))
            {
                dlg.Left = owner.Left + (owner.ActualWidth - dlg.Width) / 2.0;
                dlg.Top = owner.Top + (owner.ActualHeight - dlg.Height) / 2.0;
            }
        };
        // Runs again after the first render, when the content has been measured.
        dlg.ContentRendered += (_, _) =>
        {
            if (dlg.WindowStartupLocation != WindowStartupLocation.Manual)
                return;
            if (!CenterHwndOnWindow(dlg, owner))
            {
                dlg.Left = owner.Left + (owner.ActualWidth - dlg.Width) / 2.0;
                dlg.Top = owner.Top + (owner.ActualHeight - dlg.Height) / 2.0;
            }
        };
        // Re-centres on every resize, through the window handle only, with no layout fallback.
        dlg.SizeChanged += (_, _) =>
        {
            if (dlg.WindowStartupLocation == WindowStartupLocation.Manual)
                CenterHwndOnWindow(dlg, owner);
        };
    }

    /// <summary>
    /// Marks each selected entry as inactive and dismissed. The dismissed flag also drops it from
    /// the picker's Last joined list. If the saved download watch points at one of the removed
    /// endpoints (IP compared case-insensitively, plus port), the watch is cleared and the download
    /// session ends. The state is then saved and the views are refreshed.
    /// </summary>
    private void RemoveFromActive_Click(object sender, RoutedEventArgs e)
    {
        var selected = ServerList.SelectedItems.Cast<ServerRow>().ToList();
        if (selected.Count == 0)
        {
            Alert("DayZ Hygiene", "Select one or more Active servers first.");
            return;
        }

        var names = string.Join("\n• ", selected.Select(r => FriendlyName(r.Entry)));
        if (!Confirm("Remove from Active",
            "Remove these server(s) from Active?\n\n• " + names + "\n\n"
            + "Mods only used by them can show under Unused mods.\n"
            + "Mods also used by your other Active servers stay protected.",
            defaultOk: false))
            return;

        foreach (var row in selected)
        {
            row.Entry.IsActive = false;
            row.Entry.ActiveDismissed = true;
        }

        try
        {
            var watch = DownloadWatchState.Load();
            if (watch != null && selected.Any(r =>
                    r.Entry.Ip.Equals(watch.Ip, StringComparison.OrdinalIgnoreCase)
                    && r.Entry.Port == watch.Port))
            {
                DownloadWatchState.Clear();
                EndDownloadSession();
            }
        }
        catch
        {
            /* ignore */
        }

        // Saving happens after the flags change and before the reload, so the reload and
        // reclassification work from the updated Active state.
        _service.SaveActive();
        ReloadServers();
        Reclassify();
        SetPane(PaneMode.Empty);
    }

    /// <summary>
    /// This async void click handler catches every exception itself. When the download fails, it
    /// reloads the cached list and alerts at once; when it succeeds, the alert waits until the
    /// merge steps have run. Each path shows one alert, and an exception also restores the banner.
    /// </summary>
    private async void RefreshServers_Click(object sender, RoutedEventArgs e)
    {
        BannerSubText.Text = "Downloading server list…";
        try
        {
            var (ok, total, message) = await _service.RefreshServerListOnlineAsync().ConfigureAwait(true);
            if (!ok)
            {
                _service.ReloadServersCache();
                Alert("Sync", message + "\n\nUsing the last local server list if one exists.");
            }
            else
            {
                BannerSubText.Text = message;
            }
            // The returned count of added servers is used only in the success message. The steps
            // that follow run in the order shown, before the list and classification are rebuilt.
            var merged = _service.MergeLaunchersIntoActive(false);
            _service.CanonicalizeActiveEndpoints();
            _service.SeedKeepSetFromInstalledPacks();
            _service.DemoteIncompleteActive();
            RebuildMapFilterItems();
            ReloadServers();
            Reclassify();
            ApplyBannerStatus();
            if (ok)
                Alert("Sync", message + (merged > 0 ? $"\nAdded {merged} server(s) from joins / favourites." : "\nFavourites and joins merged."));
        }
        catch (Exception ex)
        {
            Alert("Sync", "Could not sync the server list.\n\n" + ex.Message);
            ApplyBannerStatus();
        }
    }
}
