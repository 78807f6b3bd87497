/*
 * Runs the Steam cleanup of marked mod rows. It first narrows the marks through a chain of
 * prompts: mods on a server the user runs, mods a played server still uses, mods shared with
 * same-address maps, mods other Active servers still need, and sibling maps whose mod lists are
 * not cached. Each narrowing step unchecks rows and re-reads the marks, so later checks and the
 * final count see only what is still marked. The remaining models go to WorkshopDeleter with a
 * progress callback. After a run that is not aborted, it blocks redownload of the cleaned ids,
 * drops a download watch that includes them, reports, clears marks, reclassifies and switches
 * pane.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow
{
    /// <summary>
    /// Returning at any prompt leaves untouched every row that earlier accepted prompts did not
    /// uncheck. Rows already unchecked by an accepted prompt stay unchecked.
    /// </summary>
    private async void DeleteMarkedAsync()
    {
        // marks are the row objects (Id, IsSelected, roles) and marked are their models handed to
        // the deleter. Both lists are rebuilt together after every uncheck step, so they always
        // have the same count.
        var marks = MarkedModRows();
        var marked = marks.Select(m => m.Model).ToList();
        if (marked.Count == 0)
        {
            Alert("DayZ Hygiene", "Mark some mods first.");
            return;
        }

        // These two checks run only in owner mode.
        if (_ownerDesk)
        {
            // ownedIds is used again below to drop owned ids from the played set, so a mod handled
            // here is not asked about a second time.
            var ownedIds = MineServerModIds();
            var owned = marks.Where(m => ownedIds.Contains(m.Id)).ToList();
            if (owned.Count > 0)
            {
                // A row with a blank name is listed by its id instead.
                var names = string.Join("\n• ", owned.Select(m =>
                    string.IsNullOrWhiteSpace(m.Model.Name) ? m.Id.ToString() : m.Model.Name));
                var rem = AskCentered(
                    "Remove from your server",
                    "These mods are on a server you run:\n\n• " + names + "\n\n" +
                    "Remove takes them off that server and out of Workshop.\n" +
                    "If the server is running, stop it first. Hygiene will not stop it.\n\n" +
                    "Remove = take them off\nCancel = stop",
                    ["Remove", "Cancel"],
                    defaultButton: "Cancel");
                // Any answer other than Remove, compared case-insensitively, ends the whole
                // cleanup before anything is changed.
                if (!string.Equals(rem, "Remove", StringComparison.OrdinalIgnoreCase))
                    return;
                // If removal from the owned servers fails, its error is shown and nothing is
                // deleted.
                if (!RemoveModsFromOwnedServers(owned.Select(m => m.Id).ToList(), out var removeError))
                {
                    Alert("Remove", removeError);
                    return;
                }

                // The removed mods stay marked, so they go on into the Steam cleanup below.
                StampOwnerModNotes();
                // The server list is reloaded only when the Mine tab is showing, and the play row
                // is re-applied for whichever server is still focused after the reload.
                if (IsMineTab)
                {
                    ReloadServers();
                    var still = FocusedMineServer();
                    if (still != null)
                        ApplyOwnerPlayRow(hasServer: true, FolderForServer(still));
                }
            }

            var playedIds = ActivePlayModIds();
            // For example, played {1,2,3} with owned {2} leaves {1,3}, so only 1 and 3 are asked
            // about here.
            playedIds.ExceptWith(ownedIds);
            var playedShared = marks.Where(m => playedIds.Contains(m.Id)).ToList();
            if (playedShared.Count > 0)
            {
                if (!Confirm(
                        "Mods you still play",
                        $"{playedShared.Count} marked mod(s) are still used by a server you play.\n\n" +
                        "Steam cleanup removes the Workshop files on this PC, so that server would need them again.\n\n" +
                        "OK = leave those mods marked off and continue with the rest\nCancel = stop"))
                    return;
                // Unchecking these rows and re-reading the marks keeps them out of the cleanup.
                // The same pattern repeats for each later check.
                foreach (var m in playedShared)
                    m.IsSelected = false;
                marks = MarkedModRows();
                marked = marks.Select(m => m.Model).ToList();
                // If no marks are left, only the selection text is refreshed and no cleanup dialog
                // appears.
                if (marked.Count == 0)
                {
                    UpdateSelectionText();
                    return;
                }
            }
        }

        // SameIpOnly rows are mods that another map on the same address also uses.
        var sameIpMarked = marks.Where(m => m.SameIpOnly).ToList();
        if (sameIpMarked.Count > 0)
        {
            if (!Confirm(
                    "Linked maps",
                    $"{sameIpMarked.Count} marked mod(s) are also used by another map on the same address.\n\n" +
                    "Cleaning them removes the Workshop files those maps need too.\n\n" +
                    "OK = leave those mods unmarked and continue with the rest\nCancel = stop"))
                return;
            foreach (var m in sameIpMarked)
                m.IsSelected = false;
            marks = MarkedModRows();
            marked = marks.Select(m => m.Model).ToList();
            if (marked.Count == 0)
            {
                UpdateSelectionText();
                return;
            }
        }

        // Mods with the SharedWithOtherActive role are still needed elsewhere. The prompt wording
        // depends on _ownerMods.
        var keepOnOtherServers = marks.Where(m => m.SelectionRole == SelectionRole.SharedWithOtherActive).ToList();
        if (keepOnOtherServers.Count > 0)
        {
            var who = _ownerMods
                ? "another server you run"
                : "other Active servers (including other maps on the same IP)";
            if (!Confirm(
                    "Shared mods marked",
                    $"{keepOnOtherServers.Count} marked mod(s) are still needed by {who}.\n\n" +
                    "OK = uncheck those shared mods and continue with the rest\nCancel = abort"))
                return;

            foreach (var m in keepOnOtherServers)
                m.IsSelected = false;
            marks = MarkedModRows();
            marked = marks.Select(m => m.Model).ToList();
            if (marked.Count == 0)
            {
                UpdateSelectionText();
                return;
            }
        }

        // Only in the Selection pane: this finds Active servers that share an IP with a selected
        // endpoint but are not selected themselves, and whose mod list TryGetServerMods does not
        // return. Their names are de-duplicated case-insensitively.
        if (_pane == PaneMode.Selection)
        {
            var selectedEps = SelectedEndpoints();
            var selectedIps = selectedEps.Select(e => e.Ip).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var siblingMapsUnknown = _service.ActiveState.Servers
                .Where(s => s.IsActive && selectedIps.Contains(s.Ip)
                    && !selectedEps.Contains(new EndpointKey(s.Ip, s.Port)))
                .Select(s => (Name: FriendlyName(s), Known: _service.TryGetServerMods(s.Ip, s.Port) != null))
                .Where(x => !x.Known)
                .Select(x => x.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (siblingMapsUnknown.Count > 0)
            {
                var names = string.Join("\n• ", siblingMapsUnknown);
                if (!AskNextCancel(
                        "Sibling map list unknown",
                        "These same-IP Active maps have no mod list in cache yet:\n• " + names + "\n\n" +
                        "Hygiene can’t mark Factory-shared mods as Shared until those lists load.\n" +
                        "Unique cleanup may remove mods those maps still need.\n\n" +
                        "Next = continue anyway\nCancel = abort (Refresh / open each map once, or remove them from Active)"))
                    return;
            }
        }

        // A mark counts as unique if its role is UniqueToSelection or its tag is Unused. The note
        // appears only when every mark counts, so 5 of 5 shows it and 4 of 5 does not.
        var uniqueCount = marks.Count(m => m.SelectionRole == SelectionRole.UniqueToSelection || m.Tag == ModTag.Unused);
        var bytes = marked.Sum(m => m.SizeBytes);
        var sizeText = FormatGb(bytes);
        var allUnique = uniqueCount == marked.Count;
        var uniqueNote = allUnique
            ? (_ownerMods
                ? "These are only on the servers you marked.\n\n"
                : "These look unique/unused vs your other Active servers.\n\n")
            : "";

        var action = AskCentered(
            "Steam cleanup",
            $"Steam-cleanup {marked.Count} marked mods ({sizeText})?\n\n" +
            uniqueNote +
            "1. Unsubscribe in Steam Workshop\n" +
            "2. Remove local folders\n\n" +
            "Recycle Bin = recoverable (uses bin space)\n" +
            "Delete permanently = frees space now — cannot undo\n\n" +
            "Leave Steam running · close DayZ / DZSA / DayZ Launcher.",
            ["Recycle Bin", "Delete permanently", "Cancel"]);
        if (action == null) return;

        var destination = string.Equals(action, "Delete permanently", StringComparison.Ordinal)
            ? DeleteDestination.Permanent
            : DeleteDestination.RecycleBin;

        // The three action buttons stay disabled during the run, and the bar range of 0 to 1
        // matches p.Fraction. The finally block restores all of this on every exit path.
        DeleteCta.IsEnabled = false;
        MarkVisibleCta.IsEnabled = false;
        UncheckCta.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        UpdateFooterTipVisibility();
        DeleteProgressBar.Minimum = 0;
        DeleteProgressBar.Maximum = 1;
        DeleteProgressBar.Value = 0;
        ProgressText.Text = destination == DeleteDestination.Permanent
            ? "Starting permanent delete…"
            : "Starting Steam cleanup…";
        try
        {
            // Steam is shut down when done only if no download tracker exists. Progress reads, for
            // example, "Phase (3/10)", or "Phase: detail · 3/10" when a detail is given.
            var result = await WorkshopDeleter.DeleteMarkedAsync(
                marked, _service.Paths.WorkshopJunctions, true, destination,
                p =>
                {
                    DeleteProgressBar.Value = p.Fraction;
                    ProgressText.Text = string.IsNullOrWhiteSpace(p.Detail)
                        ? $"{p.Phase} ({p.Current}/{p.Total})"
                        : $"{p.Phase}: {p.Detail} · {p.Current}/{p.Total}";
                },
                shutdownSteamWhenDone: _dlTracker == null);
            // An aborted run keeps the marks and skips all post-cleanup steps.
            if (result.Aborted)
            {
                Alert("Delete aborted", result.Message);
                return;
            }

            var cleanedIds = marked.Select(m => m.Id).ToList();
            // Redownload is blocked for every id passed to the deleter.
            _settings.BlockWorkshopRedownload(cleanedIds);
            try
            {
                // The saved download watch is cleared, and its session ended, only if it includes
                // a cleaned id. Any error here is swallowed.
                var dl = DownloadWatchState.Load();
                if (dl != null && dl.Mods.Any(m => cleanedIds.Contains(m.Id)))
                {
                    DownloadWatchState.Clear();
                    EndDownloadSession();
                }
            }
            catch
            {
                // Best-effort: don't fail the whole cleanup.
            }

            var msg = result.Message;
            // A warning is added when fewer items were unsubscribed than were marked, and at most
            // eight errors are listed.
            if (result.Unsubscribed < marked.Count)
                msg += "\n\nSome items may still be subscribed in Steam — check Workshop if they return.";
            if (result.LogPath != null)
                msg += "\n\nLog: " + result.LogPath;
            if (result.Errors.Count > 0)
                msg += "\n\n" + string.Join("\n", result.Errors.Take(8));
            Alert("Steam cleanup finished", msg);

            ClearAllMarks();
            Reclassify();
            // Owner mode goes to Selection when owner mods are shown and servers are selected, and
            // to ModBrowse otherwise. All other modes go to Leftovers.
            SetPane(_ownerDesk ? (_ownerMods && ServerList.SelectedItems.Count > 0 ? PaneMode.Selection : PaneMode.ModBrowse) : PaneMode.Leftovers);
        }
        catch (Exception ex) { Alert("Delete failed", ex.ToString()); }
        finally
        {
            DeleteCta.IsEnabled = true;
            MarkVisibleCta.IsEnabled = true;
            UncheckCta.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
            ProgressText.Text = "";
            DeleteProgressBar.Value = 0;
            UpdateSelectionText();
            UpdateFooterTipVisibility();
        }
    }
}
