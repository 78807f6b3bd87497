/*
 * Handles the window's settings controls. Most toggle handlers copy a control's state into the
 * shared _settings object, persist it with Save, and then refresh whatever depends on it: the
 * server list, the classification banner or the path display. The Find filters pass between
 * controls and settings through ReadFindFiltersFromUi and SyncFindFilterTogglesFromSettings, and
 * _suppressFindFilterUi stops the writes in one direction from triggering the other. Path changes
 * store overrides and then run ApplyPathsAndRefresh. Backup import replaces _settings from disk
 * and pushes it back into every control. The Workshop zip measures the folder off the UI thread,
 * asks for confirmation, then zips while reporting progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using DayZHygiene.Core;
using Microsoft.Win32;

namespace DayZHygiene.App;

public partial class MainWindow
{
    /// <summary>
    /// Two toggles share this handler, and the sender decides which setting changes. The rail
    /// toggle writes FindGroupSameIp and does nothing unless the Find tab is showing. The other
    /// toggle writes GroupClusterServers, saves it on any tab, and reloads only when the Find tab
    /// is not showing.
    /// </summary>
    private void GroupCluster_Changed(object sender, RoutedEventArgs e)
    {
        // The IsLoaded check skips events raised while the window is still initializing checked
        // states. The suppress flag skips changes the code makes itself.
        if (!IsLoaded || _suppressGroupClusterUi)
            return;

        if (sender == GroupClusterRailToggle)
        {
            if (!IsFindTab)
                return;
            _settings.FindGroupSameIp = GroupClusterRailToggle.IsChecked == true;
            _settings.Save();
            ReloadServers();
            return;
        }

        _settings.GroupClusterServers = GroupClusterToggle.IsChecked == true;
        _settings.Save();
        if (!IsFindTab)
            ReloadServers();
    }

    /// <summary>
    /// Changing the always-keep visibility affects the mod list chrome, the server list and the mod
    /// view, so all three are rebuilt before the banner is rewritten.
    /// </summary>
    private void ShowAlwaysKeep_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _settings.ShowAlwaysKeep = ShowAlwaysKeepToggle.IsChecked == true;
        _settings.Save();
        ApplyModListChrome();
        ReloadServers();
        ApplyModView();
        // With UnusedCount 3, UniqueCount 5, SharedCount 2 and PinnedCount 4, the banner reads "3
        // unused · 5 unique · 2 shared · 4 always-keep". With ShowAlwaysKeep off, the last segment
        // is dropped. The banner is left alone while settings are open or before any
        // classification exists.
        if (_lastClassify != null && !_settingsOpen)
            BannerSubText.Text =
                $"{_lastClassify.UnusedCount} unused · {_lastClassify.UniqueCount} unique · {_lastClassify.SharedCount} shared" +
                (_settings.ShowAlwaysKeep ? $" · {_lastClassify.PinnedCount} always-keep" : "");
        // While the settings panel is open, its path display is refreshed so it reflects the new
        // setting.
        if (_settingsOpen)
            FillSettingsPaths();
    }

    private void WaitGameEnabled_Changed(object sender, RoutedEventArgs e)
    {
        // This handler has no IsLoaded test. It returns early only when settings are closed and
        // the toggle is indeterminate (null). Any other null state is saved as false.
        if (!_settingsOpen && WaitGameEnabledToggle.IsChecked == null)
            return;
        _settings.WaitGameEnabled = WaitGameEnabledToggle.IsChecked == true;
        _settings.Save();
        // The wait-game feature is started only when the download tracker UI is open.
        if (_dlTrackerUiOpen)
            StartWaitGameIfEnabled();
    }

    private void WaitGameAutoFullscreen_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _settings.WaitGameAutoFullscreen = WaitGameAutoFullscreenToggle.IsChecked == true;
        _settings.Save();
    }

    private void JoinWhenUpToast_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _settings.JoinWhenUpToast = JoinWhenUpToastToggle.IsChecked == true;
        _settings.Save();
    }

    /// <summary>
    /// Every filter change is saved immediately. The list reloads only when the settings panel is
    /// closed and the Find tab is showing, so edits made inside settings wait for Apply.
    /// </summary>
    private void FindFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _suppressFindFilterUi)
            return;
        ReadFindFiltersFromUi();
        if (!_settingsOpen && IsFindTab)
            ReloadServers();
    }

    /// <summary>
    /// Parsing the bounds and writing them back makes the boxes show the normalized values. For
    /// example, "abc" becomes empty, "1500" becomes "999", and reversed bounds appear swapped.
    /// </summary>
    private void FindFilterPlayersBound_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _suppressFindFilterUi)
            return;
        ReadFindFiltersFromUi();
        SyncFindFilterTogglesFromSettings();
    }

    /// <summary>
    /// If another tab is active, this switches to Find first and refreshes the tab buttons and
    /// dependent chrome, so the reload below lists Find results.
    /// </summary>
    private void FindFiltersApply_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;
        ReadFindFiltersFromUi();
        if (_serverTab != ServerListTab.Find)
        {
            _serverTab = ServerListTab.Find;
            SyncServerTabButtons();
            UpdateCenterFilterChrome();
            UpdateLeftActions();
            UpdateServerActionButtons();
        }

        CloseSettings(false);
        ReloadServers();
        // AnyFindLiveFilter picks the banner message: one if any filter is still active, another
        // if all are cleared.
        BannerSubText.Text = AnyFindLiveFilter
            ? "Find filters applied — refreshing live status…"
            : "Find filters cleared — refreshing…";
    }

    /// <summary>
    /// The save flag lets a caller read the filters without persisting them. The callers here all
    /// use the default, true.
    /// </summary>
    private void ReadFindFiltersFromUi(bool save = true)
    {
        _settings.FindFilterOnline = FindFilterOnlineToggle.IsChecked == true;
        _settings.FindFilterNotFull = FindFilterNotFullToggle.IsChecked == true;
        _settings.FindFilterNoPassword = FindFilterNoPasswordToggle.IsChecked == true;
        _settings.FindFilterNotEmpty = FindFilterNotEmptyToggle.IsChecked == true;
        _settings.FindFilterMinPlayers = ParseFindPlayerBound(FindFilterMinPlayersBox.Text);
        _settings.FindFilterMaxPlayers = ParseFindPlayerBound(FindFilterMaxPlayersBox.Text);
        // A max of 0 means no upper bound, so values are swapped only when both are set and
        // reversed. Min 50 with max 10 becomes 10 and 50, while min 50 with max 0 stays as it is.
        if (_settings.FindFilterMaxPlayers > 0 &&
            _settings.FindFilterMinPlayers > _settings.FindFilterMaxPlayers)
        {
            (_settings.FindFilterMinPlayers, _settings.FindFilterMaxPlayers) =
                (_settings.FindFilterMaxPlayers, _settings.FindFilterMinPlayers);
        }

        if (save)
            _settings.Save();
    }

    /// <summary>
    /// Blank, non-numeric, zero or negative text yields 0, meaning unset, and anything larger is
    /// capped at 999. For example, " 12 " gives 12, "-3" gives 0 and "5000" gives 999.
    /// </summary>
    private static int ParseFindPlayerBound(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        if (!int.TryParse(text.Trim(), out var n) || n <= 0)
            return 0;
        return Math.Min(n, 999);
    }

    /// <summary>
    /// This is the reverse of ParseFindPlayerBound: 0 shows as an empty box.
    /// </summary>
    private static string FormatFindPlayerBound(int value) =>
        value <= 0 ? "" : value.ToString();

    private void SyncFindFilterTogglesFromSettings()
    {
        // While the flag is set, FindFilter_Changed and the LostFocus handler return at once. This
        // stops each control write from re-reading and saving half-updated controls. The finally
        // block clears the flag even if an assignment throws.
        _suppressFindFilterUi = true;
        try
        {
            FindFilterOnlineToggle.IsChecked = _settings.FindFilterOnline;
            FindFilterNotFullToggle.IsChecked = _settings.FindFilterNotFull;
            FindFilterNoPasswordToggle.IsChecked = _settings.FindFilterNoPassword;
            FindFilterNotEmptyToggle.IsChecked = _settings.FindFilterNotEmpty;
            FindFilterMinPlayersBox.Text = FormatFindPlayerBound(_settings.FindFilterMinPlayers);
            FindFilterMaxPlayersBox.Text = FormatFindPlayerBound(_settings.FindFilterMaxPlayers);
        }
        finally
        {
            _suppressFindFilterUi = false;
        }
    }

    /// <summary>
    /// The order matters: paths are rediscovered first so that the server reload and
    /// reclassification see the new folders, and the path display is refreshed last.
    /// </summary>
    private void ApplyPathsAndRefresh()
    {
        _service.RediscoverPaths(_settings.DayZClientOverride, _settings.WorkshopOverride);
        ReloadServers();
        Reclassify();
        FillSettingsPaths();
    }

    private void BrowseDayZ_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Select DayZ client folder"
        };
        // The dialog starts in the current client folder only if that folder still exists.
        if (!string.IsNullOrWhiteSpace(_service.Paths.DayZClient) && Directory.Exists(_service.Paths.DayZClient))
            dlg.InitialDirectory = _service.Paths.DayZClient;
        if (dlg.ShowDialog(this) != true)
            return;
        _settings.DayZClientOverride = dlg.FolderName;
        _settings.Save();
        ApplyPathsAndRefresh();
    }

    private void BrowseWorkshop_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Select Workshop content folder (221100)"
        };
        // The dialog starts in the current Workshop folder only when that folder exists.
        if (!string.IsNullOrWhiteSpace(_service.Paths.WorkshopContent) && Directory.Exists(_service.Paths.WorkshopContent))
            dlg.InitialDirectory = _service.Paths.WorkshopContent;
        if (dlg.ShowDialog(this) != true)
            return;
        _settings.WorkshopOverride = dlg.FolderName;
        _settings.Save();
        ApplyPathsAndRefresh();
    }

    private void RedetectPaths_Click(object sender, RoutedEventArgs e)
    {
        // Both overrides are cleared and saved before ApplyPathsAndRefresh, so rediscovery runs
        // with no override values.
        _settings.DayZClientOverride = null;
        _settings.WorkshopOverride = null;
        _settings.Save();
        ApplyPathsAndRefresh();
    }

    /// <summary>
    /// For a file path, this opens the containing folder. It returns quietly when the path is blank
    /// or nothing exists there. UseShellExecute lets the shell open the target with its default
    /// handler.
    /// </summary>
    private static void TryOpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        var target = path;
        if (File.Exists(path))
            target = Path.GetDirectoryName(path) ?? path;
        if (!Directory.Exists(target) && !File.Exists(target))
            return;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });
        }
        catch
        {
            // ignore
        }
    }

    private void OpenDzsa_Click(object sender, RoutedEventArgs e) =>
        TryOpenPath(_service.Paths.DzsaDocuments);

    private void OpenBohemiaFav_Click(object sender, RoutedEventArgs e) =>
        TryOpenPath(_service.Paths.BohemiaFavourites);

    /// <summary>
    /// This asks first, defaulting to cancel. It then rebuilds the list from the last 45 days of
    /// joins and seeds the keep set from installed packs before the reload and reclassification
    /// that depend on both.
    /// </summary>
    private void ResetRecent_Click(object sender, RoutedEventArgs e)
    {
        if (!Confirm(
                "Reset to recent plays",
                "Rebuild the working server list from joins in the last 45 days?\nActive servers are kept.",
                defaultOk: false))
            return;

        var count = _service.ResetToRecentPlays(TimeSpan.FromDays(45));
        _service.SeedKeepSetFromInstalledPacks();
        ReloadServers();
        Reclassify();
        // The count comes from ResetToRecentPlays.
        Alert("Reset to recent plays", $"Working list now has {count} server(s) from recent plays (+ Active).");
    }

    /// <summary>
    /// In-memory settings, Active servers and tip progress are flushed to disk first, because the
    /// export is built from the files on disk.
    /// </summary>
    private void ExportHygieneBackup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _settings.Save();
            _service.SaveActive();
            PersistTipProgress();
        }
        catch
        {
            // ignore — export still tries current disk state
        }

        // The default file name carries today's date in yyyyMMdd form. The dialog starts on the
        // Desktop, or in Documents if the Desktop folder is missing.
        var dlg = new SaveFileDialog
        {
            Title = "Export Hygiene backup",
            Filter = "Hygiene backup (*.json)|*.json|All files|*.*",
            FileName = $"DayZHygiene-backup-{DateTime.Now:yyyyMMdd}.json",
            InitialDirectory = Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dlg.ShowDialog(this) != true)
            return;

        try
        {
            HygieneBackup.ExportToFile(dlg.FileName);
            Alert(
                "Export Hygiene backup",
                "Saved.\n\nIncludes settings, Active/working servers, and tip progress.\nDoes not include Workshop mods.\n\n" +
                dlg.FileName);
        }
        catch (Exception ex)
        {
            Alert("Export failed", ex.Message);
        }
    }

    /// <summary>
    /// Import swaps _settings for a freshly loaded object. Paths are rediscovered from its
    /// overrides and Active servers are reloaded from disk. Then every toggle, panel and list is
    /// re-synced, so nothing keeps showing values from before the import.
    /// </summary>
    private void ImportHygieneBackup_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Import Hygiene backup",
            Filter = "Hygiene backup (*.json)|*.json|All files|*.*"
        };
        if (dlg.ShowDialog(this) != true)
            return;

        if (!Confirm(
                "Import Hygiene backup",
                "Replace this PC’s Hygiene settings, server list, and tip progress with the backup?\n\n" +
                "Path overrides are cleared so folders re-detect on this drive.\n" +
                "Workshop mods are not restored (use Steam or a Workshop zip).",
                defaultOk: false))
            return;

        try
        {
            HygieneBackup.ImportFromFile(dlg.FileName);
            _settings = HygieneSettings.Load();
            _service.RediscoverPaths(_settings.DayZClientOverride, _settings.WorkshopOverride);
            _service.ReloadActiveFromDisk();

            ShowAlwaysKeepToggle.IsChecked = _settings.ShowAlwaysKeep;
            CloseToTrayToggle.IsChecked = _settings.CloseToTray;
            JoinWhenUpToastToggle.IsChecked = _settings.JoinWhenUpToast;
            WaitGameEnabledToggle.IsChecked = _settings.WaitGameEnabled;
            WaitGameAutoFullscreenToggle.IsChecked = _settings.WaitGameAutoFullscreen;
            SyncFindFilterTogglesFromSettings();
            RebuildMapFilterItems();
            InitTipLounge();
            ApplySupportLinks();
            ApplyPartnerStrip();
            FillSettingsPaths();
            ApplyModListChrome();
            BindWaitGamePanel();
            ReloadServers();
            Reclassify();
            Alert("Import Hygiene backup", "Restored. Paths re-detected for this drive.\n\nIf DayZ/Workshop look wrong, fix them under Paths, then Refresh on the main screen.");
        }
        catch (Exception ex)
        {
            Alert("Import failed", ex.Message);
        }
    }

    /// <summary>
    /// This is an async void event handler. The button is disabled during measuring and zipping so
    /// that a second run cannot start.
    /// </summary>
    private async void ZipWorkshop_Click(object sender, RoutedEventArgs e)
    {
        var workshop = _service.Paths.WorkshopContent;
        if (string.IsNullOrWhiteSpace(workshop) || !Directory.Exists(workshop))
        {
            Alert("Zip Workshop mods", "Workshop folder not found. Fix Paths first.");
            return;
        }

        SettingsBackupProgressText.Text = "Measuring Workshop size…";
        SettingsBackupProgress.Visibility = Visibility.Visible;
        SettingsBackupProgressBar.Value = 0;
        ZipWorkshopBtn.IsEnabled = false;

        long estimated;
        try
        {
            // Measuring runs on the thread pool to keep the window responsive.
            // ConfigureAwait(true) resumes on the UI thread, so controls can be updated
            // afterwards.
            estimated = await Task.Run(() => WorkshopZipBackup.EstimateBytes(workshop)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SettingsBackupProgress.Visibility = Visibility.Collapsed;
            ZipWorkshopBtn.IsEnabled = true;
            Alert("Zip Workshop mods", "Could not measure folder.\n\n" + ex.Message);
            return;
        }

        // Dividing by 1,073,741,824 (2^30) gives GiB. For example, 5,368,709,120 bytes shows as
        // 5.0.
        var gb = estimated / 1_073_741_824.0;
        // The progress area is hidden and the button re-enabled before the confirmation and save
        // dialogs, because either can be cancelled.
        SettingsBackupProgress.Visibility = Visibility.Collapsed;
        ZipWorkshopBtn.IsEnabled = true;

        if (!Confirm(
                "Zip Workshop mods",
                $"Workshop on disk ≈ {gb:0.0} GB.\n\n" +
                "This copies every mod folder into one zip (store/fast — little size win).\n" +
                "Need free space ≈ that size on the destination drive.\n" +
                "Steam may lock a few files — those are skipped.\n\n" +
                "Continue?",
                defaultOk: false))
            return;

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var dlg = new SaveFileDialog
        {
            Title = "Save Workshop zip",
            Filter = "Zip archive (*.zip)|*.zip",
            FileName = $"DayZ-Workshop-221100-{DateTime.Now:yyyyMMdd}.zip",
            InitialDirectory = Directory.Exists(desktop) ? desktop : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dlg.ShowDialog(this) != true)
            return;

        SettingsBackupProgress.Visibility = Visibility.Visible;
        SettingsBackupProgressBar.Value = 0;
        SettingsBackupProgressText.Text = "Zipping Workshop…";
        ZipWorkshopBtn.IsEnabled = false;

        // A Progress created on the UI thread runs this callback on that thread, so it can set
        // controls directly. It shows file counts plus bytes done and total in GiB.
        var progress = new Progress<WorkshopZipProgress>(p =>
        {
            SettingsBackupProgressBar.Value = p.Fraction;
            var doneGb = p.BytesDone / 1_073_741_824.0;
            var totalGb = p.BytesTotal / 1_073_741_824.0;
            SettingsBackupProgressText.Text =
                $"Zipping {p.FilesDone}/{p.FilesTotal} · {doneGb:0.0}/{totalGb:0.0} GB";
        });

        try
        {
            await WorkshopZipBackup.ZipAsync(workshop, dlg.FileName, progress).ConfigureAwait(true);
            SettingsBackupProgressText.Text = "Zip finished.";
            Alert("Zip Workshop mods", "Saved.\n\n" + dlg.FileName);
        }
        catch (OperationCanceledException)
        {
            Alert("Zip Workshop mods", "Cancelled.");
        }
        catch (Exception ex)
        {
            Alert("Zip failed", ex.Message);
        }
        finally
        {
            ZipWorkshopBtn.IsEnabled = true;
            SettingsBackupProgress.Visibility = Visibility.Collapsed;
            SettingsBackupProgressBar.Value = 0;
            SettingsBackupProgressText.Text = "";
        }
    }
}
