/*
 * Sets up and runs the main window's life cycle. The constructor binds the collections to the
 * lists, creates the dispatcher timers and hooks window events, and Window_Loaded then reloads
 * settings, starts the service and fills the UI in a fixed order. Server-list column widths are
 * kept in step by grip drag handlers and width-change notifications: these clamp Players and Ping,
 * refit the Server title column to the viewport and save widths to settings, with
 * _suppressServerColFit blocking re-entry. Update checks come from a timer, window events and a
 * button, all sharing _updateCheckBusy. Closing either hides to the tray or saves state and tears
 * down.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DayZHygiene.Core;
using EvnoZa.Range;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies saved settings into the settings toggles. The two toggles checked for null are set
    /// only when they exist. _suppressGroupClusterUi stays true only while the two group-cluster
    /// toggles are assigned, so any code that checks it during those changes can tell them apart
    /// from user clicks.
    /// </summary>
    private void SyncOwnerSettingsUi()
    {
        PlayerAutoUpdateToggle.IsChecked = _settings.PlayerAutoUpdateMods;
        if (ScanModsAfterDownloadToggle != null)
            ScanModsAfterDownloadToggle.IsChecked = _settings.ScanModsAfterDownload;

        OwnerAutoUpdateToggle.IsChecked = _settings.OwnerAutoUpdateMods;
        OwnerStartThenPlayToggle.IsChecked = _settings.OwnerStartThenPlay;
        if (ShowDevBuilderToggle != null)
            ShowDevBuilderToggle.IsChecked = _settings.ShowDevBuilder;

        _suppressGroupClusterUi = true;
        GroupClusterToggle.IsChecked = _settings.GroupClusterServers;
        GroupClusterRailToggle.IsChecked = _settings.FindGroupSameIp;
        _suppressGroupClusterUi = false;

        // A null webhook shows as an empty box.
        OwnerDiscordWebhookBox.Text = _settings.OwnerDiscordWebhook ?? "";
    }

    /// <summary>
    /// True while Steam downloads should drive the schedule — not when jobs are done or only held pending join.
    /// </summary>
    private bool IsDownloadSessionActive =>
        _dlJobs.Any(j => !j.Tracker.AllDone && !j.HoldForJoin);

    /// <summary>
    /// Both timers are DispatcherTimers, so their ticks run on the UI thread; the intervals are
    /// three minutes and 750 ms.
    /// </summary>
    private readonly DispatcherTimer _ownerWatchTimer = new() { Interval = TimeSpan.FromMinutes(3) };
    private readonly DispatcherTimer _ownerStartBtnTimer = new() { Interval = TimeSpan.FromMilliseconds(750) };

    /// <summary>
    /// Keys compare case-insensitively, so two keys that differ only in case share one list of (Id,
    /// Name) pairs.
    /// </summary>
    private readonly Dictionary<string, List<(ulong Id, string Name)>> _ownerNeeds =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sets, so adding a PID or id that is already there has no effect.
    /// </summary>
    private readonly HashSet<int> _ownerStartServerPids = [];
    private readonly HashSet<ulong> _ownerJustCopied = [];

    private bool IsActiveTab => _serverTab == ServerListTab.Active;
    private bool IsFindTab => _serverTab == ServerListTab.Find;
    /// <summary>
    /// The Desk tab predicate covers two tabs, Favourites and LastJoined.
    /// </summary>
    private bool IsDeskTab => _serverTab is ServerListTab.Favourites or ServerListTab.LastJoined;

    private readonly HygieneService _service = new();
    /// <summary>
    /// These collections notify bound views of changes; the constructor binds _servers and _mods as
    /// ItemsSource. _allMods is a plain List and notifies nothing.
    /// </summary>
    private readonly ObservableCollection<ServerRow> _servers = [];
    private readonly ObservableCollection<ModRow> _mods = [];
    private readonly ObservableCollection<DownloadModRow> _downloads = [];
    private readonly List<ModRow> _allMods = [];
    /// <summary>Last A2S answer by "ip:port": players, max players, ping, password, map, hostname.</summary>
    private readonly Dictionary<string, (int Players, int Max, int Ping, bool Password, string Map, string Hostname)> _liveQuery =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Endpoints where A2S answered, even when all IDs are zero (vanilla).</summary>
    private readonly HashSet<string> _liveAnsweredKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced by new loads in the constructor and again in Window_Loaded, so the settings in use
    /// after loading are the last ones read from disk.
    /// </summary>
    private HygieneSettings _settings = HygieneSettings.Load();
    /// <summary>
    /// MinValue makes the first 20-second throttle test in NudgeUpdateOnOpen pass at once.
    /// </summary>
    private DateTime _lastUpdateNudgeUtc = DateTime.MinValue;
    private List<EndpointKey> _leftoversResumeKeys = [];
    private string _modSearch = "";
    private string _sortColumn = "Size";
    private readonly List<DownloadJob> _dlJobs = [];
    private readonly ObservableCollection<DownloadSectionVm> _downloadSections = [];
    /// <summary>
    /// Starts at -1, which no real done count can equal.
    /// </summary>
    private int _lastDlDoneCount = -1;
    /// <summary>
    /// MinValue means the nudge has never run and the quiet window is already over.
    /// </summary>
    private DateTime _lastDlSteamNudgeUtc = DateTime.MinValue;
    private DateTime _steamHostQuietUntilUtc = DateTime.MinValue;
    private List<MapFilterItem> _mapFilterAllItems = [];
    private MapFilterItem _mapFilterSelected = MapFilterItem.Any;
    /// <summary>IPs the user expanded in a same-host cluster (Find list). Others collapse to one parent row.</summary>
    private readonly HashSet<string> _expandedClusterIps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Mods that finished installing this session — highlighted in mod manager until next session clear.</summary>
    private readonly HashSet<ulong> _modJustUpdatedIds = [];
    private IReadOnlyList<DayZTip> _tips = DayZTipLoader.BuiltInFallback;
    /// <summary>
    /// Already completed, so awaiting it before the first live refresh returns at once.
    /// </summary>
    private Task _liveRefreshTask = Task.CompletedTask;
    private double _kindColRestore = DefaultModKindColWidth;

    /// <summary>
    /// Order matters here. InitializeComponent must run before any named control is touched. Window
    /// bounds are applied before the window is shown, so a manual start location takes effect.
    /// </summary>
    public MainWindow()
    {
        _settings = HygieneSettings.Load();
        InitializeComponent();
        ApplyWindowBoundsFromSettings();
        ServerList.ItemsSource = _servers;
        ModList.ItemsSource = _mods;
        DownloadSections.ItemsSource = _downloadSections;
        // The download timer is created but not started here.
        _downloadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _downloadTimer.Tick += (_, _) => TickDownloadWatch();

        // Soft refresh every 20 seconds and play presence every 2 seconds run from construction
        // on.
        _softRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _softRefreshTimer.Tick += (_, _) => SoftRefreshPresence();
        _softRefreshTimer.Start();

        _playPresenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _playPresenceTimer.Tick += (_, _) => TickPlayPresence();
        _playPresenceTimer.Start();

        // The tip timer is not started here; SyncTipTimer on activation decides that, and
        // deactivation stops it.
        _tipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(13) };
        _tipTimer.Tick += (_, _) => AdvanceTip(1);

        Activated += (_, _) =>
        {
            SyncTipTimer();
            NudgeUpdateOnOpen();
            NudgeOwnerStartButtonOnActivate();
        };
        // Pause errors are swallowed so losing focus never throws from the event.
        Deactivated += (_, _) =>
        {
            _tipTimer.Stop();
            try { WaitGameHost.PauseFromShell(); } catch { /* ignore */ }
        };
        // Minimizing pauses the wait-game host and returns. Restoring or maximizing instead
        // re-runs the update nudge.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
            {
                try { WaitGameHost.PauseFromShell(); } catch { /* ignore */ }
                return;
            }

            // Catch builds that finished while minimized / tray.
            NudgeUpdateOnOpen();
        };
        // Runs only when the window becomes visible, for example after it is shown again from the
        // tray.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
                return;
            NudgeUpdateOnOpen();
        };
        // At logoff or shutdown _forceExit makes ShouldStayInTray return false, so Window_Closing
        // does a real close and does not hide to the tray.
        Application.Current.SessionEnding += (_, _) => _forceExit = true;

        ApplyModListChrome();
        ApplyServerListColumnWidthsFromSettings();
        StartOwnerWatch();
        HookServerListColumnResize();
        HookModListColumnResize();
        SyncAudienceFilterButtons();
        RememberDeskFromSettings();
        UpdatePaneChrome();
        // Falls back to "1.0.0" when the assembly has no informational version. Any "+" suffix is
        // shown as is here, unlike in PromptPendingUpdate.
        SettingsAboutVersion.Text = "Version: " +
                                    (System.Reflection.Assembly.GetExecutingAssembly()
                                         .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                         ?.InformationalVersion
                                     ?? "1.0.0");
    }

    /// <summary>Restore Players / Ping fit and Server title width.</summary>
    private void ApplyServerListColumnWidthsFromSettings()
    {
        // A saved width is used only inside its Min..Max range. A null or out-of-range value fails
        // the pattern and the default is used. The Server column's upper bound is the fixed 900.
        ColPlayers.Width = _settings.ServerListPlayersColWidth is >= MinPlayersColWidth and <= MaxPlayersColWidth
            ? _settings.ServerListPlayersColWidth.Value
            : DefaultPlayersColWidth;
        ColPing.Width = _settings.ServerListPingColWidth is >= MinPingColWidth and <= MaxPingColWidth
            ? _settings.ServerListPingColWidth.Value
            : DefaultPingColWidth;
        ColServer.Width = _settings.ServerListServerColWidth is >= MinServerColWidth and <= 900
            ? _settings.ServerListServerColWidth.Value
            : DefaultServerColWidth;
        // Adding or removing the live columns comes first, so the Server column is then fitted
        // against the columns actually shown.
        UpdateServerListLiveColumns();
        FitServerColumnToViewport();
    }

    /// <summary>
    /// While the live columns are shown, only the Players and Ping widths are saved. The Server
    /// width is saved only when they are absent. Widths below their minimum are never saved.
    /// </summary>
    private void PersistServerListColumnWidths()
    {
        if (ServerList.View is GridView gv && gv.Columns.Contains(ColPlayers))
        {
            if (ColPlayers.Width >= MinPlayersColWidth)
                _settings.ServerListPlayersColWidth = ColPlayers.Width;
            if (ColPing.Width >= MinPingColWidth)
                _settings.ServerListPingColWidth = ColPing.Width;
        }
        else if (ColServer.Width >= MinServerColWidth)
        {
            _settings.ServerListServerColWidth = ColServer.Width;
        }
    }

    /// <summary>
    /// The _serverColHooksAttached guard keeps repeated calls from stacking handlers.
    /// AddValueChanged fires on every Width change, including ones this class makes itself, and
    /// that is why _suppressServerColFit exists.
    /// </summary>
    private void HookServerListColumnResize()
    {
        if (_serverColHooksAttached)
            return;
        _serverColHooksAttached = true;
        ServerList.SizeChanged += (_, _) => FitServerColumnToViewport();
        var widthProp =
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(GridViewColumn.WidthProperty,
                typeof(GridViewColumn));
        widthProp?.AddValueChanged(ColPlayers, OnLiveColumnWidthChanged);
        widthProp?.AddValueChanged(ColPing, OnLiveColumnWidthChanged);
    }

    /// <summary>
    /// Returns while this class is writing widths itself, which breaks the loop of width change,
    /// notification and refit. The clamp writes under suppression, so it does not call back in
    /// here.
    /// </summary>
    private void OnLiveColumnWidthChanged(object? sender, EventArgs e)
    {
        if (_suppressServerColFit)
            return;

        ClampLiveColumnWidths();
        FitServerColumnToViewport();
        PersistServerListColumnWidths();
    }

    /// <summary>
    /// Dragging the Players column's left edge to the left (a negative change) widens it: width 80
    /// with change -10 becomes 90, before clamping. The write is suppressed so the change
    /// notification does nothing, then the fit and save run once.
    /// </summary>
    private void PlayersLeftGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (ServerList.View is not GridView gv || !gv.Columns.Contains(ColPlayers))
            return;
        _suppressServerColFit = true;
        try
        {
            ColPlayers.Width = Math.Clamp(ColPlayers.Width - e.HorizontalChange, MinPlayersColWidth, MaxPlayersColWidth);
        }
        finally
        {
            _suppressServerColFit = false;
        }

        FitServerColumnToViewport();
        PersistServerListColumnWidths();
    }

    /// <summary>
    /// Moves the border between Players and Ping while keeping their total: Players gains only what
    /// Ping gives up. Players 80, Ping 60, dx +15: newPlayers 95, dPlayers 15, newPing 45. If the
    /// Ping minimum were 50, newPing becomes 50, dPing 10 and Players 90, so the total stays 140.
    /// </summary>
    private void PlayersRightGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (ServerList.View is not GridView gv || !gv.Columns.Contains(ColPlayers))
            return;
        var dx = e.HorizontalChange;
        _suppressServerColFit = true;
        try
        {
            var newPlayers = Math.Clamp(ColPlayers.Width + dx, MinPlayersColWidth, MaxPlayersColWidth);
            var dPlayers = newPlayers - ColPlayers.Width;
            var newPing = Math.Clamp(ColPing.Width - dPlayers, MinPingColWidth, MaxPingColWidth);
            var dPing = ColPing.Width - newPing;
            ColPlayers.Width += dPing;
            ColPing.Width = newPing;
        }
        finally
        {
            _suppressServerColFit = false;
        }

        FitServerColumnToViewport();
        PersistServerListColumnWidths();
    }

    /// <summary>
    /// Widens or narrows Ping alone. The Server column absorbs the difference through the fit that
    /// follows.
    /// </summary>
    private void PingRightGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (ServerList.View is not GridView gv || !gv.Columns.Contains(ColPing))
            return;
        _suppressServerColFit = true;
        try
        {
            ColPing.Width = Math.Clamp(ColPing.Width + e.HorizontalChange, MinPingColWidth, MaxPingColWidth);
        }
        finally
        {
            _suppressServerColFit = false;
        }

        FitServerColumnToViewport();
        PersistServerListColumnWidths();
    }

    /// <summary>
    /// Writes only when a width is out of range, so an in-range column raises no extra change
    /// notification.
    /// </summary>
    private void ClampLiveColumnWidths()
    {
        _suppressServerColFit = true;
        try
        {
            if (ColPlayers.Width < MinPlayersColWidth || ColPlayers.Width > MaxPlayersColWidth)
                ColPlayers.Width = Math.Clamp(ColPlayers.Width, MinPlayersColWidth, MaxPlayersColWidth);
            if (ColPing.Width < MinPingColWidth || ColPing.Width > MaxPingColWidth)
                ColPing.Width = Math.Clamp(ColPing.Width, MinPingColWidth, MaxPingColWidth);
        }
        finally
        {
            _suppressServerColFit = false;
        }
    }

    /// <summary>Server title = viewport minus margin and Players+Ping. Title hides the horizontal scrollbar.</summary>
    private double ComputeFittedServerWidth()
    {
        // Example: a 600-wide list with Players 80 and Ping 60 gives 600 - 36 - 140 = 424 for the
        // title, never below MinServerColWidth. With the live columns removed, liveW stays 0.
        var vw = ServerList.ActualWidth;
        // Before layout, or when the list is narrower than 120, ActualWidth is not usable. The
        // current title width is kept, with a floor of 160.
        if (vw < 120)
            return Math.Max(MinServerColWidth, ColServer.Width);

        double liveW = 0;
        if (ServerList.View is GridView gv && gv.Columns.Contains(ColPlayers))
            liveW = ColPlayers.Width + ColPing.Width;

        return Math.Max(MinServerColWidth, vw - 36 - liveW);
    }

    /// <summary>
    /// Differences under half a pixel are ignored, so layout rounding does not cause endless
    /// rewrites. The write itself is suppressed so the width hooks do not react to it.
    /// </summary>
    private void FitServerColumnToViewport()
    {
        if (_suppressServerColFit)
            return;

        var target = ComputeFittedServerWidth();
        if (Math.Abs(ColServer.Width - target) < 0.5)
            return;

        _suppressServerColFit = true;
        try
        {
            ColServer.Width = target;
        }
        finally
        {
            _suppressServerColFit = false;
        }
    }

    /// <summary>
    /// Live columns are hidden on the Active tab, and also when the right job pane is open on any
    /// tab except Mine. Before removing them, their widths go to settings so re-adding restores
    /// them. Columns.Add appends, so Players and then Ping come after the existing columns.
    /// </summary>
    private void UpdateServerListLiveColumns()
    {
        if (ServerList.View is not GridView gv)
            return;

        var wantLive = !(IsActiveTab || (_rightJobOpen && _serverTab != ServerListTab.Mine));
        var hasLive = gv.Columns.Contains(ColPlayers);

        if (!wantLive)
        {
            if (hasLive)
            {
                if (ColPlayers.Width >= MinPlayersColWidth)
                    _settings.ServerListPlayersColWidth = ColPlayers.Width;
                if (ColPing.Width >= MinPingColWidth)
                    _settings.ServerListPingColWidth = ColPing.Width;
                gv.Columns.Remove(ColPlayers);
                gv.Columns.Remove(ColPing);
            }

            ApplyServerListHeaderVisible(false);
            FitServerColumnToViewport();
            return;
        }

        ApplyServerListHeaderVisible(true);
        if (!hasLive)
        {
            ColPlayers.Width = _settings.ServerListPlayersColWidth is >= MinPlayersColWidth and <= MaxPlayersColWidth
                ? _settings.ServerListPlayersColWidth.Value
                : DefaultPlayersColWidth;
            ColPing.Width = _settings.ServerListPingColWidth is >= MinPingColWidth and <= MaxPingColWidth
                ? _settings.ServerListPingColWidth.Value
                : DefaultPingColWidth;
            gv.Columns.Add(ColPlayers);
            gv.Columns.Add(ColPing);
        }

        FitServerColumnToViewport();
    }

    /// <summary>
    /// The style is set by type key in ServerList's own resources, so it applies only to headers
    /// inside this list. Hiding also sets height 0, so the header row takes no space. Showing needs
    /// the HygieneGridViewColumnHeader resource; FindResource throws if it is missing.
    /// </summary>
    private void ApplyServerListHeaderVisible(bool visible)
    {
        if (!visible)
        {
            var hidden = new Style(typeof(GridViewColumnHeader));
            hidden.Setters.Add(new Setter(VisibilityProperty, Visibility.Hidden));
            hidden.Setters.Add(new Setter(HeightProperty, 0.0));
            ServerList.Resources[typeof(GridViewColumnHeader)] = hidden;
            return;
        }

        ServerList.Resources[typeof(GridViewColumnHeader)] = (Style)FindResource("HygieneGridViewColumnHeader");
    }

    /// <summary>
    /// The whole load is in one try: an exception shows the full text in an alert and skips every
    /// later step. The service is initialized before the keep-set seeding and demotion that rely on
    /// it. Servers are reloaded before Reclassify, and SetPane resets the pane before downloads
    /// resume.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
        _settings = HygieneSettings.Load();
        ApplyWindowBoundsFromSettings();
        _service.Initialize(FindPinsJson(), _settings.DayZClientOverride, _settings.WorkshopOverride);
        _service.SeedKeepSetFromInstalledPacks();
        _service.DemoteIncompleteActive();
        ShowAlwaysKeepToggle.IsChecked = _settings.ShowAlwaysKeep;
        CloseToTrayToggle.IsChecked = _settings.CloseToTray;
        SyncTrayPresence();
        JoinWhenUpToastToggle.IsChecked = _settings.JoinWhenUpToast;
        WaitGameEnabledToggle.IsChecked = _settings.WaitGameEnabled;
        WaitGameAutoFullscreenToggle.IsChecked = _settings.WaitGameAutoFullscreen;
        SyncOwnerSettingsUi();
        RememberDeskFromSettings();
        SeedLocalServerFromInstall();
        SyncFindFilterTogglesFromSettings();
        RebuildMapFilterItems();
        InitTipLounge();
        ApplyPartnerStrip();
        ApplySupportLinks();
        ApplyModListChrome();
        BindWaitGamePanel();
        ReloadServers();
        Reclassify();
        SetPane(PaneMode.Empty);
        TryResumeDownloadWatch();
        SyncTipTimer();
        var updatedTo = HygieneAppUpdater.ConsumeJustUpdatedVersion();
        if (updatedTo != null)
            Alert("DayZ Hygiene", $"Updated to {updatedTo}.");
        HygieneFirstRun.ShowWelcomeIfPending(this);
        StartUpdateCheck();
        RunOwnerWatchAsync();
        // Fire-and-forget. EnsureServerListFreshAsync catches its own failures and keeps the
        // cached list.
        _ = EnsureServerListFreshAsync();
        }
        catch (Exception ex)
        {
            Alert("DayZ Hygiene — startup error", ex.ToString());
        }
    }

    /// <summary>DZSA list from disk only — refresh from the API when the cache is missing or older than 6h.</summary>
    private async Task EnsureServerListFreshAsync()
    {
        // Skips the network when the disk cache is younger than six hours. A failed or not-Ok
        // refresh leaves the cached list in place, and the list is reloaded only when the Find tab
        // is showing.
        if (!DzsaServerListFetch.NeedsRefresh(TimeSpan.FromHours(6)))
            return;

        try
        {
            var r = await _service.RefreshServerListOnlineAsync();
            if (!r.Ok)
                return;
            RebuildMapFilterItems();
            if (IsFindTab)
                ReloadServers();
        }
        catch
        {
            /* keep cached list */
        }
    }

    /// <summary>
    /// Checks once at once, then every two minutes through the nudge. The timer is created only
    /// once, and removing the handler before adding it keeps one handler even when this runs again.
    /// </summary>
    private void StartUpdateCheck()
    {
        RunUpdateCheck();
        _updateWatchTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _updateWatchTimer.Tick -= UpdateWatchTimer_Tick;
        _updateWatchTimer.Tick += UpdateWatchTimer_Tick;
        _updateWatchTimer.Start();
    }

    private void UpdateWatchTimer_Tick(object? sender, EventArgs e) => NudgeUpdateOnOpen();

    /// <summary>Offers an update held while hidden, else re-checks the feed at most every 20 seconds.</summary>
    internal void NudgeUpdateOnOpen()
    {
        // A parked offer is shown only when the window is visible, not minimized and the offer is
        // not a version already deferred. Otherwise the feed is checked again only after 20
        // seconds: a nudge 12 seconds after the last check does nothing.
        if (_updateWhileHidden is { } pending && IsVisible && WindowState != WindowState.Minimized &&
            !string.Equals(_updateDeferredVersion, pending.Version, StringComparison.OrdinalIgnoreCase))
        {
            _updateWhileHidden = null;
            PromptPendingUpdate(pending);
            return;
        }

        if (DateTime.UtcNow - _lastUpdateNudgeUtc < TimeSpan.FromSeconds(20))
            return;

        RunUpdateCheck();
    }

    /// <summary>
    /// CompareExchange sets the flag to 1 only if it was 0, so a second caller returns while a
    /// check is running. The timestamp is set before the check, so failed checks also count toward
    /// the 20-second throttle.
    /// </summary>
    private void RunUpdateCheck()
    {
        if (Interlocked.CompareExchange(ref _updateCheckBusy, 1, 0) != 0)
            return;

        _lastUpdateNudgeUtc = DateTime.UtcNow;
        var feed = _settings.ResolveUpdateFeedUrl();
        // The feed is checked on the thread pool. An offer is passed back to the UI thread with
        // Dispatcher.InvokeAsync because it touches the window. The finally clears the busy flag
        // on every path, including no offer and exceptions.
        _ = Task.Run(async () =>
        {
            try
            {
                HygieneAppUpdater.InteractiveCheck r;
                try
                {
                    r = await HygieneAppUpdater.CheckInteractiveAsync(feed);

                    if (r.Offer is null)
                        return;

                    await Dispatcher.InvokeAsync(() => OfferUpdateWhileOpen(r.Offer));
                }
                catch
                {
                    return;
                }
            }
            finally
            {
                Interlocked.Exchange(ref _updateCheckBusy, 0);
            }
        });
    }

    /// <summary>
    /// A version deferred this session is ignored. While hidden or minimized the newest offer is
    /// parked, replacing any earlier one, until NudgeUpdateOnOpen sees the window again.
    /// </summary>
    private void OfferUpdateWhileOpen(HygieneAppUpdater.UpdateOffer offer)
    {
        if (string.Equals(_updateDeferredVersion, offer.Version, StringComparison.OrdinalIgnoreCase))
            return;

        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            _updateWhileHidden = offer;
            return;
        }

        _updateWhileHidden = null;
        PromptPendingUpdate(offer);
    }

    /// <summary>
    /// Uses the same busy flag as the background check, so the two never overlap. The finally
    /// restores the button even when the prompt path returns early.
    /// </summary>
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (Interlocked.CompareExchange(ref _updateCheckBusy, 1, 0) != 0)
        {
            Alert("Updates", "Already checking for updates.");
            return;
        }

        CheckForUpdatesBtn.IsEnabled = false;
        CheckForUpdatesBtn.Content = "Checking…";
        try
        {
            var feed = _settings.ResolveUpdateFeedUrl();
            var r = await Task.Run(() => HygieneAppUpdater.CheckInteractiveAsync(feed));
            if (r.Offer is not null)
            {
                PromptPendingUpdate(r.Offer);
                return;
            }

            Alert("Updates", r.Message ?? "You're on the latest version.");
        }
        finally
        {
            Interlocked.Exchange(ref _updateCheckBusy, 0);
            CheckForUpdatesBtn.IsEnabled = true;
            CheckForUpdatesBtn.Content = "Check for updates";
        }
    }

    /// <summary>
    /// The build suffix is cut at "+", so "1.2.3+abc" shows as "1.2.3".
    /// </summary>
    private void PromptPendingUpdate(HygieneAppUpdater.UpdateOffer offer)
    {
        var oldVer =
            System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion
            ?? "this version";
        var plus = oldVer.IndexOf('+');
        if (plus >= 0)
            oldVer = oldVer[..plus];

        var body = $"You have {oldVer} -> {offer.Version} (already downloaded).\n\n" +
                   $"From the official DayZ Hygiene feed (updates.example).\n" +
                   $"Optional: open Release notes on the website before installing.\n\n" +
                   $"Update: install now and restart (no redownload).\n" +
                   $"Later: stay on this version until you restart Hygiene.";

        // "Release notes" opens the page and asks again. Any other answer, including "Later" or a
        // closed dialog, falls through and defers this version. The deferral lives only in fields,
        // so it lasts until the app restarts.
        while (true)
        {
            var pick = AskCentered("Update available", body,
                ["Update", "Release notes", "Later"], defaultButton: "Later");

            if (string.Equals(pick, "Release notes", StringComparison.OrdinalIgnoreCase))
            {
                HygieneAppUpdater.OpenUpdatesPage();
                continue;
            }

            if (string.Equals(pick, "Update", StringComparison.OrdinalIgnoreCase))
                HygieneAppUpdater.ApplyAndRestart(offer);

            _updateDeferredVersion = offer.Version;
            _updateWhileHidden = null;
            break;
        }
    }

    /// <summary>Tray icon (minimize monitor stays until you exit). X hides to tray when the setting is on.</summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Hiding to the tray saves the bounds, creates the tray icon once, hides and cancels the
        // close. If any of that throws, the catch falls through to a normal close. A normal close
        // cancels join-when-up, stops the wait-game host, saves tips and bounds and disposes the
        // tray.
        if (ShouldStayInTray())
        {
            try
            {
                PersistWindowBounds();
                _tray ??= new TrayPresence(OpenFromTray, ExitFromTray);
                _tray.Show(true);
                Hide();
                e.Cancel = true;
                return;
            }
            catch
            {
                /* close normally */
            }
        }

        try { _joinWhenUpCts?.Cancel(); } catch { /* ignore */ }
        try { WaitGameHost.Stop(); } catch { /* ignore */ }
        PersistTipProgress();
        PersistWindowBounds();
        try { _tray?.Dispose(); } catch { /* ignore */ }
        _tray = null;
    }

    /// <summary>
    /// The tray is skipped when exit is forced by the tray menu or session end, when the setting is
    /// off, or when the process or dispatcher is shutting down.
    /// </summary>
    private bool ShouldStayInTray()
    {
        if (_forceExit)
            return false;
        if (!_settings.CloseToTray)
            return false;
        if (Environment.HasShutdownStarted)
            return false;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is { HasShutdownStarted: true })
            return false;
        return true;
    }

    /// <summary>
    /// Tray callbacks may arrive off the UI thread, so the call is re-posted to the dispatcher.
    /// Setting Topmost to true and then false brings the window to the front without keeping it on
    /// top.
    /// </summary>
    private void OpenFromTray()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OpenFromTray));
            return;
        }

        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
        NudgeUpdateOnOpen();
    }

    /// <summary>
    /// _forceExit must be set before Close, or Window_Closing would hide to the tray again.
    /// </summary>
    private void ExitFromTray()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ExitFromTray));
            return;
        }

        _forceExit = true;
        Close();
    }

    /// <summary>Restore last window rect. Never trust saved offsets off-screen.</summary>
    private void ApplyWindowBoundsFromSettings()
    {
        // Saved sizes smaller than MinWidth or MinHeight are ignored. The position is used only if
        // the window's centre, computed with the new size, is on the virtual screen. Left -3000
        // with width 1200 puts the centre at -2400; with no monitor there, the default start
        // location stays. Maximizing is applied last.
        if (_settings.WindowWidth is { } tw && tw >= MinWidth)
            Width = tw;
        if (_settings.WindowHeight is { } th && th >= MinHeight)
            Height = th;

        if (_settings.WindowLeft is { } sl && _settings.WindowTop is { } st)
        {
            double cx = sl + Width / 2;
            double cy = st + Height / 2;
            if (IsPointOnVirtualScreen(cx, cy))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = sl;
                Top = st;
            }
        }

        if (_settings.WindowMaximized == true)
            WindowState = WindowState.Maximized;
    }
}
