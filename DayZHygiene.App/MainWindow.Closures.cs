/*
 * Nested helper classes inside MainWindow that carry captured state for the window's filters, sort
 * keys, predicates and event handlers. The play-launch helpers (PlayWatchClosure and
 * PlayWindowClosure, which reaches the launch through its parent) compare the MainWindow's
 * _playWatchCts to their own cts by reference, so callbacks from a superseded launch change
 * nothing on screen. The dialog helpers record the clicked label in a shared field and then set
 * DialogResult, which ends a modal dialog with true or false. The stuck-pack helpers look up a
 * server's mod list in three places in a fixed order: the service's ResolveModList, then the
 * service Cache by Ip and Port, then the entry's own CachedModIds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Velopack;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DayZHygiene.Core;
using EvnoZa.Range;
using WinForms = System.Windows.Forms;

namespace DayZHygiene.App
{
    public partial class MainWindow : Window
    {
        private sealed partial class ServerSortLambdas
        {
            /// <summary>
            /// True when liveValue has no value for the row. As a bool sort key, false orders
            /// before true, so rows with a value come first in an ascending sort.
            /// </summary>
            internal bool IsValueMissing(ServerRow r)
            {
                return !liveValue(r).HasValue;
            }

            /// <summary>
            /// A missing value becomes int.MaxValue, so in an ascending sort those rows land after
            /// every real value; values 12, null and 40 order as 12, 40, null.
            /// </summary>
            internal int ValueOrMax(ServerRow r)
            {
                return liveValue(r).GetValueOrDefault(int.MaxValue);
            }

            /// <summary>
            /// Same test as IsValueMissing, kept as a separate member so it can serve as its own
            /// key in a second ordering.
            /// </summary>
            internal bool IsValueMissingForKey(ServerRow r)
            {
                return !liveValue(r).HasValue;
            }

            /// <summary>
            /// A missing value becomes 0. In a descending sort, values 40, null and 12 order as 40,
            /// 12, null. A real 0 ties with a missing one unless IsValueMissingForKey separates
            /// them.
            /// </summary>
            internal int ValueOrZero(ServerRow r)
            {
                return liveValue(r).GetValueOrDefault();
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Holds the filter text and the owning window for the map-filter predicates. Both fields
        /// must be set before any predicate runs, because query is dereferenced without a null
        /// check.
        /// </summary>
        private sealed class MapFilterClosure
        {
            public string query = null!;

            public MainWindow owner = null!;

            public MapFilterClosure()
            {
            }

            /// <summary>
            /// Separators and entries without a MapKey always pass. A keyed entry passes only if
            /// its Display contains query, ignoring case; query "liv" matches Display "Livonia". A
            /// keyed entry with a null Display fails.
            /// </summary>
            internal bool MatchesQuery(MapFilterItem i)
            {
                if (!i.IsSeparator && i.MapKey != null)
                {
                    var display = i.Display;
                    if (display != null)
                    {
                        return display.Contains(query, StringComparison.OrdinalIgnoreCase);
                    }

                    return false;
                }

                return true;
            }

            /// <summary>
            /// Accepts only favourite, non-separator entries. An empty query accepts every
            /// favourite without calling MatchesQuery.
            /// </summary>
            internal bool IsFavouriteMatch(MapFilterItem i)
            {
                if (i.IsFavourite && !i.IsSeparator)
                {
                    if (query.Length != 0)
                    {
                        return MatchesQuery(i);
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// The complement of IsFavouriteMatch for keyed entries: non-favourite, non-separator
            /// entries with a MapKey. The query test is skipped when the query is empty.
            /// </summary>
            internal bool IsOtherMatch(MapFilterItem i)
            {
                if (!i.IsFavourite && i.MapKey != null && !i.IsSeparator)
                {
                    if (query.Length == 0)
                    {
                        return true;
                    }

                    return MatchesQuery(i);
                }

                return false;
            }

            /// <summary>
            /// Compares against the window's current _mapFilterSelected. A keyless item counts as
            /// selected only when the selection is keyless too. Keyed items match by MapKey
            /// ignoring case. Separators are never selected.
            /// </summary>
            internal bool IsSelected(MapFilterItem i)
            {
                if (i.IsSeparator)
                {
                    return false;
                }

                if (i.MapKey == null && owner._mapFilterSelected.MapKey == null)
                {
                    return true;
                }

                return i.MapKey != null && string.Equals(i.MapKey, owner._mapFilterSelected.MapKey, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Matches ModRow entries by exact equality of the ulong Id with the captured id.
        /// </summary>
        private sealed class ModIdClosure
        {
            public ulong id;

            public ModIdClosure()
            {
            }

            internal bool MatchesId(ModRow m)
            {
                return m.Id == id;
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shared state for one Play launch. The handlers below run only while owner._playWatchCts
        /// is still this cts, so starting a newer launch, which replaces that field, turns the
        /// older callbacks into no-ops.
        /// </summary>
        private sealed class PlayWatchClosure
        {
            public MainWindow owner = null!;

            public string serverLabel = null!;

            public CancellationTokenSource cts = null!;

            /// <summary>
            /// When true, HandleJoined calls SetAppBusy(on: false) once even if _appBusyDepth is
            /// already zero.
            /// </summary>
            public bool endBusyWhenDone;

            public Action? firstAction;

            public Action? secondAction;

            public Action? thirdAction;

            public PlayWatchClosure()
            {
            }

            /// <summary>
            /// Performs no currency check itself. Callers check cts first: ShowLoadingIfCurrent
            /// does, and so does PlayWindowClosure.HandleWindow. Sets the muted banner text,
            /// mirrors it on the desk tab when that tab is showing, then resyncs the Play button
            /// fade.
            /// </summary>
            internal void ShowLoading()
            {
                owner.BannerSubText.Foreground = (Brush)owner.FindResource("MutedBrush");
                owner.BannerSubText.Text = "Loading into " + serverLabel + "…";
                if (owner.IsDeskTab)
                {
                    owner.FavDeskStatus.Text = "Loading into " + serverLabel + "…";
                }

                owner.SyncOwnerPlayButtonFade();
            }

            internal void ShowLoadingIfCurrent()
            {
                if (object.ReferenceEquals(owner._playWatchCts, cts))
                {
                    ShowLoading();
                }
            }

            /// <summary>
            /// Changes only the banner text. It leaves busy depth, the launch key and the desk
            /// status as they are.
            /// </summary>
            internal void ShowStarting()
            {
                if (object.ReferenceEquals(owner._playWatchCts, cts))
                {
                    owner.BannerSubText.Foreground = (Brush)owner.FindResource("MutedBrush");
                    owner.BannerSubText.Text = "Starting DayZ (BattlEye + mods)…";
                }
            }

            /// <summary>
            /// Ends the launch UI, then calls SetAppBusy(on: false) until _appBusyDepth reaches 0,
            /// which relies on each call lowering the depth. Then it reports the early close and
            /// resets and refreshes the desk-tab status.
            /// </summary>
            internal void HandleClosedEarly()
            {
                if (object.ReferenceEquals(owner._playWatchCts, cts))
                {
                    owner.EndPlayLaunchUi();
                    while (owner._appBusyDepth > 0)
                    {
                        owner.SetAppBusy(on: false);
                    }

                    owner.BannerSubText.Foreground = (Brush)owner.FindResource("MutedBrush");
                    owner.BannerSubText.Text = "DayZ closed before join finished.";
                    if (owner.IsDeskTab)
                    {
                        owner.FavDeskStatus.Text = "";
                        owner.UpdateFavouriteDesk();
                    }
                }
            }

            /// <summary>
            /// Unlike the closed-before-join handlers, this does not drain _appBusyDepth. It only
            /// ends the launch UI and asks the user to retry.
            /// </summary>
            internal void HandleNotStarted()
            {
                if (object.ReferenceEquals(owner._playWatchCts, cts))
                {
                    owner.EndPlayLaunchUi();
                    owner.BannerSubText.Foreground = (Brush)owner.FindResource("MutedBrush");
                    owner.BannerSubText.Text = "DayZ did not start — try Play again.";
                }
            }

            /// <summary>
            /// Same steps as HandleClosedEarly except the desk tab: FavDeskStatus and the favourite
            /// desk are left untouched.
            /// </summary>
            internal void HandleClosedBeforeJoin()
            {
                if (object.ReferenceEquals(owner._playWatchCts, cts))
                {
                    owner.EndPlayLaunchUi();
                    while (owner._appBusyDepth > 0)
                    {
                        owner.SetAppBusy(on: false);
                    }

                    owner.BannerSubText.Foreground = (Brush)owner.FindResource("MutedBrush");
                    owner.BannerSubText.Text = "DayZ closed before join finished.";
                }
            }

            /// <summary>
            /// Does not call EndPlayLaunchUi. It clears _playLaunchKey and stops the launch UI
            /// timer directly, clears busy state, then shows the playing banner and, on the desk
            /// tab, the "Playing on" status.
            /// </summary>
            internal void HandleJoined()
            {
                if (object.ReferenceEquals(owner._playWatchCts, cts))
                {
                    owner._playLaunchKey = null;
                    owner._playLaunchUiTimer?.Stop();
                    // With endBusyWhenDone true and depth 2, one call happens here and the loop
                    // below keeps calling until depth is 0. With the flag false and depth 0,
                    // neither runs.
                    if (endBusyWhenDone || owner._appBusyDepth > 0)
                    {
                        owner.SetAppBusy(on: false);
                    }

                    while (owner._appBusyDepth > 0)
                    {
                        owner.SetAppBusy(on: false);
                    }

                    owner.ShowPlayingBanner(serverLabel);
                    if (owner.IsDeskTab)
                    {
                        owner.FavDeskStatus.Text = "Playing on " + serverLabel;
                        owner.UpdateFavouriteDesk();
                    }
                }
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Per-window callback state for a launch. It reaches owner and cts through parent and uses
        /// firstWindow to run the one-time cleanup.
        /// </summary>
        private sealed class PlayWindowClosure
        {
            public bool firstWindow;

            public PlayWatchClosure parent = null!;

            public PlayWindowClosure()
            {
            }

            /// <summary>
            /// Checks currency itself, so it calls parent.ShowLoading directly. Only when
            /// firstWindow is set does it clear the launch key, stop the timer and drain busy depth
            /// to zero. The loading banner is shown every time while the launch is current.
            /// </summary>
            internal void HandleWindow()
            {
                if (object.ReferenceEquals(parent.owner._playWatchCts, parent.cts))
                {
                    if (firstWindow)
                    {
                        parent.owner._playLaunchKey = null;
                        parent.owner._playLaunchUiTimer?.Stop();
                        while (parent.owner._appBusyDepth > 0)
                        {
                            parent.owner.SetAppBusy(on: false);
                        }
                    }

                    parent.ShowLoading();
                }
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// State for a choice dialog. Each ChoiceButtonClosure writes the clicked label into chosen
        /// and closes dlg.
        /// </summary>
        private sealed class ChoiceDialogClosure
        {
            public string? defaultButton;

            public string[] buttons = null!;

            public string? chosen;

            public Window dlg = null!;

            public ChoiceDialogClosure()
            {
            }

            /// <summary>
            /// Returns defaultButton in its own casing when some button matches it, ignoring case.
            /// Otherwise it tries the fixed labels in the order Recycle Bin, No, Cancel, OK, Next
            /// and returns the literal label, not the button's casing. Otherwise it returns
            /// buttons[0]; an empty array throws IndexOutOfRangeException. For buttons
            /// {"Delete","no"} with no default, the result is "No".
            /// </summary>
            internal string PickDefaultButton()
            {
                if (!string.IsNullOrWhiteSpace(defaultButton) && buttons.Any((string b) => string.Equals(b, defaultButton, StringComparison.OrdinalIgnoreCase)))
                {
                    return defaultButton!;
                }

                if (buttons.Any((string b) => string.Equals(b, "Recycle Bin", StringComparison.OrdinalIgnoreCase)))
                {
                    return "Recycle Bin";
                }

                if (buttons.Any((string b) => string.Equals(b, "No", StringComparison.OrdinalIgnoreCase)))
                {
                    return "No";
                }

                if (buttons.Any((string b) => string.Equals(b, "Cancel", StringComparison.OrdinalIgnoreCase)))
                {
                    return "Cancel";
                }

                if (buttons.Any((string b) => string.Equals(b, "OK", StringComparison.OrdinalIgnoreCase)))
                {
                    return "OK";
                }

                if (buttons.Any((string b) => string.Equals(b, "Next", StringComparison.OrdinalIgnoreCase)))
                {
                    return "Next";
                }

                return buttons[0];
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        private sealed class ChoiceButtonClosure
        {
            public string label = null!;

            public bool isCancel;

            public ChoiceDialogClosure dialog = null!;

            public ChoiceButtonClosure()
            {
            }

            /// <summary>
            /// chosen always receives the label. DialogResult is false for the cancel button and
            /// true for every other button.
            /// </summary>
            internal void OnClick(object sender, RoutedEventArgs e)
            {
                dialog.chosen = label;
                dialog.dlg.DialogResult = !isCancel;
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// State for the stuck-pack flow: an id-to-name map, the owning window, and the pack key to
        /// match.
        /// </summary>
        private sealed class StuckBaitClosure
        {
            public Dictionary<ulong, string> names = null!;

            public MainWindow owner = null!;

            public string stickyKey = null!;

            public StuckBaitClosure()
            {
            }

            /// <summary>
            /// Skips a null map, zero ids and blank names, and trims the names it keeps. TryAdd
            /// keeps the first name seen for an id, so maps added earlier win over later ones.
            /// </summary>
            internal void AddNames(IReadOnlyDictionary<ulong, string>? map)
            {
                if (map != null)
                {
                    foreach (KeyValuePair<ulong, string> item in map)
                    {
                        if (item.Key > 0 && !string.IsNullOrWhiteSpace(item.Value))
                        {
                            names.TryAdd(item.Key, item.Value.Trim());
                        }
                    }
                }
            }

            /// <summary>
            /// resolved receives whatever info the lookup found, even if its list is unknown or
            /// empty. The return value is the resolved ids only when ModListKnown is set and the
            /// list is non-empty; otherwise the entry's non-empty CachedModIds; otherwise an empty
            /// array. So a caller can get a resolved ServerInfo together with cached ids.
            /// </summary>
            internal IReadOnlyList<ulong> ResolveModIds(ActiveServerEntry s, out ServerInfo? resolved)
            {
                ServerInfo? info = owner._service.ResolveModList(s);
                if (info == null)
                {
                    info = owner._service.Cache?.Resolve(s.Ip, s.Port);
                }

                resolved = info;
                if (resolved != null && resolved.ModListKnown)
                {
                    List<ulong> modIds = resolved.ModIds;
                    if (modIds != null && modIds.Count > 0)
                    {
                        return resolved!.ModIds;
                    }
                }

                List<ulong>? cachedModIds = s.CachedModIds;
                if (cachedModIds != null && cachedModIds.Count > 0)
                {
                    return s.CachedModIds;
                }

                return Array.Empty<ulong>();
            }

            /// <summary>
            /// Compares the snapshot Key to stickyKey, ignoring case.
            /// </summary>
            internal bool MatchesStickyKey(StuckPackSnapshot p)
            {
                return string.Equals(p.Key, stickyKey, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// State for the stuck-server picker dialog. It holds the two candidate lists, the controls
        /// it drives, and the results, pick (the button label) and chosen (the selected entry).
        /// </summary>
        private sealed class StuckServerPickClosure
        {
            public MainWindow owner = null!;

            public bool showLastJoined;

            public List<ActiveServerEntry> lastJoined = null!;

            public List<ActiveServerEntry> onLists = null!;

            public ListBox list = null!;

            public TextBlock emptyHint = null!;

            public ToggleButton chipLast = null!;

            public ToggleButton chipLists = null!;

            public string? pick;

            public ActiveServerEntry? chosen;

            public Window dlg = null!;

            public WrapPanel buttons = null!;

            public StuckServerPickClosure()
            {
            }

            /// <summary>
            /// Cheapest source first: the entry's CachedModIds. Next is ResolveModList, whose list
            /// counts only if ModListKnown is set. If that result is missing or unknown, the Cache
            /// lookup is still tried.
            /// </summary>
            internal bool HasRememberedPack(ActiveServerEntry s)
            {
                if ((s.CachedModIds?.Count ?? 0) > 0)
                {
                    return true;
                }

                ServerInfo? info = owner._service.ResolveModList(s);
                List<ulong> modIds;
                if (info != null && info.ModListKnown)
                {
                    modIds = info.ModIds;
                    if (modIds != null && modIds.Count > 0)
                    {
                        return true;
                    }
                }

                info = owner._service.Cache?.Resolve(s.Ip, s.Port);
                if (info != null && info.ModListKnown)
                {
                    modIds = info.ModIds;
                    if (modIds != null)
                    {
                        return modIds.Count > 0;
                    }
                }

                return false;
            }

            /// <summary>
            /// An entry qualifies only if IsRemoteServer accepts it and a pack is remembered; the
            /// recent-join check on the service is evaluated last.
            /// </summary>
            internal bool IsLastJoinedCandidate(ActiveServerEntry s)
            {
                if (IsRemoteServer(s) && HasRememberedPack(s))
                {
                    return owner._service.IsRecentJoin(s);
                }

                return false;
            }

            /// <summary>
            /// A remote, undismissed entry with a remembered pack always qualifies when active.
            /// When inactive, it qualifies only if HygieneService.LooksFavourited accepts it.
            /// </summary>
            internal bool IsOnListsCandidate(ActiveServerEntry s)
            {
                if (IsRemoteServer(s) && HasRememberedPack(s) && !s.ActiveDismissed)
                {
                    if (!s.IsActive)
                    {
                        return HygieneService.LooksFavourited(s);
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// The mod count comes from the first resolved ServerInfo's ModIds regardless of
            /// ModListKnown, else from CachedModIds, else 0. Names longer than 42 characters are
            /// cut to 39 plus an ellipsis, so a 50-character name shows as 40.
            /// </summary>
            internal StuckServerPickRow ToPickRow(ActiveServerEntry s)
            {
                ServerInfo? info = owner._service.ResolveModList(s) ?? owner._service.Cache?.Resolve(s.Ip, s.Port);
                int modCount;
                if (info != null)
                {
                    modCount = info.ModIds.Count;
                }
                else
                {
                    List<ulong>? cachedModIds = s.CachedModIds;
                    modCount = ((cachedModIds != null) ? cachedModIds.Count : 0);
                }

                string text = MainWindow.FriendlyName(s);
                if (text.Length > 42)
                {
                    text = string.Concat(text.AsSpan(0, 39), "…");
                }

                return new StuckServerPickRow(s, $"{text}  ·  {s.Ip}:{s.Port}  ·  {modCount} mods");
            }

            /// <summary>
            /// Rebuilds rows from whichever list showLastJoined selects, and preselects the first
            /// row, or -1 when there are none. The hint is shown only when there are no rows, with
            /// wording for the current mode.
            /// </summary>
            internal void RefreshList()
            {
                List<StuckServerPickRow> rows = (showLastJoined ? lastJoined : onLists).Select(ToPickRow).ToList();
                list.ItemsSource = rows;
                list.SelectedIndex = ((rows.Count > 0) ? 0 : (-1));
                if (rows.Count > 0)
                {
                    emptyHint.Visibility = Visibility.Collapsed;
                    return;
                }

                emptyHint.Visibility = Visibility.Visible;
                emptyHint.Text = (showLastJoined ? "No recent joins with a remembered pack. Try Active / Fav, or Nuclear…" : "Nothing on Active / Favourites with a remembered pack. Switch to Last joined for sticky landings you already removed.");
            }

            /// <summary>
            /// Refuses to switch to an empty source, returning before either chip or the list
            /// changes. Otherwise it sets both chips so exactly one is checked, then refreshes.
            /// </summary>
            internal void SelectChip(bool wantLast)
            {
                if (wantLast && lastJoined.Count == 0)
                {
                    return;
                }

                if (!wantLast && onLists.Count == 0)
                {
                    return;
                }

                showLastJoined = wantLast;
                chipLast.IsChecked = wantLast;
                chipLists.IsChecked = !wantLast;
                RefreshList();
            }

            internal void OnLastJoinedChecked(object sender, RoutedEventArgs e)
            {
                SelectChip(wantLast: true);
            }

            internal void OnListsChecked(object sender, RoutedEventArgs e)
            {
                SelectChip(wantLast: false);
            }

            /// <summary>
            /// Creates a dialog button wired to this state. Every click records the label. Only
            /// "Use this server" copies the selected row's Entry into chosen, and only if a row is
            /// selected. DialogResult follows !isCancel.
            /// </summary>
            internal void AddButton(string label, bool isCancel = false)
            {
                Button button = new Button
                {
                    Content = label,
                    MinWidth = 88,
                    Margin = new Thickness(8.0, 4.0, 0.0, 0.0),
                    Padding = new Thickness(12.0, 4.0, 12.0, 4.0)
                };
                button.IsCancel = isCancel;
                // Makes "Use this server" the button that Enter activates.
                button.IsDefault = string.Equals(label, "Use this server", StringComparison.OrdinalIgnoreCase);
                button.Click += delegate
                {
                    pick = label;
                    if (string.Equals(label, "Use this server", StringComparison.OrdinalIgnoreCase) && list.SelectedItem is StuckServerPickRow stuckServerPickRow)
                    {
                        chosen = stuckServerPickRow.Entry;
                    }

                    dlg.DialogResult = !isCancel;
                };
                buttons.Children.Add(button);
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Keeps dlg centred over owner. Each event handler simply re-runs the centring.
        /// </summary>
        private sealed class CenterDialogClosure
        {
            public Window dlg = null!;

            public Window owner = null!;

            public CenterDialogClosure()
            {
            }

            /// <summary>
            /// Skipped until both windows report a non-zero ActualWidth and ActualHeight, which
            /// stay 0 before layout. With owner Left 100 and width 1000 and a dialog 400 wide,
            /// dlg.Left becomes 100 + (1000 - 400) / 2 = 400.
            /// </summary>
            internal void CenterOnOwner()
            {
                if (dlg.ActualWidth > 0.0 && dlg.ActualHeight > 0.0 && owner.ActualWidth > 0.0 && owner.ActualHeight > 0.0)
                {
                    dlg.Left = owner.Left + (owner.ActualWidth - dlg.ActualWidth) / 2.0;
                    dlg.Top = owner.Top + (owner.ActualHeight - dlg.ActualHeight) / 2.0;
                }
            }

            internal void OnFirstEvent(object sender, EventArgs e)
            {
                CenterOnOwner();
            }

            internal void OnSecondEvent(object sender, EventArgs e)
            {
                CenterOnOwner();
            }

            /// <summary>
            /// Re-centres when the dialog's size changes, so it stays centred after its content
            /// resizes.
            /// </summary>
            internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
            {
                CenterOnOwner();
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// State for the connect dialog. chosen records "Connect" or "Cancel" alongside
        /// DialogResult.
        /// </summary>
        private sealed class ConnectDialogClosure
        {
            public string chosen = null!;

            public Window dlg = null!;

            public TextBox ipBox = null!;

            public ConnectDialogClosure()
            {
            }

            /// <summary>
            /// Shared by the Connect button and the Enter key, so both paths set the same chosen
            /// value and DialogResult.
            /// </summary>
            internal void Connect()
            {
                chosen = "Connect";
                dlg.DialogResult = true;
            }

            internal void OnConnectClick(object sender, RoutedEventArgs e)
            {
                Connect();
            }

            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                chosen = "Cancel";
                dlg.DialogResult = false;
            }

            /// <summary>
            /// Reacts only to Return. It marks the key handled so that no other handler processes
            /// it after this one.
            /// </summary>
            internal void OnKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Return)
                {
                    return;
                }

                e.Handled = true;
                Connect();
            }

            /// <summary>
            /// Gives the IP box both logical focus and keyboard focus once the dialog has loaded,
            /// so typing starts there.
            /// </summary>
            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                ipBox.Focus();
                Keyboard.Focus(ipBox);
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Set lookups by mod Id, for filtering rows as owned or played.
        /// </summary>
        private sealed class ModOwnershipClosure
        {
            public HashSet<ulong> ownedIds = null!;

            public HashSet<ulong> playedIds = null!;

            public ModOwnershipClosure()
            {
            }

            internal bool IsOwned(ModRow m)
            {
                return ownedIds.Contains(m.Id);
            }

            internal bool IsPlayed(ModRow m)
            {
                return playedIds.Contains(m.Id);
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        private sealed class SelectedEndpointsClosure
        {
            public HashSet<string> selectedIps = null!;

            public HashSet<EndpointKey> selectedEps = null!;

            public SelectedEndpointsClosure()
            {
            }

            internal bool IsOtherPortOnSelectedIp(ActiveServerEntry s)
            {
                if (s.IsActive && selectedIps.Contains(s.Ip))
                {
                    return !selectedEps.Contains(new EndpointKey(s.Ip, s.Port));
                }

                return false;
            }
        }
    }
}
namespace DayZHygiene.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// IsCleaned uses List.Contains, a linear scan over cleanedIds for each mod tested.
        /// </summary>
        private sealed class CleanedModsClosure
        {
            public List<ulong> cleanedIds = null!;

            public CleanedModsClosure()
            {
            }

            internal bool IsCleaned(DownloadWatchMod m)
            {
                return cleanedIds.Contains(m.Id);
            }
        }
    }
}
