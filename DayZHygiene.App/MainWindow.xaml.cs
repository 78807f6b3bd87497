/*
 * Switches the window between the player desk and the server-owner desk, and among the owner's
 * Servers, Mods, Paths and Builder tabs. Four flags hold the current view. Each click handler sets
 * them and _serverTab, then ApplyDeskChrome pushes them onto toggles, rails, hint text and pane
 * visibility before the list or pane is refreshed. RememberDeskFromSettings restores only the desk
 * choice at start. SwitchDesk saves the desk to settings and remembers the player's list tab so
 * that returning to the player desk restores it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DayZHygiene.Core;
using static DayZHygiene.App.HygieneAppUpdater;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// _ownerDesk picks the owner rail. The three flags after it select at most one owner sub-tab,
    /// and all three false means the owner Servers tab.
    /// </summary>
    private bool _ownerDesk;
    private bool _ownerPaths;
    private bool _ownerMods;
    private bool _ownerBuilder;
    /// <summary>
    /// Player-desk list tab to restore after leaving the owner desk. SwitchDesk only stores a tab
    /// other than Mine here.
    /// </summary>
    private ServerListTab _playerTab = ServerListTab.Active;
    private bool _devBuilderUiBusy;
    private DevBuilderProfile? _devBuilderFocus;

    private int _ownerWatchBusy;
    private string _ownerWatchNote = "";
    private string? _ownerStartBtnWatchFolder;
    private bool _ownerStartBtnSeenRunning;
    private DateTime _ownerStartBtnWatchSinceUtc;
    private Process? _ownerStartConsoleProcess;
    private bool _ownerCopiedToLiveInstall;
    private bool _ownerNotesVisible;
    private string? _ownerFocusKey;
    private CancellationTokenSource? _ownerStartPlayCts;

    private int _stageBusy;
    private bool _liveQueryPassDone;
    private int _livePlayerGen;
    private readonly DispatcherTimer _downloadTimer;
    private readonly DispatcherTimer _softRefreshTimer;
    private int _updateCheckBusy;
    private string? _updateDeferredVersion;
    private UpdateOffer? _updateWhileHidden;
    private DispatcherTimer? _updateWatchTimer;
    private bool _settingsOpen;
    private bool _forceExit;
    private TrayPresence? _tray;

    private int _optionsSub;
    private ServerListTab _serverTab;
    private bool _suppressServerSelection;
    private PaneMode _pane;
    private SelectionSlice _selSlice;
    private ClassifyResult? _lastClassify;
    private bool _sortAscending;
    private ModDownloadTracker? _dlTracker;
    private const int MaxDownloadSections = 3;
    private int _dlFinishBusy;
    private bool _dlTrackerUiOpen;
    private bool _dlJoinWhenDone;
    private string? _dlJoinIp;
    private int _dlJoinPort;
    private string? _playLaunchKey;
    private DispatcherTimer? _playLaunchUiTimer;
    private CancellationTokenSource? _playWatchCts;
    private string? _playingBannerLabel;
    private DispatcherTimer? _playPresenceTimer;
    private bool _dayZClientWasRunning;
    private CancellationTokenSource? _joinWhenUpCts;
    private string? _joinWhenUpKey;
    private string? _joinWhenUpStatus;
    private DispatcherTimer? _joinWhenUpToastTimer;
    private bool _suppressFindFilterUi;
    private bool _suppressMapFilterUi;
    private LiveListSort _liveListSort;
    private bool _liveListSortAsc;
    private string? _modListEnsureKey;
    private DateTime _modListEnsureUtc;
    private int _modListEnsureSeq;
    private string? _findFocusKey;
    private CancellationTokenSource? _hostNoteCts;
    private int _hostNoteGen;
    private string? _hostNoteDiscordUrl;
    private string? _hostNoteWebsiteUrl;
    private string? _hostNoteMapUrl;
    private string? _favDeskMapUrl;
    private CancellationTokenSource? _modVerifyCts;
    private int _modScanGen;
    private bool _dlVerifyMode;
    private bool _suppressModScan;
    private bool _arcadeFreeplay;
    private bool _arcadeMonitor;
    private WindowStyle _arcadePrevStyle;
    private ResizeMode _arcadePrevResize;
    private WindowState _arcadePrevState;
    private double _arcadePrevLeft;
    private double _arcadePrevTop;
    private double _arcadePrevWidth;
    private double _arcadePrevHeight;
    private int _appBusyDepth;
    private Storyboard? _busySpinStory;
    private int _tipIndex;
    private readonly DispatcherTimer _tipTimer;
    private bool _tipHoverPaused;
    private bool _tipPaused;
    private const double DefaultServerColWidth = 420d;
    private const double DefaultPlayersColWidth = 72d;
    private const double DefaultPingColWidth = 90d;
    private const double MinServerColWidth = 160d;
    private const double MinPlayersColWidth = 56d;
    private const double MaxPlayersColWidth = 160d;
    private const double MinPingColWidth = 72d;
    private const double MaxPingColWidth = 160d;
    private bool _suppressServerColFit;
    private bool _serverColHooksAttached;
    private bool _rightJobOpen;
    private int _dlSteamNudgeBusy;
    private bool _cutOffHealBusy;
    private bool _findResortAfterLivePass;
    private bool _centerFaqOpen;
    private const double MinCenterWorkspaceWidth = 320d;
    private const double MinCenterFilterFloor = 200d;
    private const double MinCenterFaqFloor = 360d;
    private const double DefaultActiveRightWidth = 420d;
    private const double DefaultDeskRightWidth = 300d;
    private const double DefaultModUpdateColWidth = 72d;
    private const double DefaultModSizeColWidth = 88d;
    private const double DefaultModKindColWidth = 120d;
    private const double MinModNameColWidth = 96d;
    private const double MinModUpdateColWidth = 56d;
    private const double MaxModUpdateColWidth = 220d;
    private const double MinModSizeColWidth = 64d;
    private const double MaxModSizeColWidth = 180d;
    private const double MinModKindColWidth = 108d;
    private const double MaxModKindColWidth = 220d;
    private const double DefaultModIdColWidth = 108d;
    private const double MinModIdColWidth = 72d;
    private const double MaxModIdColWidth = 180d;
    private bool _suppressModColFit;
    private bool _modColHooksAttached;
    private bool _cutOffSiblingList;
    private int _ownerDiskGen;
    private bool _suppressGroupClusterUi;

    /// <summary>
    /// Only the desk choice comes from settings. Sub-tabs always start closed, so an owner desk
    /// opens on its Servers tab showing the Mine list.
    /// </summary>
    private void RememberDeskFromSettings()
    {
        _ownerDesk = _settings.OwnerDesk;
        _ownerPaths = false;
        _ownerMods = false;
        _ownerBuilder = false;
        if (_ownerDesk)
            _serverTab = ServerListTab.Mine;
    }

    /// <summary>
    /// Reads the desk flags and settings and sets control states from them. The Builder tab and
    /// pane are null-checked before use, unlike the other controls.
    /// </summary>
    private void ApplyDeskChrome()
    {
        DeskPlayerBtn.IsChecked = !_ownerDesk;
        DeskOwnerBtn.IsChecked = _ownerDesk;
        PlayerRail.Visibility = _ownerDesk ? Visibility.Collapsed : Visibility.Visible;
        OwnerRail.Visibility = _ownerDesk ? Visibility.Visible : Visibility.Collapsed;
        // Checked only when no sub-tab flag is set, which matches the rule that all-false means
        // the Servers tab.
        OwnerTabServers.IsChecked = _ownerDesk && !_ownerPaths && !_ownerMods && !_ownerBuilder;
        OwnerTabMods.IsChecked = _ownerDesk && _ownerMods;
        OwnerTabPaths.IsChecked = _ownerDesk && _ownerPaths;
        if (OwnerTabBuilder != null)
        {
            // The Builder tab hides when ShowDevBuilder is off, but its checked state still
            // follows _ownerBuilder.
            OwnerTabBuilder.Visibility = _settings.ShowDevBuilder ? Visibility.Visible : Visibility.Collapsed;
            OwnerTabBuilder.IsChecked = _ownerDesk && _ownerBuilder;
        }
        RailTitle.Text = _ownerDesk ? "Server owner" : "Your servers";
        // The builder hint is tested first, so it takes priority over the owner hint; the handlers
        // only set _ownerBuilder together with _ownerDesk.
        RailCoachHint.Text = _ownerBuilder
            ? "New profile → name it → Import (Map) → Add Extra only if needed → Launch."
            : _ownerDesk
                ? "Mark a server, then Start server or Play. Paths sets the DayZ Server folder."
                : "Mark a server for Unique cleanup, or open Favourites to Download / Play.";
        DiskModsBtn.Content = _ownerDesk ? "Mods on disk" : "All Mods on disk";
        DiskModsBtn.ToolTip = _ownerDesk
            ? "Every Workshop mod your servers use, on this PC."
            : "Active only. Every Workshop folder on this PC, not one server's mods. Click again to close.";
        // Paths and Builder replace the server list with their own pane. The Servers and Mods tabs
        // keep the list visible.
        var hideServerList = _ownerPaths || _ownerBuilder;
        ServerList.Visibility = hideServerList ? Visibility.Collapsed : Visibility.Visible;
        OwnerPathsPane.Visibility = _ownerPaths ? Visibility.Visible : Visibility.Collapsed;
        if (OwnerDevBuilderPane != null)
            OwnerDevBuilderPane.Visibility = _ownerBuilder ? Visibility.Visible : Visibility.Collapsed;
        // These panes refresh only when shown, so each entry into the tab rereads the server path
        // or builder profiles.
        if (_ownerPaths)
            RefreshOwnerServerPath();
        if (_ownerBuilder)
            RefreshDevBuilderPane();
    }

    private void DeskPlayer_Click(object sender, RoutedEventArgs e) => SwitchDesk(false);
    private void DeskOwner_Click(object sender, RoutedEventArgs e) => SwitchDesk(true);

    /// <summary>Player ↔ Server owner.</summary>
    private void SwitchDesk(bool owner)
    {
        // Clicking the desk that is already active changes nothing, but both toggles are set again
        // so exactly one of the pair stays checked.
        if (_ownerDesk == owner)
        {
            DeskPlayerBtn.IsChecked = !owner;
            DeskOwnerBtn.IsChecked = owner;
            return;
        }

        // Captured before the pane changes, so the all-mods-on-disk view survives a desk switch
        // while any other pane resets to Empty.
        var wasDiskMods = _pane == PaneMode.DiskAll;
        // Example: leaving the player desk while on Active stores Active here; the owner desk then
        // forces Mine; switching back restores Active.
        if (_serverTab != ServerListTab.Mine)
            _playerTab = _serverTab;
        _ownerDesk = owner;
        _ownerPaths = false;
        _ownerMods = false;
        _ownerBuilder = false;
        // Only the desk is persisted. Owner sub-tabs are cleared and are not saved.
        _settings.OwnerDesk = owner;
        _settings.Save();

        // Mine belongs to the owner desk. A player desk with a stored Mine falls back to Active,
        // otherwise it gets the stored tab.
        _serverTab = owner ? ServerListTab.Mine : _playerTab == ServerListTab.Mine ? ServerListTab.Active : _playerTab;

        if (owner)
            SeedLocalServerFromInstall();

        // All flags and _serverTab are set before any refresh, so chrome, FAQ, list and pane each
        // read the new desk.
        ApplyDeskChrome();
        // An open FAQ stays open but switches its text to the new desk's audience.
        if (_centerFaqOpen)
            ShowFaqAudience(owner);
        ReloadServers();
        SetPane(wasDiskMods ? PaneMode.DiskAll : PaneMode.Empty);
        // Only the owner desk also starts an async refresh of the disk-mods view; the player desk
        // keeps it as is.
        if (wasDiskMods && owner)
            RefreshOwnerDiskModsAsync();
    }

    /// <summary>
    /// Closes the FAQ and any owner sub-tab, then shows the Mine list. Unlike the other owner
    /// handlers, this one leaves _ownerDesk as it is.
    /// </summary>
    private void OwnerServers_Click(object sender, RoutedEventArgs e)
    {
        if (_centerFaqOpen)
            SetCenterFaq(false);
        _ownerPaths = false;
        _ownerMods = false;
        _ownerBuilder = false;
        _serverTab = ServerListTab.Mine;
        ApplyDeskChrome();
        ReloadServers();
        SetPane(PaneMode.Empty);
    }

    private void OwnerMods_Click(object sender, RoutedEventArgs e)
    {
        if (_centerFaqOpen)
            SetCenterFaq(false);
        // Forces the owner desk on without writing settings, unlike SwitchDesk, so the saved desk
        // is unchanged.
        _ownerDesk = true;
        _ownerPaths = false;
        _ownerMods = true;
        _ownerBuilder = false;
        _serverTab = ServerListTab.Mine;
        ApplyDeskChrome();
        ReloadServers();
        // Keeps a diagnostic pane for whatever is already selected in the list; with no selection
        // the pane is emptied.
        SetPane(ServerList.SelectedItems.Count > 0 ? PaneMode.Diagnostic : PaneMode.Empty);
    }

    private void OwnerPaths_Click(object sender, RoutedEventArgs e)
    {
        if (_centerFaqOpen)
            SetCenterFaq(false);
        _ownerDesk = true;
        _ownerPaths = true;
        _ownerMods = false;
        _ownerBuilder = false;
        _serverTab = ServerListTab.Mine;
        // Sets a hint that stays until another handler writes ServersHintText.
        ServersHintText.Text = "DayZ Server is the dedicated server program. Switch to Player when you want to join and test.";
        ApplyDeskChrome();
        // No ReloadServers or SetPane here because the list is hidden behind the Paths pane; only
        // the filter and pane chrome are updated.
        UpdateCenterFilterChrome();
        UpdatePaneChrome();
    }

    private void OwnerBuilder_Click(object sender, RoutedEventArgs e)
    {
        // With the builder disabled, the click only moves the check mark back to Servers and
        // leaves every flag and pane untouched.
        if (!_settings.ShowDevBuilder)
        {
            OwnerTabServers.IsChecked = true;
            return;
        }

        if (_centerFaqOpen)
            SetCenterFaq(false);
        _ownerDesk = true;
        _ownerPaths = false;
        _ownerMods = false;
        _ownerBuilder = true;
        _serverTab = ServerListTab.Mine;
        // Builder steps run Import before any Add Extra, matching the coach hint set in
        // ApplyDeskChrome.
        ServersHintText.Text = "Dev Builder — Import sets Map; Add Extra mods only if you need their props.";
        ApplyDeskChrome();
        UpdateCenterFilterChrome();
        UpdatePaneChrome();
        SetPane(PaneMode.Empty);
    }
}
