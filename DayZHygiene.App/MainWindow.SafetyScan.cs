/*
 * Runs safety checks on downloaded Workshop mods, launches a server and removes favourites. After
 * a download, TryPostDownloadFileScanAsync runs a file-type audit on a worker thread and then a
 * Windows Defender scan. Hard flags, an unavailable Defender or a Defender threat go to
 * OfferSafetyScanRiskChoiceAsync, and its bool becomes the scan's result.
 * ScanWorkshopDefender_Click runs the same two stages over the whole Workshop root, only reports
 * the outcome and never deletes. TryPlayServer checks the server's mods, clears leftover DayZ
 * client processes and launches a direct connect. The unfav handlers clear favourites, can
 * optionally delete the server's Unique mods, and then reload and reclassify the server list.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DayZHygiene.Core;
using WpfApp = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace DayZHygiene.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns true when the scan is skipped or passes, when Defender is unavailable and no join
    /// was requested, or when the user picks "Join game anyways". It returns false after a delete,
    /// a declined confirm or any other dialog choice. Status text is updated at each stage so the
    /// banner shows progress 1/2 and 2/2.
    /// </summary>
    private async Task<bool> TryPostDownloadFileScanAsync(
        IReadOnlyList<ulong> workshopIds,
        bool joinAfter)
    {
        var folder = _service.Paths.WorkshopContent;
        // A missing folder or an empty id list counts as a pass: the method returns true without
        // scanning or logging anything.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) || workshopIds.Count == 0)
            return true;

        AppendDownloadWatchLog($"SAFETY file-type start · {workshopIds.Count} mod folder(s)");
        BannerSubText.Text = $"Safety scan 1/2 — file-type check…";

        if (DownloadDiagText is not null)
            DownloadDiagText.Text = "Safety scan: file-type…";

        // The audit runs on the thread pool. ConfigureAwait(true) resumes on the UI thread, which
        // the banner and diagnostic text updates below need.
        var audit = await Task.Run(() =>
            WorkshopModFileAudit.ScanModFolders(folder, workshopIds)).ConfigureAwait(true);

        if (audit.HasHardFlags)
        {
            AppendDownloadWatchLog(
                $"SAFETY file-type BLOCKED · {audit.Hits.Count(h => h.IsHard)} hard flag(s)");

            // Collects each Workshop id that has at least one hard hit, dropping hits with no id
            // or id 0. For example, hard hits on 5, 5, 7 and one with no id give [5, 7].
            var deleteIds = audit.Hits
                .Where(h => h.IsHard && h.WorkshopId is { } id && id != 0)
                .Select(h => h.WorkshopId!.Value)
                .Distinct()
                .ToList();
            // When no hard hit carries a usable id, every id from this download becomes a delete
            // candidate, so the delete option still has targets.
            if (deleteIds.Count == 0)
                deleteIds = workshopIds.ToList();

            // The label is the folder name of the first hit for that id, hard or not, or the id as
            // text when no hit matches. This is always the case for fallback ids.
            var names = deleteIds.ToDictionary(
                id => id,
                id => audit.Hits.FirstOrDefault(h => h.WorkshopId == id)?.ModFolderName ?? id.ToString());

            var title = "Safety scan — red-flag files";
            var blockedBody =
                "Hygiene stopped on file types DayZ packs should not need:\n\n" +
                WorkshopModFileAudit.FormatHits(audit, 18, true) +
                "\n\nGame was not started.";
            // File-type hard flags pass joinAfter through as offerPlayAnyway. When not joining,
            // the dialog offers only delete or OK.
            return await OfferSafetyScanRiskChoiceAsync(
                title,
                blockedBody,
                folder,
                deleteIds,
                names,
                joinAfter).ConfigureAwait(true);
        }

        // Non-hard hits do not block. They are only counted into the log line as large notes.
        var largeNotes = audit.Hits.Count(h => !h.IsHard);
        AppendDownloadWatchLog(
            $"SAFETY file-type OK · {audit.FilesScanned} files" +
            (largeNotes > 0 ? $" · {largeNotes} large note(s)" : ""));

        BannerSubText.Text =
            $"Safety scan 2/2 — Windows Defender ({workshopIds.Count} folder(s))…";
        if (DownloadDiagText is not null)
            DownloadDiagText.Text = "Safety scan: Windows Defender running…";

        // Awaiting this delay yields the UI thread for 400 ms before the Defender scan starts.
        await Task.Delay(400).ConfigureAwait(true);

        // Scans only the folders for these ids, not the whole Workshop root, and cannot be
        // cancelled.
        var scan = await WorkshopDefenderScan.ScanModFoldersAsync(
            folder, workshopIds, CancellationToken.None, true).ConfigureAwait(true);

        // Ran false means Defender produced no result. Without a join, the user only sees an alert
        // and the flow continues with true.
        if (!scan.Ran)
        {
            AppendDownloadWatchLog("SAFETY Defender UNAVAILABLE · " + scan.Message.Replace('\n', ' '));

            if (!joinAfter)
            {
                Alert("Defender unavailable", scan.Message);
                return true;
            }

            // For a join with Defender unavailable, the choice is offered with play-anyway always
            // on (true, not joinAfter). Names here are just the id strings.
            var idsFallback = workshopIds.ToList();
            var namesFallback = workshopIds.ToDictionary(id => id, id => id.ToString());
            return await OfferSafetyScanRiskChoiceAsync(
                "Defender unavailable",
                scan.Message + "\n\nGame was not started.",
                folder,
                idsFallback,
                namesFallback,
                true).ConfigureAwait(true);
        }

        // A Defender threat is not attributed to a single id here, so every id from the download
        // is offered for deletion. Play-anyway follows joinAfter, as it does for file-type flags.
        if (scan.ThreatsFound)
        {
            AppendDownloadWatchLog("SAFETY Defender THREATS · exit " + scan.ExitCode);
            var detail = scan.Message;
            // The Defender log tail, when present, is added after the message so the dialog shows
            // the raw detection output.
            if (!string.IsNullOrWhiteSpace(scan.LogTail))
                detail += "\n\n" + scan.LogTail;

            var idsDef = workshopIds.ToList();
            var namesDef = workshopIds.ToDictionary(id => id, id => id.ToString());
            return await OfferSafetyScanRiskChoiceAsync(
                "Safety scan — threat found",
                detail + "\n\nGame was not started.",
                folder,
                idsDef,
                namesDef,
                joinAfter).ConfigureAwait(true);
        }

        AppendDownloadWatchLog(
            $"SAFETY Defender OK · exit {scan.ExitCode} · {workshopIds.Count} folder(s)");

        BannerSubText.Text =
            $"Safety scan OK — file-type + Defender ({workshopIds.Count} mod folder(s))";
        if (DownloadDiagText is not null)
            DownloadDiagText.Text =
                $"Safety scan OK · file-type {audit.FilesScanned} files · Defender {workshopIds.Count} folder(s)";
        // The closing line of the summary depends on joinAfter: it says the game is loading, or
        // that the mods are only on disk.
        var body =
            "No threats found.\n\n" +
            $"• File-type — OK ({audit.FilesScanned} files)\n" +
            $"• Windows Defender — OK ({workshopIds.Count} mod folder(s))\n\n" +
            (joinAfter ? "Loading game…" : "Files are on disk only — Play when you want.");
        if (joinAfter)
        {
            BannerText.Content = DownloadWatchLabel(48) + " — loading game…";
            BannerSubText.Text =
                $"Safety scan OK — file-type + Defender ({workshopIds.Count} mod folder(s)) · loading game…";
        }

        // The dialog is modeless, so true is returned at once and the caller is not held up while
        // the summary stays open.
        ShowInfoNoBlock(
            joinAfter ? "No threats found — loading game" : "No threats found",
            body);
        return true;
    }

    /// <summary>
    /// Builds an owned, non-resizable window that sizes to its content between 420 and 560 wide,
    /// using the app's BgBrush and TextBrush resources. Show, unlike ShowDialog, returns
    /// immediately. The OK button is both default and cancel, so Enter and Esc close the window as
    /// well as a click.
    /// </summary>
    private void ShowInfoNoBlock(string title, string body)
    {
        var dlg = new Window
        {
            Title = title,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420,
            MaxWidth = 560,
            ShowInTaskbar = false,
            Background = (WpfBrush)FindResource("BgBrush"),
            Foreground = (WpfBrush)FindResource("TextBrush"),
        };

        var panel = new DockPanel { Margin = new Thickness(16) };
        var ok = new WpfButton
        {
            Content = "OK",
            MinWidth = 88,
            Margin = new Thickness(8, 4, 0, 0),
            Padding = new Thickness(12, 4, 12, 4),
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = WpfHorizontalAlignment.Right
        };
        ok.Click += (_, _) => dlg.Close();
        // The button is docked to the bottom and added first. The text block is added last, so it
        // fills the remaining space because a DockPanel stretches its last child.
        DockPanel.SetDock(ok, Dock.Bottom);
        panel.Children.Add(ok);
        panel.Children.Add(new TextBlock
        {
            Text = body,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 500,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = (WpfBrush)FindResource("TextBrush")
        });
        dlg.Content = panel;
        // The startup location is set to Manual so that CenterDialogOnOwner decides the position.
        CenterDialogOnOwner(dlg, this);
        dlg.Show();
    }

    /// <summary>
    /// Shows a two-button choice and turns it into a proceed flag. "Delete server mods" always ends
    /// in false, whether the delete runs, is declined or has no ids. Only "Join game anyways",
    /// offered when offerPlayAnyway is true, returns true. OK or a dismissed dialog returns false.
    /// </summary>
    private async Task<bool> OfferSafetyScanRiskChoiceAsync(
        string title,
        string body,
        string workshopFolder,
        List<ulong> deleteIds,
        IReadOnlyDictionary<ulong, string> names,
        bool offerPlayAnyway)
    {
        var buttons = offerPlayAnyway
            ? new[] { "Delete server mods", "Join game anyways" }
            : new[] { "Delete server mods", "OK" };
        var pick = AskCentered(title, body, buttons, defaultButton: "Delete server mods");
        if (string.Equals(pick, "Delete server mods", StringComparison.OrdinalIgnoreCase))
        {
            // With nothing to delete, the user is pointed to the Workshop folder in Explorer
            // instead, and the result is still false.
            if (deleteIds.Count == 0)
            {
                Alert(title, "No Workshop ids to delete. Open the Workshop folder and remove them in Steam.");
                TryOpenExplorerPath(workshopFolder, selectFile: false);
                return false;
            }

            // The confirm lists at most 12 mods as "• name (id)" and uses the id when the name is
            // missing or blank. For example, 15 ids give 12 lines followed by "…".
            if (!Confirm(
                    "Delete server mods",
                    $"Unsubscribe + Recycle Bin for {deleteIds.Count} Workshop mod(s) from this download?\n\n" +
                    string.Join("\n", deleteIds.Take(12).Select(id =>
                        "• " + (names.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n) ? n : id.ToString()) +
                        " (" + id + ")")) +
                    (deleteIds.Count > 12 ? "\n…" : "") +
                    "\n\nClose DayZ first. Cleanup block stays on so auto-update won’t pull them back."))
            {
                return false;
            }

            // The redownload block is recorded before the unsubscribe run, so the ids are already
            // blocked when the cleanup starts.
            _settings.BlockWorkshopRedownload(deleteIds);
            await RunStuckUnsubscribeIdsAsync(deleteIds, names, "safety scan").ConfigureAwait(true);
            AppendDownloadWatchLog($"SAFETY deleted {deleteIds.Count} flagged mod(s)");
            return false;
        }

        if (offerPlayAnyway &&
            string.Equals(pick, "Join game anyways", StringComparison.OrdinalIgnoreCase))
        {
            AppendDownloadWatchLog("SAFETY Join game anyways after threat dialog");
            return true;
        }

        return false;
    }

    /// <summary>
    /// This is a manual two-stage scan of the entire Workshop root from a button. It is async void
    /// because it is an event handler. After the Confirm, the busy state is always cleared by the
    /// finally, including on an early return or an exception.
    /// </summary>
    private async void ScanWorkshopDefender_Click(object sender, RoutedEventArgs e)
    {
        var folder = _service.Paths.WorkshopContent;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Alert("Workshop scan", "DayZ Workshop folder (221100) not found. Set Paths in Settings first.");
            return;
        }

        if (!Confirm(
                "Scan Workshop",
                "1) Fast file-type check (exe / dll / scripts / archives + disguised MZ)\n" +
                "2) Windows Defender on the same folder\n\n" +
                folder +
                "\n\nDefender can take a while on a large Workshop.\n" +
                "A clean Defender result does not clear redirect scripts. " +
                "Red-flag files are a hard stop for this scan — review before you join."))
            return;

        SetAppBusy(true, "Checking Workshop file types…");
        try
        {
            var audit = await Task
                .Run(() => WorkshopModFileAudit.ScanWorkshopRoot(folder))
                .ConfigureAwait(true);

            // Hard flags end the scan here, so Defender never runs on a Workshop that has red-flag
            // files.
            if (audit.HasHardFlags)
            {
                var hardBody =
                    "Hard stop — native / script / archive files that DayZ Workshop packs should not need:\n\n" +
                    WorkshopModFileAudit.FormatHits(audit, 18, true) +
                    $"\n\nScanned {audit.FilesScanned} files.\n" +
                    "Unsubscribe the listed Workshop ids in Steam (or Stuck), then rescan.\n" +
                    "Defender was not started — fix these first.";

                // The first six non-hard notes are appended below the hard list for review.
                var extra = audit.Hits.Where(h => !h.IsHard).ToList();
                if (extra.Count > 0)
                {
                    hardBody += "\n\nAlso noted (review):\n" +
                                string.Join("\n", extra.Take(6).Select(h => "• " + h.RelativePath + " — " + h.Reason));
                }

                var pick = AskCentered(
                    "Workshop red flags",
                    hardBody,
                    new[] { "Open Workshop folder", "Stuck on one server?", "OK" },
                    defaultButton: "OK");

                if (string.Equals(pick, "Open Workshop folder", StringComparison.OrdinalIgnoreCase))
                    TryOpenExplorerPath(folder, selectFile: false);
                else if (string.Equals(pick, "Stuck on one server?", StringComparison.OrdinalIgnoreCase))
                    ShowStuckOnOneServerCoachAsync();
                return;
            }

            SetAppBusy(true, "Windows Defender scanning Workshop…");
            // Unlike the download path, this scans the whole folder in one Defender run.
            var scan = await WorkshopDefenderScan.ScanFolderAsync(folder).ConfigureAwait(true);
            var body = scan.Message;
            // Any flags at this point are non-hard, because hard flags returned earlier. They are
            // listed without the hard-only filter.
            if (audit.HasAnyFlags)
                body = $"File-type check: no hard red flags.\n{WorkshopModFileAudit.FormatHits(audit, 18, false)}\n\n{body}";
            else
                body = $"File-type check: clean ({audit.FilesScanned} files).\n\n{body}";
            if (!string.IsNullOrWhiteSpace(scan.LogTail))
                body += "\n\n" + scan.LogTail;

            // A threat offers the Stuck coach. A clean result is a plain alert that includes both
            // stage summaries.
            if (scan.ThreatsFound)
            {
                var pick = AskCentered(
                    "Defender warning",
                    body + "\n\nReview threats in Windows Security. " +
                    "Prefer Stuck / unsubscribe over Play until cleared.",
                    new[] { "OK", "Stuck on one server?" },
                    defaultButton: "OK");
                if (string.Equals(pick, "Stuck on one server?", StringComparison.OrdinalIgnoreCase))
                    ShowStuckOnOneServerCoachAsync();
            }
            else
                Alert("Workshop scan", body);
        }
        finally
        {
            SetAppBusy(false);
        }
    }

    /// <summary>
    /// Resolves the server's mod list from the service first and falls back to the cache by ip and
    /// port. Local server install folders, passed in or found, replace the Workshop ids: the ids
    /// are passed as null to the launcher and the mod-list and missing-file checks are skipped.
    /// Otherwise, an unknown or empty mod list or any missing mod file returns false with an error.
    /// </summary>
    private bool TryPlayServer(
        ActiveServerEntry entry,
        out string error,
        IReadOnlyList<string>? modFolders = null)
    {
        var resolved = _service.ResolveModList(entry) ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
        // A resolved GamePort above 0 wins. For example, GamePort 2302 with entry.Port 27016
        // connects to 2302, while a null or 0 GamePort uses entry.Port.
        var gamePort = resolved?.GamePort is > 0 ? resolved.GamePort!.Value : entry.Port;
        if (modFolders is null || modFolders.Count <= 0)
            modFolders = TryClientModFoldersFromServerInstall(entry, resolved);
        var hasLocalFolders = modFolders is { Count: > 0 };

        // Local server folders: skip the mod-list and missing-file gates.
        if (!hasLocalFolders)
        {
            if (resolved is null || !resolved.ModListKnown || resolved.ModIds.Count == 0)
            {
                error = "Couldn’t read which mods this server uses.\n\n" +
                        "Try again in a moment, or Sync and pick the server once more.";
                return false;
            }

            var missing = _service.GetModsMissingPbo(entry);
            if (missing.Count > 0)
            {
                error = $"Still missing {missing.Count} mod file(s) on disk (not ready to join).\n\n" +
                        "Use Download missing, wait until they finish, then Play.";
                return false;
            }
        }

        // Clear stale client handles before Play (DayZ · DZSA · launcher) — not the launch child.
        ProcessLock.ClearDayZClientProcesses();
        // Makes up to 10 checks with a 150 ms sleep and a fresh clear between them, so the calling
        // thread is blocked for at most about 1.5 s. Only process names starting with DayZ count
        // as blockers, and DayZServer and DayZLauncher are excluded. The launch runs after the
        // loop even if blockers remain.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            var blockers = ProcessLock.GetBlockingProcesses()
                .Where(n => n.StartsWith("DayZ", StringComparison.OrdinalIgnoreCase) &&
                            !n.StartsWith("DayZServer", StringComparison.OrdinalIgnoreCase) &&
                            !n.StartsWith("DayZLauncher", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (blockers.Count == 0)
                break;
            Thread.Sleep(150);
            ProcessLock.ClearDayZClientProcesses();
        }

        return WorkshopDownloader.TryLaunchDirectConnect(
            _service.Paths.DayZClient,
            entry.Ip,
            gamePort,
            out error,
            _service.Paths.WorkshopContent,
            hasLocalFolders ? null : resolved?.ModIds,
            _settings.ResolvedPlayerName(),
            modFolders);
    }

    /// <summary>
    /// Returns null unless the entry's folder is a server install that yields at least one client
    /// mod path. Ids come from entry.CachedModIds first, then the passed resolved list, and
    /// otherwise from a fresh resolve through the service or the cache.
    /// </summary>
    private IReadOnlyList<string>? TryClientModFoldersFromServerInstall(
        ActiveServerEntry entry,
        ServerInfo? resolved = null)
    {
        var root = FolderForServer(entry);
        if (string.IsNullOrWhiteSpace(root) || !ServerFolderMods.IsServerInstall(root))
            return null;
        // SeedLocalServerFromInstall runs before any ids are read, once the folder is confirmed as
        // a server install.
        SeedLocalServerFromInstall();

        var ids = entry.CachedModIds is { Count: > 0 }
            ? entry.CachedModIds
            : resolved?.ModIds;
        if (ids is null || ids.Count == 0)
        {
            resolved ??= _service.ResolveModList(entry) ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
            ids = resolved?.ModIds;
        }

        var sanitized = ServerLaunch.ClientModPaths(root, ids);
        if (sanitized.Count <= 0)
            return null;

        return sanitized;
    }

    private void SettingsPlayerName_Changed(object sender, RoutedEventArgs e)
    {
        // Changes are ignored until the window is loaded and the settings pane is open.
        if (!IsLoaded || !_settingsOpen)
            return;
        // The sanitized name, which may be null, is stored. The textbox is rewritten only when the
        // sanitized value is non-null and differs from the trimmed input. Settings are saved on
        // every accepted change.
        var clean = HygieneSettings.SanitizePlayerName(SettingsPlayerName.Text);
        _settings.PlayerName = clean;
        if (SettingsPlayerName.Text.Trim() != (clean ?? "") && clean is not null)
            SettingsPlayerName.Text = clean;
        _settings.Save();
    }

    /// <summary>
    /// The task is discarded here, while FavDeskUnfav_Click awaits it in an async void handler.
    /// Both run the same unfav flow.
    /// </summary>
    private void UnfavSelected_Click(object sender, RoutedEventArgs e) =>
        _ = UnfavMarkedFavouritesAsync();

    private async void FavDeskUnfav_Click(object sender, RoutedEventArgs e) =>
        await UnfavMarkedFavouritesAsync();

    /// <summary>
    /// Works only on the Favourites tab and only on selected rows that look favourited. Several
    /// rows get one confirm and a bulk unfav without Unique deletion. One row gets a dialog that
    /// can also delete that server's Unique mods.
    /// </summary>
    private async Task UnfavMarkedFavouritesAsync()
    {
        if (_serverTab != ServerListTab.Favourites)
            return;
        var marked = ServerList.SelectedItems.Cast<ServerRow>()
            .Where(r => HygieneService.LooksFavourited(r.Entry))
            .ToList();
        if (marked.Count == 0)
        {
            Alert("Unfav", "Mark one or more Favourites first.");
            return;
        }

        if (marked.Count > 1)
        {
            if (!Confirm(
                    "Unfav selected",
                    $"Unfav {marked.Count} servers?\n\n" +
                    "Clears Hygiene, DZSA favourites, and vanilla FavouriteServers when present.\n" +
                    "Also clears Active on those rows if they were Active.\n\n" +
                    "Unique mods are not deleted here — they may show under Unused after."))
                return;

            // A failed bulk write is reported, but Hygiene's own favourites count as cleared. In
            // both cases the list is reloaded and reclassified.
            var multi = _service.UnfavouriteMany(marked.Select(r => r.Entry));
            if (!multi.Ok)
                Alert("Unfav", $"Unfav cleared {marked.Count} in Hygiene, but a launcher write failed.\n\n" +
                               multi.Error + "\n\nCheck DZSA / vanilla favourites after Sync if any stars remain.");
            else
                BannerSubText.Text = $"Unfav · {marked.Count} cleared (DZSA −{multi.DzsaRemoved}, vanilla −{multi.BohemiaRemoved})";

            ReloadServers();
            Reclassify();
            SetPane(PaneMode.Empty);
            return;
        }

        var row = marked[0];
        // Unfav only uses Hygiene host+set — never requires mod PBO or load state (e.g. not OFFLN).
        // Do not gate on Selected row: grid may not list this server after re-sync.
        if (_lastClassify is null)
            Reclassify();
        var uniques = _service.GetUniqueModsForKeepServer(row.Entry);
        var uniqueSize = FormatGb(uniques.Sum(m => m.SizeBytes));
        var name = FriendlyName(row.Entry);
        // Long names are cut for the dialog. For example, a 60-character name becomes its first 49
        // characters plus "…", 50 in all.
        if (name.Length > 52)
            name = name[..49] + "…";

        var unfavDetail = uniques.Count == 0
            ? "No Unique mods for this server — Shared / other Active·Fav packs stay."
            : $"{uniques.Count} Unique mod(s) ({uniqueSize}) only this server needs.\n" +
              "Shared mods and pins are never deleted here.";
        var pick = AskCentered(
            "Unfav server",
            "Remove favourite for:\n" + name + "\n\n" +
            "Unfav in Hygiene, DZSA favourites, and vanilla FavouriteServers when present.\n" +
            "Also clears Active if this row was Active.\n\n" +
            unfavDetail + "\n\n" +
            "Unfav only = Unique mods may appear under Unused after.\n" +
            "Unfav + delete Unique = Steam-cleanup those Unique mods now.",
            new[] { "Unfav only", "Unfav + delete Unique", "Cancel" });
        // A null pick leaves everything unchanged.
        if (pick is null)
            return;

        // The exact-case match on the button text decides deletion, and deletion is switched off
        // when the server has no Unique mods.
        var deleteUnique = string.Equals(pick, "Unfav + delete Unique", StringComparison.Ordinal);
        if (deleteUnique && uniques.Count == 0)
            deleteUnique = false;

        DeleteDestination? destination = null;
        if (deleteUnique)
        {
            var destPick = AskCentered(
                "Delete Unique mods",
                $"Steam-cleanup {uniques.Count} Unique mods ({uniqueSize})?\n\n" +
                "Recycle Bin = recoverable\nDelete permanently = cannot undo\n\n" +
                "Leave Steam running · close DayZ / DZSA / DayZ Launcher.",
                new[] { "Recycle Bin", "Delete permanently", "Cancel" });
            if (destPick is null)
                return;
            // Any pick other than "Delete permanently" maps to RecycleBin.
            destination = string.Equals(destPick, "Delete permanently", StringComparison.Ordinal)
                ? DeleteDestination.Permanent
                : DeleteDestination.RecycleBin;
        }

        // The unfav is applied only after every dialog has been answered, so an early return above
        // changes nothing.
        var one = _service.Unfavourite(row.Entry);
        // On failure the Unique delete is skipped, and the list is still reloaded so the rows show
        // whatever was partly cleared.
        if (!one.Ok)
        {
            Alert("Unfav failed",
                "Could not update launcher favourites.\n\n" + one.Error +
                "\n\nHygiene favourite may be partially cleared — check DZSA/vanilla after Refresh.");
            ReloadServers();
            Reclassify();
            return;
        }

        if (deleteUnique && destination is { } dest && uniques.Count > 0)
        {
            // The bar runs from 0 to 1 because progress reports a fraction.
            ProgressPanel.Visibility = Visibility.Visible;
            UpdateFooterTipVisibility();
            DeleteProgressBar.Minimum = 0;
            DeleteProgressBar.Maximum = 1;
            DeleteProgressBar.Value = 0;
            ProgressText.Text = "Removing Unique mods…";
            try
            {
                var del = await WorkshopDeleter.DeleteMarkedAsync(
                    uniques,
                    _service.Paths.WorkshopJunctions,
                    trySteamUnsub: true,
                    destination: dest,
                    onProgress: p =>
                    {
                        DeleteProgressBar.Value = p.Fraction;
                        // The label reads "Phase (3/10)" without detail or "Phase: detail · 3/10"
                        // with it.
                        ProgressText.Text = string.IsNullOrWhiteSpace(p.Detail) ? $"{p.Phase} ({p.Current}/{p.Total})" : $"{p.Phase}: {p.Detail} · {p.Current}/{p.Total}";
                    },
                    shutdownSteamWhenDone: _dlTracker is null);

                if (del.Aborted)
                    Alert("Unfav", "Unfav done, but Unique delete aborted.\n\n" + del.Message);
                else
                {
                    var okBody =
                        $"Unfav done (DZSA −{one.DzsaRemoved}, vanilla −{one.BohemiaRemoved}).\n" +
                        del.Message;
                    if (del.LogPath is not null)
                        okBody += "\n\nLog: " + del.LogPath;
                    Alert("Unfav", okBody);
                }
            }
            catch (Exception ex)
            {
                Alert("Unfav", "Unfav done, but Unique delete failed.\n\n" + ex.Message);
            }
            finally
            {
                // The progress UI is hidden and reset whether the delete succeeded, aborted or
                // threw.
                ProgressPanel.Visibility = Visibility.Collapsed;
                ProgressText.Text = "";
                DeleteProgressBar.Value = 0;
                UpdateFooterTipVisibility();
            }
        }
        else
        {
            var body = $"Unfav done (DZSA −{one.DzsaRemoved}, vanilla −{one.BohemiaRemoved}).\n" +
                       (uniques.Count > 0
                           ? "Unique mods can show under Unused mods."
                           : "No Unique mods to clean.");
            Alert("Unfav", body);
        }

        // Every path that reaches this point, with or without deletion, reloads the servers,
        // reclassifies mods and clears the detail pane.
        ReloadServers();
        Reclassify();
        SetPane(PaneMode.Empty);
    }
}
