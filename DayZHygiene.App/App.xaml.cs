/*
 * Starts a WPF desktop app that uses Velopack for installing and updating. Main runs Velopack's
 * startup hooks first. Those hooks record two kinds of event as small marker files in a subfolder
 * of the local application data folder: a first install, and a finished update. Main then exits if
 * SingleInstance.TryBecomePrimary reports false, and otherwise runs the app. HygieneAppUpdater
 * keeps one UpdateManager per feed URL and wraps pending or freshly downloaded updates in
 * UpdateOffer records, which ApplyAndRestart hands back to that same manager. HygieneFirstRun
 * turns the first-install marker into a one-time shortcut dialog. Most file and update failures
 * are swallowed and come back as null, false or a user message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using Velopack.Windows;

namespace DayZHygiene.App;

public partial class App : Application
{
    /// <summary>
    /// WPF needs its UI thread in a single-threaded apartment, and this custom Main is the entry
    /// point, so it carries the attribute itself.
    /// </summary>
    [System.STAThread]
    private static void Main(string[] args)
    {
        // The Velopack hooks fire inside Run, before the single-instance check, so the first-run
        // and just-updated markers are written even when this process then exits.
        VelopackApp.Build()
            // Users must consent before Velopack swaps the installed EXE.
            .SetAutoApplyOnStartup(false)
            // First install only — not after Setup.exe updates.
            .OnFirstRun(_ => HygieneFirstRun.MarkWelcomePending())
            .OnAfterUpdateFastCallback(v => HygieneAppUpdater.MarkJustUpdated(v.ToString()))
            .Run();

        if (!SingleInstance.TryBecomePrimary())
            return;

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // OnStartup runs before the main window exists, so the listener is queued at
        // ApplicationIdle to let the window be created first. The null check skips the listener
        // when no main window was set.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (MainWindow is not null)
                SingleInstance.StartActivateListener(MainWindow);
        }), DispatcherPriority.ApplicationIdle);
    }
}

/// <summary>Velopack (Setup) in-app updates.</summary>
internal static class HygieneAppUpdater
{
    const string JustUpdatedFileName = "just-updated.txt";

    const string UpdatesPageUrl = "https://downloads.example/#release-notes";

    /// <summary>
    /// Cache of the last installed manager and its normalized feed, reused by TryCreateManager.
    /// </summary>
    static UpdateManager? _sharedManager;
    static string? _sharedFeed;

    public static string JustUpdatedPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZHygiene", JustUpdatedFileName);

    /// <summary>
    /// Write failures are swallowed, so the worst case is that no just-updated notice appears.
    /// </summary>
    public static void MarkJustUpdated(string version)
    {
        try
        {
            var path = JustUpdatedPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, version);
        }
        catch { }
    }

    /// <summary>
    /// Read-once: the file is deleted after reading, so a second call returns null. A blank file
    /// also yields null.
    /// </summary>
    public static string? ConsumeJustUpdatedVersion()
    {
        try
        {
            var path = JustUpdatedPath();
            if (!File.Exists(path)) return null;
            var v = File.ReadAllText(path).Trim();
            File.Delete(path);
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch { return null; }
    }

    /// <summary>
    /// Trims trailing slashes so that "…/feed/" and "…/feed" share one cache key, compared
    /// case-insensitively. The slash is re-added for SimpleWebSource.
    /// </summary>
    public static UpdateManager? TryCreateManager(string? feedUrl)
    {
        if (string.IsNullOrWhiteSpace(feedUrl)) return null;
        var feed = feedUrl.TrimEnd('/');
        // A different feed URL falls through and builds a new manager. The cache is replaced only
        // if that manager reports an installed app.
        if (_sharedManager is not null && string.Equals(_sharedFeed, feed, StringComparison.OrdinalIgnoreCase))
            return _sharedManager.IsInstalled ? _sharedManager : null;
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(feed + "/", null, 30),
                locator: null);
            // Not installed (for example a portable copy) gives null and nothing is cached, so the
            // next call tries again.
            if (!mgr.IsInstalled) return null;
            _sharedManager = mgr;
            _sharedFeed = feed;
            return mgr;
        }
        catch { return null; }
    }

    public sealed record UpdateOffer(string Version, UpdateManager Manager, VelopackAsset Asset);

    /// <summary>Non-blocking — returns an update that is already downloaded and waiting for restart.</summary>
    public static UpdateOffer? TryGetPendingOffer(string? feedUrl)
    {
        try
        {
            // Only reads UpdatePendingRestart and does not contact the feed.
            var mgr = TryCreateManager(feedUrl);
            if (mgr is null) return null;
            var pending = mgr.UpdatePendingRestart;
            if (pending is null) return null;
            return new UpdateOffer(pending.Version.ToString(), mgr, pending);
        }
        catch { return null; }
    }

    /// <summary>Manual check — pending first, then feed.</summary>
    public static async Task<UpdateOffer?> CheckAndDownloadAsync(
        string? feedUrl, System.Threading.CancellationToken ct = default)
        => (await CheckInteractiveAsync(feedUrl, ct).ConfigureAwait(false)).Offer;

    /// <summary>Result of an interactive check, with a message for the user when there is no offer.</summary>
    public sealed record InteractiveCheck(UpdateOffer? Offer, string? Message);

    /// <summary>
    /// Order: the installed check, then an already-pending update, then a feed check and download.
    /// Each no-offer outcome carries a message for the user.
    /// </summary>
    public static async Task<InteractiveCheck> CheckInteractiveAsync(
        string? feedUrl, System.Threading.CancellationToken ct = default)
    {
        try
        {
            var mgr = TryCreateManager(feedUrl);
            if (mgr is null)
                return new InteractiveCheck(null,
                    "Updates apply to the installed Setup build.\n\n"
                    + "If you run a portable copy, install from downloads.example instead.");

            var pending = mgr.UpdatePendingRestart;
            if (pending is not null)
                return new InteractiveCheck(new UpdateOffer(pending.Version.ToString(), mgr, pending), null);

            // A null result means the feed has no newer version.
            var update = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
                return new InteractiveCheck(null, "You're on the latest version.");

            // The token is checked here, between the feed check and the start of the download.
            ct.ThrowIfCancellationRequested();
            await mgr.DownloadUpdatesAsync(update, cancelToken: default).ConfigureAwait(false);
            pending = mgr.UpdatePendingRestart;
            // Prefers the asset Velopack reports as pending after the download. Otherwise it casts
            // the check result to VelopackAsset.
            var asset = pending ?? (VelopackAsset)update;
            return new InteractiveCheck(new UpdateOffer(asset.Version.ToString(), mgr, asset), null);
        }
        catch (OperationCanceledException)
        {
            // This handler sits before the general catch so that a cancellation gets its own
            // message instead of the connection message.
            return new InteractiveCheck(null, "Update check cancelled.");
        }
        catch
        {
            return new InteractiveCheck(null,
                "Could not reach the update feed.\n\nCheck your connection and try again.");
        }
    }

    /// <summary>
    /// Applies the update through the manager that produced the offer.
    /// </summary>
    public static void ApplyAndRestart(UpdateOffer offer) =>
        offer.Manager.ApplyUpdatesAndRestart(offer.Asset);

    public static void OpenUpdatesPage()
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser. Failures are
            // ignored.
            Process.Start(new ProcessStartInfo(UpdatesPageUrl) { UseShellExecute = true });
        }
        catch { }
    }
}

/// <summary>First-install-only welcome.</summary>
internal static class HygieneFirstRun
{
    /// <summary>
    /// Only the file's existence matters. IsWelcomePending never reads its content.
    /// </summary>
    const string PendingFileName = "welcome-shortcuts.pending";

    static string PendingPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DayZHygiene", PendingFileName);

    public static void MarkWelcomePending()
    {
        try
        {
            var path = PendingPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "1");
        }
        catch { }
    }

    public static bool IsWelcomePending()
    {
        try { return File.Exists(PendingPath()); }
        catch { return false; }
    }

    public static void ClearWelcomePending()
    {
        try
        {
            var path = PendingPath();
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>Shortcut picker after first install — Velopack only.</summary>
    public static void ShowWelcomeIfPending(Window owner)
    {
        // Without the marker the dialog is skipped, so it shows only after a first install
        // recorded by the Velopack hook.
        if (!IsWelcomePending()) return;

        // The checkbox brushes come from the owner's resources so the dialog matches the main
        // window's colours.
        var desktop = new System.Windows.Controls.CheckBox
        {
            Content = "Desktop shortcut",
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("TextBrush"),
        };
        var startMenu = new System.Windows.Controls.CheckBox
        {
            Content = "Start menu shortcut",
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("TextBrush"),
        };
        // This box only decides whether the pin instructions appear after the dialog. It creates
        // nothing.
        var pinHint = new System.Windows.Controls.CheckBox
        {
            Content = "Show how to pin to the taskbar",
            IsChecked = false,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("TextBrush"),
            ToolTip = "Easiest: drag the Desktop shortcut onto the taskbar.",
        };

        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Setup finished. Choose shortcuts (you can skip any):",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("MutedBrush"),
        });
        stack.Children.Add(desktop);
        stack.Children.Add(startMenu);
        stack.Children.Add(pinHint);
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Tip: drag the Desktop shortcut onto the taskbar to pin.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22, 0, 0, 0),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("MutedBrush"),
        });

        var dlg = new Window
        {
            Title = "Welcome to DayZ Hygiene",
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420,
            MaxWidth = 520,
            ShowInTaskbar = false,
            Background = (System.Windows.Media.Brush)owner.FindResource("BgBrush"),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("TextBrush"),
        };

        var panel = new System.Windows.Controls.DockPanel { Margin = new Thickness(16) };
        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // The buttons are docked at the bottom and added before the stack. DockPanel then lets the
        // last child, the stack, fill the remaining space above them.
        System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);

        var continueBtn = new System.Windows.Controls.Button
        {
            Content = "Continue",
            MinWidth = 110,
            Padding = new Thickness(12, 4, 12, 4),
            IsDefault = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Setting DialogResult closes the dialog. The result of ShowDialog is not checked, so the
        // shortcut choices below are applied however the dialog was closed.
        continueBtn.Click += (_, _) => dlg.DialogResult = true;
        buttons.Children.Add(continueBtn);

        panel.Children.Add(buttons);
        panel.Children.Add(stack);
        dlg.Content = panel;

        // If showing the dialog throws, the marker is cleared and nothing is created, so the
        // welcome is not retried on the next launch.
        try { dlg.ShowDialog(); }
        catch { ClearWelcomePending(); return; }

        try
        {
            var sc = new Shortcuts();
            // The flags are combined so one call covers both choices. For example, both boxes
            // checked gives Desktop | StartMenuRoot; none checked skips the call.
            var loc = ShortcutLocation.None;
            if (desktop.IsChecked == true) loc |= ShortcutLocation.Desktop;
            if (startMenu.IsChecked == true) loc |= ShortcutLocation.StartMenuRoot;
            if (loc != ShortcutLocation.None)
                sc.CreateShortcutForThisExe(loc);
        }
        catch { }

        // The marker is cleared even if shortcut creation failed, which keeps the welcome
        // one-time.
        ClearWelcomePending();

        if (pinHint.IsChecked == true)
            System.Windows.MessageBox.Show(owner,
                "Easiest pin:\n\nDrag the DayZ Hygiene shortcut from your Desktop onto the taskbar.\n\n"
                + "(Windows does not allow Setup to pin apps for you.)",
                "Pin to taskbar", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
