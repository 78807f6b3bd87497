using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DayZHygiene.Core;
using EvnoZa.Range;

namespace DayZHygiene.App;

/// <summary>
/// The wait game's place in the window (the WaitGameHost element): hosts the Range game
/// (<see cref="WarehouseRangePanel"/>) docked under the download list or in the arcade overlay,
/// with a small bar for full screen, hide and exit. Range is its only game.
/// </summary>
public sealed class WaitGameHostControl : UserControl
{
    readonly WarehouseRangePanel _panel = new();
    readonly TextBlock _status;
    readonly Button _fullscreenBtn;
    readonly Button _collapseBtn;
    readonly Button _exitBtn;

    HygieneSettings? _settings;
    string _appVersion = "";
    // Set while the app's settings are pushed into the panel: the panel announces SettingsChanged
    // from its own BindSettings, and passing that on would make the app rebind, and so on.
    bool _binding;
    bool _fullscreenOffer;
    bool _downloadStillGoing = true;
    double _stripHeight = double.NaN;

    public WaitGameHostControl()
    {
        _status = new TextBlock
        {
            Foreground = Brushes.Gainsboro,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 0, 8, 0),
        };
        _fullscreenBtn = BarButton("Full screen", () => SetFullscreen(!IsFullscreen));
        _collapseBtn = BarButton("Hide game", () =>
        {
            if (IsCollapsed)
            {
                SetCollapsed(false);
                return;
            }
            // Hidden from full screen, the window is restored first so the overlay does not stay
            // up empty.
            if (IsFullscreen)
                SetFullscreen(false);
            SetCollapsed(true);
        });
        _exitBtn = BarButton("Exit", () =>
        {
            _panel.Stop();
            SessionExitRequested?.Invoke();
        });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_fullscreenBtn);
        buttons.Children.Add(_collapseBtn);
        buttons.Children.Add(_exitBtn);
        var bar = new DockPanel { Background = Brushes.Black, Height = 28 };
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(_status);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_panel);
        Content = root;

        _panel.SettingsChanged += OnPanelSettingsChanged;
        _panel.CollapsedChanged += (_, _) =>
        {
            UpdateChrome();
            CollapsedChanged?.Invoke(_panel.IsCollapsed);
        };
        _panel.FullscreenChanged += (_, _) =>
        {
            UpdateChrome();
            FullscreenChanged?.Invoke(_panel.IsFullscreen);
        };
        UpdateChrome();
    }

    /// <summary>Raised after a change made in the game has been saved to the app's settings.</summary>
    public event Action? SettingsChanged;
    public event Action<bool>? FullscreenChanged;
    public event Action<bool>? CollapsedChanged;
    /// <summary>The player left a freeplay session with the Exit button.</summary>
    public event Action? SessionExitRequested;

    /// <summary>A round is under way, paused or not.</summary>
    public bool IsRunning => _panel.IsRunning;
    public bool IsCollapsed => _panel.IsCollapsed;
    public bool IsFullscreen => _panel.IsFullscreen;
    public bool WantAutoFullscreen => _panel.WantAutoFullscreen;
    public string ScoreSummary => _panel.ScoreSummary;
    public bool RangeHasKeyboardFocus => _panel.IsKeyboardFocusWithin;
    /// <summary>There is no Snap game in this host, so it never has the focus.</summary>
    public bool SnapHasKeyboardFocus => false;

    /// <summary>
    /// Starts a round unless one is already going: the download desk calls this again on each
    /// refresh, and that must not throw away the round being played. The host is shown too: it
    /// waits hidden under the download list, and the app hides it when the game is turned off.
    /// </summary>
    public void Start()
    {
        Visibility = Visibility.Visible;
        if (!_panel.IsRunning)
            _panel.Start();
    }

    public void Stop() => _panel.Stop();

    public void TogglePause() => _panel.TogglePause();

    /// <summary>The window lost focus or was minimised: a running round waits.</summary>
    public void PauseFromShell()
    {
        if (_panel.IsRunning && !_panel.IsPaused)
            _panel.SetPaused(true);
    }

    /// <summary>
    /// Showing the game again shows the host as well: the app hides the docked host while the game
    /// is hidden, and only re-shows a host it had to dock again.
    /// </summary>
    public void SetCollapsed(bool collapsed)
    {
        if (!collapsed)
            Visibility = Visibility.Visible;
        _panel.SetCollapsed(collapsed);
    }

    public void SetFullscreen(bool fullscreen) => _panel.SetFullscreen(fullscreen);

    /// <summary>
    /// True while docked under the download list (the bar offers full screen); false in freeplay,
    /// which already fills the window and offers Exit instead.
    /// </summary>
    public void SetFullscreenOffer(bool offer)
    {
        _fullscreenOffer = offer;
        UpdateChrome();
    }

    /// <summary>The height of the docked strip; full screen and freeplay fill their host instead.</summary>
    public void FitCompactStrip(double height)
    {
        _stripHeight = height;
        UpdateChrome();
    }

    /// <summary>Range is the only game here, so the host is always in Range mode.</summary>
    public void EnsureFreeplayRangeMode()
    {
    }

    /// <summary>A new freeplay round, replacing the one under way.</summary>
    public void RestartFreeplay() => _panel.Start();

    /// <summary>False once every tracked mod is done; the bar says so.</summary>
    public void NotifyDownloadStillGoing(bool stillGoing)
    {
        _downloadStillGoing = stillGoing;
        UpdateChrome();
    }

    /// <summary>
    /// Pushes the app's wait-game settings, the game's saved state included, into the game. The
    /// panel only raises bests and the unlock on a rebind, so progress made meanwhile is kept.
    /// </summary>
    public void BindSettings(HygieneSettings settings, string appVersion)
    {
        _settings = settings;
        _appVersion = appVersion ?? "";
        var rs = new RangeSettings
        {
            Collapsed = settings.WaitGameCollapsed,
            AutoFullscreen = settings.WaitGameAutoFullscreen,
            Difficulty = (Difficulty)settings.WaitGameRangeDifficulty,
            Level = settings.WaitGameRangeLevel,
            UnlockedLevel = settings.WaitGameRangeUnlockedLevel,
            Mute = settings.WaitGameRangeMute,
            FireSoundId = settings.WaitGameRangeFireSoundId ?? "",
            ReloadSoundId = settings.WaitGameRangeReloadSoundId ?? "",
            Bests = settings.WaitGameRangeBests?.ToDictionary(kv => kv.Key, kv => new PersonalBest
            {
                Score = kv.Value.Score,
                Accuracy = kv.Value.Accuracy,
                BestStreak = kv.Value.BestStreak,
                Headshots = kv.Value.Headshots,
                AchievedUtc = kv.Value.AchievedUtc,
            }) ?? new(),
        };
        if (settings.WaitGameRangeThemeId is { } theme)
            rs.ThemeId = theme;
        _binding = true;
        try
        {
            _panel.BindSettings(rs);
        }
        finally
        {
            _binding = false;
        }
        UpdateChrome();
    }

    void OnPanelSettingsChanged(object? sender, EventArgs e)
    {
        if (_binding)
            return;
        // The game's state (auto full screen is only set from the app) is written back and saved
        // before the app hears of it: the app reloads the settings file on SettingsChanged.
        if (_settings is not null)
        {
            var rs = _panel.GetSettings();
            _settings.WaitGameCollapsed = rs.Collapsed;
            _settings.WaitGameRangeDifficulty = (WaitGameDifficulty)rs.Difficulty;
            _settings.WaitGameRangeLevel = rs.Level;
            _settings.WaitGameRangeUnlockedLevel = rs.UnlockedLevel;
            _settings.WaitGameRangeThemeId = rs.ThemeId;
            _settings.WaitGameRangeMute = rs.Mute;
            _settings.WaitGameRangeFireSoundId = rs.FireSoundId;
            _settings.WaitGameRangeReloadSoundId = rs.ReloadSoundId;
            _settings.WaitGameRangeBests = rs.Bests.ToDictionary(kv => kv.Key, kv => new WaitGameRangeBest
            {
                Score = kv.Value.Score,
                Accuracy = kv.Value.Accuracy,
                BestStreak = kv.Value.BestStreak,
                Headshots = kv.Value.Headshots,
                AchievedUtc = kv.Value.AchievedUtc,
            });
            _settings.Save();
        }
        SettingsChanged?.Invoke();
    }

    void UpdateChrome()
    {
        var fullscreen = _panel.IsFullscreen;
        var docked = _fullscreenOffer && !fullscreen;
        Height = docked ? _stripHeight : double.NaN;

        _fullscreenBtn.Content = fullscreen ? "Leave full screen" : "Full screen";
        _fullscreenBtn.Visibility = (_fullscreenOffer || fullscreen) && !_panel.IsCollapsed
            ? Visibility.Visible : Visibility.Collapsed;
        _collapseBtn.Content = _panel.IsCollapsed ? "Show game" : "Hide game";
        _exitBtn.Visibility = !_fullscreenOffer && !fullscreen ? Visibility.Visible : Visibility.Collapsed;

        _status.Text = !_fullscreenOffer
            ? "Hygiene Aim"
            : _downloadStillGoing
                ? "Hygiene Aim · mods are downloading"
                : "Hygiene Aim · downloads finished";
        _status.ToolTip = string.IsNullOrEmpty(_appVersion) ? null : "DayZ Hygiene " + _appVersion;
    }

    static Button BarButton(string text, Action click)
    {
        var b = new Button
        {
            Content = text,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(0, 3, 4, 3),
            Focusable = false,
        };
        b.Click += (_, _) => click();
        return b;
    }
}
