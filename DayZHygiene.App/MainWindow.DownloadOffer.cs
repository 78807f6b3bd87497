/*
 * Offers to download the Workshop mods a listed server still needs, asks the player whether to
 * join once the download is done, and hands accepted requests to the Workshop downloader as an
 * on-screen download section. ServiceDownloadForActiveAsync checks in order: pack-risk
 * confirmation, a Yes/No/Cancel prompt, Steam readiness, an existing section for the same server,
 * and then a free slot. Only after these checks pass does it write the shared join target fields
 * and persist and start a watch. A throwing or aborted start drops that job, and it ends the
 * session and hides the pane when no jobs remain.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DayZHygiene.Core;

namespace DayZHygiene.App;

/// <summary>
/// Main window.
/// </summary>
public partial class MainWindow : Window
{
    private enum JoinTrustDecision
    {
        Proceed = 0,
        Cancel = 1,
        StuckCoach = 2,
    }

    private enum StuckCoachStep
    {
        Intro = 0,
        PickServer = 1,
        Scan = 2,
    }

    private enum StuckNav
    {
        Done = 0,
        Back = 1,
    }

    private enum StuckServerPickKind
    {
        Cancel = 0,
        Back = 1,
        Nuclear = 2,
        Picked = 3,
    }

    /// <summary>
    /// Returns without showing anything when needs is empty. joinWhenDone only permits joining; the
    /// player must also answer Yes, so joinAfter is true only when both hold.
    /// </summary>
    private async Task ServiceDownloadForActiveAsync(ActiveServerEntry entry, IReadOnlyList<(ulong WorkshopId, string Name)> needs, bool joinWhenDone)
    {
        if (needs.Count == 0) return;

        // This runs before any prompt, so the ids stay allowed even if the player later cancels.
        _settings.AllowWorkshopRedownload(needs.Select(n => n.WorkshopId));
        // Saves only when the flag was actually set, so an entry that was never dismissed causes
        // no save.
        if (entry.ActiveDismissed)
        {
            entry.ActiveDismissed = false;
            _service.SaveActive();
        }

        // Prefers the service's resolved mod list and falls back to the cache lookup by address;
        // both may yield null.
        var info = _service.ResolveModList(entry) ?? _service.Cache?.Resolve(entry.Ip, entry.Port);
        // GamePort is used only when it is positive. For example, a null or 0 value falls back to
        // entry.Port, and that port becomes the join port.
        var gamePort = info?.GamePort is > 0 ? info.GamePort!.Value : entry.Port;
        var label = string.IsNullOrWhiteSpace(entry.Name) ? $"{entry.Ip}:{entry.Port}" : entry.Name;
        // For example, a 60-character name becomes its first 45 characters plus "…", 46 characters
        // in all.
        if (label.Length > 48) label = string.Concat(label.AsSpan(0, 45), "…");

        if (!ConfirmPackRiskIfNeeded(entry, needs)) return;

        var scanNote = _settings.ScanModsAfterDownload
            ? "After download: safety scan is ON (file-type + Windows Defender).\nHard flags / Defender threats cancel join-after-download.\n\n"
            : "Want a safety scan before Play? Settings → Options → Player →\n"
              + "“After download, safety scan new mods” — file-type + Defender, then join.\n\n";
        var choice = AskCentered(
            "Download / update mods",
            $"Need {needs.Count} Workshop mod(s) for:\n{label}\n\n"
            + "(Missing on disk and/or Steam says outdated.)\n\n"
            + "Steam must be open · close DayZ Launcher + DZSA.\n\n"
            + scanNote
            + "Yes = download, then join when done\n"
            + "No = download only (files on disk — DayZ does not load them until Play)\n"
            + "Cancel = do nothing",
            new[] { "Yes", "No", "Cancel" });
        // A null choice returns. "No" still downloads but forces joinAfter false, and any answer
        // other than Yes or No returns.
        if (choice is null) return;
        var joinAfter = joinWhenDone && string.Equals(choice, "Yes", StringComparison.OrdinalIgnoreCase);
        if (string.Equals(choice, "No", StringComparison.OrdinalIgnoreCase))
            joinAfter = false;
        else if (!string.Equals(choice, "Yes", StringComparison.OrdinalIgnoreCase))
            return;

        // A non-null result is the text shown to the player; null means Steam is ready.
        var steam = WorkshopDownloader.EnsureSteamReadyForWorkshop(allowDedicatedServer: false);
        if (steam != null)
        {
            Alert("Download mods", steam);
            return;
        }

        // Already watching this exact server — just show the pane, don't double‑download.
        if (IsWatchingServer(entry))
        {
            ShowDownloadPane(true);
            return;
        }

        // Refuse if a verify is running, a chosen download is open, or we're full (3 in‑flight).
        if (_dlVerifyMode || HasDownloadRole(DownloadJobKind.Chosen) || _dlJobs.Count >= MaxDownloadSections)
        {
            Alert("Download mods",
                "A download section is already open for a chosen server, or three downloads are already on screen.\n\n"
                + "This one starts when a section finishes.");
            return;
        }

        // The shared join target is set only once this download is taken, so a refused one
        // leaves the running download's join as it was.
        _dlJoinWhenDone = joinAfter;
        _dlJoinIp = entry.Ip;
        _dlJoinPort = gamePort;

        PersistDownloadWatch(entry, gamePort, needs, null);
        if (!StartDownloadWatch(entry, needs, DownloadJobKind.Chosen, false))
        {
            Alert("Download mods", "Could not open a download section for this server.");
            return;
        }

        WorkshopDownloadResult result;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following code needs
            // because it touches controls and _dlJobs.
            result = await WorkshopDownloader.StartDownloadsAsync(
                needs.Select(n => n.WorkshopId).ToList(), false, null, false).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DropDownloadJob(entry);
            if (_dlJobs.Count == 0)
            {
                EndDownloadSession();
                ShowDownloadPane(false);
            }
            Alert("Download mods", "Steam download failed.\n\n" + ex.Message);
            return;
        }

        // Counts as a failure when the download was aborted, or when nothing started and there
        // were errors. A partial start with errors continues and shows its message at the end.
        if (result.Aborted || (result.DownloadStarted == 0 && result.Errors.Count > 0))
        {
            DropDownloadJob(entry);
            if (_dlJobs.Count == 0)
            {
                EndDownloadSession();
                ShowDownloadPane(false);
            }
            Alert("Download mods", result.Message);
            return;
        }

        TryOpenSteamUri("steam://open/downloads");
        // The suffix reads the shared join flag, so it reflects the latest accepted request.
        BannerSubText.Text = result.Message + (_dlJoinWhenDone ? " · will join when done" : " · download only");
        // Shows only the last three log lines, joined on one line.
        DownloadDiagText.Text = string.Join(" · ", result.Log.TakeLast(3));
        if (result.Errors.Count > 0)
            Alert("Download mods", result.Message);
    }
}
