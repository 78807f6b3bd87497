/*
 * Shows and refreshes the host note panel for the focused server on the Find tab, opens http/https
 * links from notes, partners and support, runs the rotating footer tip roller, and hosts a modal
 * dialog for sending a tip. A host note load shows a demo or peeked note at once and then fetches.
 * A generation counter and a cancellation token drop any fetch that a newer load, a tab change or
 * a focus change has made stale. Tip state lives in _tips and _tipIndex: InitTipLounge sets it,
 * each step saves it, and ApplyTipUi draws it. The tip timer runs only while the lounge is visible
 * and neither hover nor the pause button has paused it.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    private async Task LoadFindHostNoteAsync(ServerRow row)
    {
        // CancelHostNoteLoad runs before the new token source replaces _hostNoteCts. The earlier
        // load's token is still the one it checks after its await.
        CancelHostNoteLoad();
        var cts = new CancellationTokenSource();
        _hostNoteCts = cts;
        // Each load gets a fresh generation number, and the check after the await compares against
        // it. Example: load A takes 5 and load B takes 6. When A's fetch returns, 5 != 6, so A
        // leaves the panel to B.
        var gen = ++_hostNoteGen;
        // The row key is captured here so that, after the await, the result is applied only if the
        // same row still has focus.
        var focusKey = row.Key;
        var listName = FriendlyName(row.Entry);

        // Demo entries skip the network and show the built-in demo note, flagged so the disclaimer
        // marks it as not real.
        if (ServerHostNote.IsDemoEntry(row.Entry))
        {
            row.SetHasHostNote(true);
            ApplyHostNoteUi(listName, ServerHostNote.DemoNote, demo: true);
            FillHomePane();
            return;
        }

        // PeekNote returns without awaiting, so a known note appears at once. Without one the
        // panel is cleared, so the previous server's note is not shown while this one loads.
        var peek = ServerHostNoteService.PeekNote(row.Entry.Ip);
        if (peek is not null)
            ApplyHostNoteUi(listName, peek);
        else
            ClearHostNoteUi();
        FillHomePane();

        ServerHostNote? note;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following updates to row
            // and WPF controls need.
            note = await ServerHostNoteService.FetchNoteAsync(row.Entry.Ip, cancellationToken: cts.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load returns without touching the UI; the load that replaced it owns the
            // panel.
            return;
        }
        catch
        {
            // Any other fetch failure is handled like "no note": if the load is still current, the
            // row's flag is cleared and the panel is emptied.
            note = null;
        }

        // The result is dropped if this token was cancelled, a newer load started, the Find tab is
        // no longer active, or focus moved to another row.
        if (cts.IsCancellationRequested || gen != _hostNoteGen || !IsFindTab || _findFocusKey != focusKey)
            return;

        if (note is not null)
        {
            row.SetHasHostNote(true);
            ApplyHostNoteUi(listName, note);
        }
        else
        {
            row.SetHasHostNote(false);
            ClearHostNoteUi();
        }

        FillHomePane();
    }

    /// <summary>
    /// The disclaimer is chosen in order: demo, then gift note, then owner-written note. Tagline,
    /// about and rules each show only when non-blank; otherwise they are emptied and collapsed. The
    /// three link URLs are stored in fields for HostNoteLink_Click, and each link is visible when
    /// its URL is non-null.
    /// </summary>
    private void ApplyHostNoteUi(string serverListName, ServerHostNote note, bool demo = false)
    {
        HostNoteBlock.Visibility = Visibility.Visible;
        HostNoteServerName.Text = serverListName;
        HostNoteDisclaimer.Text = demo
            ? "DEMO — THIS IS NOT A REAL SERVER"
            : note.IsHygieneGift
                ? "Map link from Hygiene · until this host adds their own card"
                : "Written by the server owner · not checked by Hygiene";

        if (!string.IsNullOrWhiteSpace(note.Tagline))
        {
            HostNoteTagline.Text = note.Tagline;
            HostNoteTagline.Visibility = Visibility.Visible;
        }
        else
        {
            HostNoteTagline.Text = "";
            HostNoteTagline.Visibility = Visibility.Collapsed;
        }

        if (!string.IsNullOrWhiteSpace(note.About))
        {
            HostNoteAbout.Text = note.About;
            HostNoteAbout.Visibility = Visibility.Visible;
        }
        else
        {
            HostNoteAbout.Text = "";
            HostNoteAbout.Visibility = Visibility.Collapsed;
        }

        if (!string.IsNullOrWhiteSpace(note.Rules))
        {
            HostNoteRules.Text = note.Rules;
            HostNoteRulesBlock.Visibility = Visibility.Visible;
        }
        else
        {
            HostNoteRules.Text = "";
            HostNoteRulesBlock.Visibility = Visibility.Collapsed;
        }

        _hostNoteDiscordUrl = note.Discord;
        _hostNoteWebsiteUrl = note.Website;
        _hostNoteMapUrl = note.Map;
        HostNoteDiscord.Visibility = note.Discord is null ? Visibility.Collapsed : Visibility.Visible;
        HostNoteWebsite.Visibility = note.Website is null ? Visibility.Collapsed : Visibility.Visible;
        HostNoteMap.Visibility = note.Map is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateFooterTipVisibility();
    }

    private void HostNoteLink_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        string? url = null;
        // The sender's identity picks the stored URL. Any other sender leaves url null, which
        // OpenHttpUrl ignores.
        if (sender == HostNoteDiscord) url = _hostNoteDiscordUrl;
        else if (sender == HostNoteWebsite) url = _hostNoteWebsiteUrl;
        else if (sender == HostNoteMap) url = _hostNoteMapUrl;
        OpenHttpUrl(url, "Could not open the server link.");
    }

    private void FavDeskMap_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenHttpUrl(_favDeskMapUrl, "Could not open the map link.");
    }

    private void OpenHttpUrl(string? url, string failMessage)
    {
        // Blank, relative or non-http(s) URLs return silently; only a failed launch shows the
        // alert.
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            return;
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler.
            // AbsoluteUri passes the parsed form, not the raw string.
            Process.Start(new ProcessStartInfo { FileName = u.AbsoluteUri, UseShellExecute = true });
        }
        catch
        {
            Alert("Open link", failMessage);
        }
    }

    private void InitTipLounge()
    {
        // Resolve matches stored progress against the tip list just loaded and gives back the list
        // and starting index. That is saved at once, so the stored progress matches what is shown.
        var tips = DayZTipLoader.Load();
        var progress = TipProgressStore.Load();
        var resolved = TipProgressStore.Resolve(tips, progress);
        _tips = resolved.Item1;
        _tipIndex = resolved.Item2;
        PersistTipProgress();
        ApplyTipUi();
        SettingsTipsLoadedText.Text = $"DayZ tips loaded: {_tips.Count}";
    }

    private void PersistTipProgress()
    {
        // Save failures are swallowed so that tip rotation keeps working when progress cannot be
        // written.
        try { TipProgressStore.Save(TipProgressStore.Capture(_tips, _tipIndex)); }
        catch { /* ignore */ }
    }

    /// <summary>
    /// This reads the lounge's current visibility, while ShouldShowFooterTip decides what it should
    /// be. The timer checks use this one.
    /// </summary>
    private bool TipLoungeVisible() =>
        !_settingsOpen && _dlTracker is null && !_dlTrackerUiOpen &&
        FooterTipLounge.Visibility == Visibility.Visible;

    private bool ShouldShowFooterTip()
    {
        if (_settingsOpen || _dlTracker is not null || _dlTrackerUiOpen) return false;
        // The tip is hidden while the progress panel is showing and on the Log, Transfer and
        // History panes.
        if (ProgressPanel.Visibility == Visibility.Visible) return false;
        if (_pane is PaneMode.Log or PaneMode.Transfer or PaneMode.History) return false;
        return true;
    }

    private void UpdateFooterTipVisibility()
    {
        FooterTipLounge.Visibility = ShouldShowFooterTip() ? Visibility.Visible : Visibility.Collapsed;
        SyncTipTimer();
    }

    private void SyncTipTimer()
    {
        // The timer runs only when the lounge is visible and neither hover nor the pause button
        // has paused it. The redraw after it keeps the "Paused" label and pause button in step
        // with the state.
        if (TipLoungeVisible() && !_tipHoverPaused && !_tipPaused)
            _tipTimer.Start();
        else
            _tipTimer.Stop();
        ApplyTipUi();
    }

    private void ApplyTipUi()
    {
        if (_tips.Count == 0) return;
        // An out-of-range index is reset to the first tip, for example when a stored index is past
        // the end of a shorter list.
        if (_tipIndex < 0 || _tipIndex >= _tips.Count) _tipIndex = 0;
        var tip = _tips[_tipIndex];
        // The counter is 1-based: index 0 of 12 tips reads "1/12".
        var indexText = _tipPaused ? $"In-game tip · Paused · {_tipIndex + 1}/{_tips.Count}" : $"In-game tip · {_tipIndex + 1}/{_tips.Count}";
        var credit = string.IsNullOrWhiteSpace(tip.By) ? null : $"— {tip.By}";

        FooterTipText.Text = tip.Text;
        FooterTipIndex.Text = indexText;
        FooterTipResume.Visibility = Visibility.Collapsed;
        ApplyTipPauseChrome();
        if (credit is null)
        {
            FooterTipCredit.Visibility = Visibility.Collapsed;
        }
        else
        {
            FooterTipCredit.Text = credit;
            FooterTipCredit.Visibility = Visibility.Visible;
        }
    }

    private void ApplyTipPauseChrome()
    {
        // Brushes are looked up from resources on each call. The paused look uses the accent
        // border, 2px thickness and bold text.
        var accent = (Brush)FindResource("TabOnBorderBrush");
        var face = (Brush)FindResource("ButtonFaceBrush");
        var border = (Brush)FindResource("ButtonBorderBrush");
        var muted = (Brush)FindResource("SelectBrush");
        var pauseBtn = FooterTipPauseBtn;
        pauseBtn.Content = _tipPaused ? "▶" : "❚❚";
        pauseBtn.ToolTip = _tipPaused ? "Paused — click to resume tips" : "Pause tip roller";
        pauseBtn.Background = _tipPaused ? muted : face;
        pauseBtn.BorderBrush = _tipPaused ? accent : border;
        pauseBtn.BorderThickness = new Thickness(_tipPaused ? 2 : 1);
        pauseBtn.FontWeight = _tipPaused ? FontWeights.Bold : FontWeights.Normal;
        pauseBtn.Foreground = (Brush)FindResource(_tipPaused ? "TextBrush" : "MutedBrush");
    }

    private bool TipKeysArmed()
    {
        // Tip keys count as armed while the mouse is over the lounge, or while keyboard focus is
        // on the lounge or inside it.
        if (_tipHoverPaused) return true;
        if (Keyboard.FocusedElement is not DependencyObject fe) return false;
        return IsDescendantOf(fe, FooterTipLounge);
    }

    private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
    {
        // The walk starts at the node itself, so focus on the lounge element counts, and it climbs
        // visual parents until it reaches the root.
        for (var cur = node; cur is not null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (cur == ancestor) return true;
        }
        return false;
    }

    private void AdvanceTip(int delta)
    {
        if (_tips.Count == 0) return;
        // C# % keeps the sign of the left operand, so stepping back from 0 of 10 gives -1. The
        // next line turns that into 9. Stepping forward from 9 gives 10 % 10 = 0.
        _tipIndex = (_tipIndex + delta) % _tips.Count;
        if (_tipIndex < 0) _tipIndex += _tips.Count;
        ApplyTipUi();
        PersistTipProgress();
        if (TipLoungeVisible() && !_tipHoverPaused && !_tipPaused)
        {
            // Stop then Start restarts the interval, so an automatic step does not follow right
            // after a manual one.
            _tipTimer.Stop();
            _tipTimer.Start();
        }
    }

    private void TipNext_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        AdvanceTip(+1);
    }

    private void TipPrev_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        AdvanceTip(-1);
    }

    private void TipPause_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _tipPaused = !_tipPaused;
        SyncTipTimer();
    }

    private void TipBody_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land on a button inside the tip body are left to that button's handler, so
        // Prev, Next or Pause does not also advance the tip.
        if (e.OriginalSource is DependencyObject src && FindVisualAncestor<Button>(src) is not null)
            return;
        AdvanceTip(+1);
        e.Handled = true;
    }

    private void TipLounge_MouseEnter(object sender, MouseEventArgs e)
    {
        // Hover stops the timer outright. Leaving goes through SyncTipTimer, which restarts it
        // only if the other conditions allow.
        _tipHoverPaused = true;
        _tipTimer.Stop();
    }

    private void TipLounge_MouseLeave(object sender, MouseEventArgs e)
    {
        _tipHoverPaused = false;
        SyncTipTimer();
    }

    private void SuggestTip_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ShowSuggestTipDialog();
    }

    private void ShowSuggestTipDialog()
    {
        // Manual startup location is used because CenterDialogOnOwner positions the dialog before
        // it is shown.
        var dlg = new Window
        {
            Title = "Suggest a tip",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 440,
            MaxWidth = 520,
            ShowInTaskbar = false,
            Background = (Brush)FindResource("BgBrush"),
            Foreground = (Brush)FindResource("TextBrush"),
        };

        var tipBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 88,
            MaxHeight = 160,
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 12),
            Background = (Brush)FindResource("PanelBrush"),
            Foreground = (Brush)FindResource("TextBrush"),
            BorderBrush = (Brush)FindResource("ButtonBorderBrush"),
            CaretBrush = (Brush)FindResource("TextBrush"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var nameBox = new TextBox
        {
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 16),
            Background = (Brush)FindResource("PanelBrush"),
            Foreground = (Brush)FindResource("TextBrush"),
            BorderBrush = (Brush)FindResource("ButtonBorderBrush"),
            CaretBrush = (Brush)FindResource("TextBrush"),
        };

        var root = new DockPanel { Margin = new Thickness(16) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        DockPanel.SetDock(buttons, Dock.Bottom);

        var cancel = new Button
        {
            Content = "Cancel",
            MinWidth = 88,
            Padding = new Thickness(12, 4, 12, 4),
            IsCancel = true,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // Setting DialogResult on the modal dialog closes it. IsCancel also lets Escape trigger
        // this button.
        cancel.Click += (_, _) => dlg.DialogResult = false;

        var submit = new Button
        {
            Content = "Send tip",
            MinWidth = 110,
            Padding = new Thickness(12, 4, 12, 4),
            IsDefault = true,
        };
        // The title-bar close and Alt+F4 are held while a tip is sending, as the buttons are.
        dlg.Closing += (_, e) => e.Cancel = !cancel.IsEnabled;
        submit.Click += async (_, _) =>
        {
            // Null text becomes an empty string, and trimming makes a whitespace-only tip fail the
            // check below.
            var text = tipBox.Text?.Trim() ?? "";
            var name = nameBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(text))
            {
                Alert(dlg, "Suggest a tip", "Write a tip first.");
                return;
            }
            // Disabling Cancel also holds the window close through the Closing handler until the
            // send finishes.
            submit.IsEnabled = false;
            cancel.IsEnabled = false;
            submit.Content = "Sending…";
            try
            {
                // The informational version may be absent, in which case AppVersion is sent as
                // null.
                var ver = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                var result = await TipSubmitter.SubmitAsync(
                    _settings.ResolveSuggestTipUrl(),
                    new TipSubmitPayload { Tip = text, Name = name, AppVersion = ver });
                // On failure the dialog stays open with the text kept; the finally block
                // re-enables the buttons so the user can retry.
                if (!result.Ok)
                {
                    Alert(dlg, "Suggest a tip", result.Message);
                    return;
                }
                // Setting DialogResult closes the modal dialog, once Cancel is enabled again so the
                // close is not held. The success alert is queued so it shows after the dialog is
                // gone, owned by the main window.
                cancel.IsEnabled = true;
                dlg.DialogResult = true;
                _ = Dispatcher.BeginInvoke(() => Alert("Suggest a tip", result.Message));
            }
            finally
            {
                // This also runs after a successful close, which is harmless because the dialog is
                // already gone.
                submit.IsEnabled = true;
                cancel.IsEnabled = true;
                submit.Content = "Send tip";
            }
        };

        buttons.Children.Add(cancel);
        buttons.Children.Add(submit);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Share a DayZ survival tip. We may publish it in a future build (with tipster credit if you gave a name).",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = (Brush)FindResource("MutedBrush"),
        });
        stack.Children.Add(new TextBlock { Text = "Tip", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(tipBox);
        stack.Children.Add(new TextBlock { Text = "Your DayZ player name", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(nameBox);

        // Buttons are added first and docked to the bottom. The stack, added last, fills the
        // remaining space because a DockPanel fills with its last child by default.
        root.Children.Add(buttons);
        root.Children.Add(stack);
        dlg.Content = root;
        CenterDialogOnOwner(dlg, this);
        dlg.ShowDialog();
    }

    private void SupportLink_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!string.IsNullOrWhiteSpace(_settings.SupportUrl))
            TryOpenHttpUrl(_settings.SupportUrl);
    }

    /// <summary>
    /// Same scheme check as OpenHttpUrl, but it reports success as a bool instead of showing an
    /// alert. The callers here ignore the result.
    /// </summary>
    private static bool TryOpenHttpUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            return false;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = u.AbsoluteUri, UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    private void FeaturesPage_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        TryOpenHttpUrl("https://product-site.example/features");
    }

    private void GarleTiaDiscord_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        TryOpenHttpUrl("https://discord.gg/INVITE_CODE");
    }

    private void ApplyPartnerStrip()
    {
        // The strip is rebuilt from settings each time, so calling this again does not duplicate
        // entries.
        PartnerStrip.Children.Clear();
        // Entries without a name or URL are dropped, and a null list counts as empty. Example:
        // three valid partners give five children, three links and two "·" separators.
        var partners = (_settings.PartnerEntries ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p.Name) && !string.IsNullOrWhiteSpace(p.Url))
            .ToList();

        if (partners.Count == 0)
        {
            PartnerStrip.Visibility = Visibility.Collapsed;
            return;
        }

        for (var i = 0; i < partners.Count; i++)
        {
            var p = partners[i];
            if (i > 0)
            {
                PartnerStrip.Children.Add(new TextBlock
                {
                    Text = "·",
                    Margin = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource("MutedBrush"),
                });
            }

            // The label is preferred for display and the name falls back; the tooltip always shows
            // the name.
            var showAs = string.IsNullOrWhiteSpace(p.Label) ? p.Name : p.Label;
            var link = new TextBlock
            {
                Text = showAs,
                FontSize = 12,
                Cursor = Cursors.Hand,
                TextDecorations = TextDecorations.Underline,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("MutedBrush"),
                ToolTip = p.Name,
                Tag = p.Url,
            };
            // The URL is read from Tag at click time and opened only if it passes the http/https
            // check.
            link.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                if (link.Tag is string u) TryOpenHttpUrl(u);
            };
            PartnerStrip.Children.Add(link);
        }

        PartnerStrip.Visibility = Visibility.Visible;
    }

    private void ApplySupportLinks()
    {
        var has = !string.IsNullOrWhiteSpace(_settings.SupportUrl);
        HomeSupportLink.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        SettingsSupportLink.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
    }

    private ServerRow? FocusFavouriteRow() =>
        ServerList.SelectedItems.Cast<ServerRow>().FirstOrDefault(r => !r.IsClusterHeader);

    private void ApplyFavDeskMapLink(string? ip)
    {
        // A peeked note is tried first, then the curated entry merged with no fetched note. The
        // map link shows only when the result has a map URL.
        var note = ServerHostNoteService.PeekNote(ip) ?? HostNoteCurated.Merge(ip, null);
        _favDeskMapUrl = note?.Map;
        FavDeskMapLink.Visibility = _favDeskMapUrl is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
