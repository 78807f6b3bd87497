/*
 * Starts a Steam verify, or a forced repair, for a de-duplicated set of Workshop ids. It refuses
 * when there are no ids or a download session is already active. Only one run owns _modVerifyCts
 * at a time: a new call cancels the previous run, and each run clears the shared field and buttons
 * only if it still owns them. Queued ids are marked Outdated and handed to the download watcher as
 * a Verify job, then the Steam downloads page is opened.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow
{
    private async Task VerifyModsAsync(List<ulong> ids, bool forceRepair)
    {
        ids = ids.Distinct().ToList();
        if (ids.Count == 0)
        {
            Alert(forceRepair ? "Update / Repair" : "Verify", "Mark one or more mods first (or right-click a row).");
            return;
        }
        if (IsDownloadSessionActive)
        {
            Alert("Verify", "A download is already in progress — wait or close the tracker first.");
            return;
        }

        // Cancelling the earlier run makes its await throw. That run's finally then sees the field
        // replaced and leaves this run's buttons alone.
        try { _modVerifyCts?.Cancel(); } catch { }
        _modVerifyCts?.Dispose();
        var cts = new CancellationTokenSource();
        _modVerifyCts = cts;
        CancelVerifyBtn.Visibility = Visibility.Visible;
        if (CancelVerifyAllBtn != null)
            CancelVerifyAllBtn.Visibility = Visibility.Visible;
        BannerSubText.Text = forceRepair
            ? $"Repairing {ids.Count} mod(s)…"
            : $"Verifying {ids.Count} mod(s)…";

        WorkshopVerifyResult? result;
        try
        {
            // Mods already ready on disk are judged by the service predicate. ConfigureAwait(true)
            // keeps the rest of the method on the UI thread, which the control updates need.
            result = await WorkshopDownloader.VerifyOrUpdateAsync(
                ids,
                forceRepair,
                id => _service.WorkshopModReadyOnDisk(id),
                _service.Paths.WorkshopContent,
                cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // If a newer run has replaced the field, its banner text is left as it is.
            if (_modVerifyCts == cts)
                BannerSubText.Text = "Verify cancelled.";
            result = null;
        }
        catch (Exception ex)
        {
            Alert("Verify", ex.Message);
            result = null;
        }
        finally
        {
            // Clears the shared field and the cancel buttons only if it still holds this run's
            // source; a newer run may have replaced it in the meantime and still needs them.
            if (_modVerifyCts == cts)
            {
                _modVerifyCts.Dispose();
                _modVerifyCts = null;
                CancelVerifyBtn.Visibility = Visibility.Collapsed;
                if (CancelVerifyAllBtn != null)
                    CancelVerifyAllBtn.Visibility = Visibility.Collapsed;
            }
            else
                cts.Dispose();
        }

        // A null result means the run was cancelled or threw, and that was already reported.
        if (result == null)
            return;
        if (result.Aborted)
        {
            Alert(forceRepair ? "Update / Repair" : "Verify", result.Message);
            return;
        }
        // With nothing queued, only the message is shown and a Steam status scan is started.
        if (result.QueuedIds.Count == 0)
        {
            BannerSubText.Text = result.Message;
            KickModSteamScan();
            return;
        }

        // Mark the queued rows at once, from the click.
        foreach (var id in result.QueuedIds)
        {
            // Rows are marked Outdated at once so the list reflects the queued work before the
            // watcher reports.
            var r = _allMods.FirstOrDefault(m => m.Id == id);
            if (r != null) r.UpdateStatus = ModSteamFreshness.Outdated;
        }

        var pending = result.QueuedIds
            .Select(id =>
            {
                var row = _allMods.FirstOrDefault(m => m.Id == id);
                // An id with no matching row is shown by its id.
                return (Id: id, Name: row?.Name ?? id.ToString());
            })
            .ToList();
        var entry = new ActiveServerEntry
        {
            Ip = "127.0.0.1",
            Port = 1,
            Name = forceRepair ? "Update / Repair" : "Verify mods",
            IsActive = false,
            Source = "mod-verify",
        };
        // These flags are set before the watch starts: no join when it finishes, and verify mode
        // on. replace: true swaps out any existing watch.
        _dlJoinWhenDone = false;
        _dlVerifyMode = true;
        StartDownloadWatch(entry, pending, DownloadJobKind.Verify, replace: true);

        // Failure to open the Steam downloads page is ignored.
        try { TryOpenSteamUri("steam://open/downloads"); } catch { }
        BannerSubText.Text = result.Message;
        // Only the last three log lines are shown.
        DownloadDiagText.Text = string.Join(" · ", result.Log.TakeLast(3));
        // Errors raise an alert even though some ids were queued.
        if (result.Errors.Count > 0)
            Alert(forceRepair ? "Update / Repair" : "Verify", result.Message);
    }
}
