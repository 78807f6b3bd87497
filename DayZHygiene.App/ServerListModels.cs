/*
 * View models for a WPF server list and a Downloads page. ServerRow wraps an ActiveServerEntry
 * with its pack presence, disk score and live A2S values (players, ping, map, online state). It
 * turns these into strings, visibilities, brushes and layout values for binding, and its Set
 * methods raise PropertyChanged for the bound properties that depend on the changed field.
 * MarkAsCluster turns a row into a header that owns member rows, and SetClusterPlacement makes
 * members share one frame through their margins, borders and corners. DownloadJob links a tracker
 * to a DownloadSectionVm, whose Rows wrap DownloadWatchMod objects and re-read them when Refresh
 * is called; brushes are looked up by key in Application.Current.Resources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public sealed partial class ServerRow : INotifyPropertyChanged
{
    /// <summary>
    /// Only RowBrush reads the presence, and only when the row was built with colorByPack.
    /// </summary>
    private readonly PackPresence _presence;
    private readonly ServerDiskScore? _score;
    private readonly bool _colorByPack;
    private readonly bool _showJoinedAt;
    private readonly bool _showPackStatus;
    private readonly bool _findPlain;
    private string? _map;
    private string? _trustCue;
    private int? _players;
    private int? _maxPlayers;
    private int? _pingMs;
    /// <summary>
    /// Three states: null means not yet known, false means the A2S ping failed (Offline chip, ping
    /// hidden), true means it answered.
    /// </summary>
    private bool? _liveOnline;
    private bool _hasHostNote;
    /// <summary>
    /// A non-null override lets StatusVisible show the status line even when pack status is off.
    /// </summary>
    private readonly string? _statusOverride;
    /// <summary>
    /// When set, RowContentMinHeight reserves an extra 18 units so rows with and without a status
    /// line line up.
    /// </summary>
    private readonly bool _uniformStatusSlot;
    /// <summary>
    /// When non-null, this replaces the entry name in TitleLine; MarkAsCluster and
    /// SetClusterChildTitle set it.
    /// </summary>
    private string? _titleOverride;
    private string? _metaTrailOverride;

    public ActiveServerEntry Entry { get; }

    /// <summary>
    /// Filled only by MarkAsCluster; stays empty for ordinary rows.
    /// </summary>
    public List<ServerRow> ClusterMembers { get; } = new();

    public ServerRow(
        ActiveServerEntry entry,
        PackPresence presence,
        ServerDiskScore? score,
        bool colorByPack = false,
        bool showJoinedAt = false,
        bool showPackStatus = false,
        int? players = null,
        int? maxPlayers = null,
        int? pingMs = null,
        string? map = null,
        bool findPlain = false,
        bool? liveOnline = null,
        double titleFontSize = 13,
        string? statusOverride = null,
        bool uniformStatusSlot = false)
    {
        Entry = entry;
        _presence = presence;
        _score = score;
        _colorByPack = colorByPack;
        _showJoinedAt = showJoinedAt;
        TitleFontSize = titleFontSize;
        // Colouring by pack turns pack status on as well, so a coloured row can also show its
        // status line.
        _showPackStatus = showPackStatus || colorByPack;
        _uniformStatusSlot = uniformStatusSlot;
        _findPlain = findPlain;
        _map = map;
        _players = players;
        _maxPlayers = maxPlayers;
        _pingMs = pingMs;
        _liveOnline = liveOnline;
        _statusOverride = statusOverride;
    }

    /// <summary>Height of the title line for the current font size.</summary>
    public double TitleLineHeight => TitleFontSize + 8;

    /// <summary>Title line + meta line (+ optional status line).</summary>
    public double RowContentMinHeight =>
        TitleLineHeight + 18 + (_uniformStatusSlot ? 18 : 0);

    public bool IsClusterHeader { get; private set; }

    /// <summary>
    /// A cluster header is keyed by IP alone ("cluster:" plus the IP), while ordinary rows use
    /// "ip:port", so a header never collides with one of its members.
    /// </summary>
    public string Key =>
        IsClusterHeader ? "cluster:" + Entry.Ip : $"{Entry.Ip}:{Entry.Port}";

    public Visibility ClusterBadgeVisible =>
        IsClusterHeader ? Visibility.Visible : Visibility.Collapsed;

    public string ClusterChevron => _clusterExpanded ? "▲" : "▼";

    public string ClusterCountLabel =>
        IsClusterHeader ? $"{ClusterMembers.Count} servers" : "";


    public PackPresence Presence => _presence;

    public ServerDiskScore? Score => _score;

    public double TitleFontSize { get; }

    /// <summary>
    /// Only construction sets the fields read here, and this method raises no PropertyChanged, so
    /// bindings already attached do not refresh. Call it before the row is displayed. The expanded
    /// flag drives the chevron, the header's bottom margin and border, and its corners.
    /// </summary>
    public void MarkAsCluster(
        IReadOnlyList<ServerRow> members,
        string title,
        string metaTrail,
        bool expanded)
    {
        IsClusterHeader = true;
        _clusterExpanded = expanded;
        ClusterMembers.Clear();
        ClusterMembers.AddRange(members);
        _titleOverride = title;
        _metaTrailOverride = metaTrail;
    }

    /// <summary>Update a cluster member's title after a deferred live-name poll (no full list repaint).</summary>
    public void SetClusterChildTitle(string? title)
    {
        // A repeated title raises no event, so repeated live-name polls cause no redundant
        // rebinding.
        if (_titleOverride == title)
            return;
        _titleOverride = title;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TitleLine)));
    }

    /// <summary>Nested under a cluster header ("servers at this address").</summary>
    public bool IsClusterChild { get; private set; }

    /// <summary>Last child gets the group's bottom corners and sub-border.</summary>
    public bool IsClusterChildLast { get; private set; }

    private bool _clusterExpanded;

    /// <summary>
    /// Called for each member as the list is laid out: child marks a nested row, and last marks the
    /// row that closes the group's frame.
    /// </summary>
    public void SetClusterPlacement(bool child, bool last)
    {
        if (IsClusterChild == child && IsClusterChildLast == last)
            return;
        IsClusterChild = child;
        IsClusterChildLast = last;
        NotifyClusterFrame();
    }

    /// <summary>One connected folder: header + indented children (not separate cards).</summary>
    public Thickness RowMargin
    {
        get
        {
            // An expanded header has no bottom margin, so its first child touches it; a collapsed
            // header gets the normal 3-unit gap.
            if (IsClusterHeader)
                return new Thickness(0, 3, 0, _clusterExpanded ? 0 : 3);
            if (!IsClusterChild)
                return new Thickness(0, 3, 0, 3);
            // Children have no vertical gaps between them, and only the last one restores the
            // 3-unit bottom gap under the group.
            return new Thickness(0, 0, 0, IsClusterChildLast ? 3 : 0);
        }
    }

    public Thickness RowPadding =>
        IsClusterChild
            ? new Thickness(16, 6, 4, 6)
            : new Thickness(4, 6, 4, 6);

    public Thickness RowBorderThickness
    {
        get
        {
            // The border forms one frame: the expanded header draws top and sides, middle children
            // draw only sides, and the last child closes the bottom. Standalone rows have no
            // border.
            if (IsClusterHeader)
                return new Thickness(1, 1, 1, _clusterExpanded ? 0 : 1);
            if (IsClusterChildLast)
                return new Thickness(1, 0, 1, 1);
            if (!IsClusterChild)
                return new Thickness(0);
            return new Thickness(1, 0, 1, 0);
        }
    }

    public Brush RowBorderBrush =>
        IsClusterHeader || IsClusterChild
            ? (Brush)Application.Current.Resources["ClusterFrameBrush"]
            : Brushes.Transparent;

    public CornerRadius RowCorner
    {
        get
        {
            // Only the outer corners are rounded: the top of an expanded header and the bottom of
            // the last child. A collapsed header is rounded on all sides.
            if (IsClusterHeader)
                return _clusterExpanded
                    ? new CornerRadius(4, 4, 0, 0)
                    : new CornerRadius(4);
            if (IsClusterChildLast)
                return new CornerRadius(0, 0, 4, 4);
            if (!IsClusterChild)
                return new CornerRadius(3);
            return new CornerRadius(0);
        }
    }

    /// <summary>
    /// All five layout properties depend on IsClusterChild or IsClusterChildLast, so a placement
    /// change must notify each one.
    /// </summary>
    private void NotifyClusterFrame()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowMargin)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowPadding)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBorderThickness)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBorderBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowCorner)));
    }

    /// <summary>Tooltip with the full server name, game port and last played time (member names for a cluster).</summary>
    public string FullNameTooltip
    {
        get
        {
            // A header's tooltip lists one member per line and uses the member's ip:port key when
            // that member has no name.
            if (IsClusterHeader)
                return string.Join("\n", ClusterMembers.Select(m =>
                {
                    var n = m.Entry.Name?.Trim();
                    return string.IsNullOrWhiteSpace(n) ? m.Key : n;
                }));

            var raw = Entry.Name?.Trim() ?? "";
            // A blank name, or a name that is just "ip:port", is shown as "Unknown server".
            if (string.IsNullOrWhiteSpace(raw) || LooksLikeEndpoint(raw))
                raw = "Unknown server";
            var tip = $"{raw}\n:{Entry.Port}";
            if (Entry.EffectiveJoined is { } played)
                tip += $"\nPlayed {played:yyyy-MM-dd HH:mm}";
            return tip;
        }
    }

    /// <summary>Line 1: server name only (map moves to <see cref="MetaTrail"/>).</summary>
    public string TitleLine
    {
        get
        {
            var raw = Entry.Name?.Trim() ?? "";
            // The override wins even over a real entry name.
            if (_titleOverride != null)
                return _titleOverride;
            if (string.IsNullOrWhiteSpace(raw) || LooksLikeEndpoint(raw))
                raw = "Unknown server";
            return raw;
        }
    }

    public string MetaLead
    {
        get
        {
            // Empty unless joined times are enabled and the entry has one; otherwise it gives
            // something like "3h ago · ".
            if (!_showJoinedAt || Entry.EffectiveJoined is not { } j)
                return "";
            return FormatJoined(j) + " · ";
        }
    }

    public string IpText => Entry.Ip;

    /// <summary>Empty for pack clusters, which show several DayZ ports.</summary>
    public string PortText =>
        !IsClusterHeader && Entry.Port is >= 1 and <= 65535
            ? Entry.Port.ToString()
            : "";

    public Visibility PortLinkVisible =>
        string.IsNullOrEmpty(PortText) ? Visibility.Collapsed : Visibility.Visible;

    public string MetaLine =>
        MetaLead + IpText + (string.IsNullOrEmpty(PortText) ? "" : ":" + PortText) + MetaTrail + LanBesideLocalhost;

    /// <summary>Also show this PC's LAN address beside loopback rows so it matches what others see.</summary>
    private string LanBesideLocalhost
    {
        get
        {
            if (IsClusterHeader ||
                !Entry.Ip.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                LocalLanAddress() is not { } lan)
                return "";
            return Entry.Port is >= 1 and <= 65535
                ? $" · {lan}:{Entry.Port}"
                : $" · {lan}";
        }
    }

    /// <summary>
    /// Process-wide cache: null means not yet looked up, "" means looked up and nothing usable
    /// found, and anything else is the address. It is never refreshed once set.
    /// </summary>
    private static string? _lanAddress;

    private static string? LocalLanAddress()
    {
        if (_lanAddress is not null)
            return _lanAddress.Length == 0 ? null : _lanAddress;

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Takes the first IPv4 address on an interface that is up and not loopback,
                // skipping 169.254.x.x link-local addresses.
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    var ip = addr.Address.ToString();
                    if (ip.StartsWith("169.254.", StringComparison.Ordinal))
                        continue;
                    _lanAddress = ip;
                    return ip;
                }
            }
        }
        catch { /* ignore */ }

        // An empty string marks "no address" so the lookup runs only once.
        _lanAddress = "";
        return null;
    }

    /// <summary>Live player count from A2S (shown right of address with a players icon).</summary>
    public string PlayersGlance =>
        _players is { } p
            ? _maxPlayers is { } max and > 0 ? $"{p}/{max}" : $"{p}"
            : "";

    /// <summary>Live ping RTT (shown right of the player count with a ping icon).</summary>
    public string PingGlance =>
        _liveOnline != false && _pingMs is { } ms ? $"{ms} ms" : "";

    /// <summary>The A2S ping failed — drawn as an "Offline" chip (often just a firewall; still connectable when launching via DayZ).</summary>
    public Visibility OfflineChipVisible =>
        !IsClusterHeader && _liveOnline == false ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The ping value + its icon, shown only when there is a ping to display.</summary>
    public Visibility PingMsVisible =>
        string.IsNullOrEmpty(PingGlance) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The glance area appears for any non-header row that is offline or has players, a ping or a
    /// host note. For that reason SetHasHostNote also notifies this property.
    /// </summary>
    public Visibility LiveGlanceVisible =>
        !IsClusterHeader && (_liveOnline == false ||
        !string.IsNullOrEmpty(PlayersGlance) || !string.IsNullOrEmpty(PingGlance)
        || _hasHostNote)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>Latency tier for the ping value: good &lt;80ms, ok &lt;160ms, else bad.</summary>
    public Brush PingBrush
    {
        get
        {
            // With no ping the brush is muted. Otherwise the tier is strict: 79 ms is good, 80 ms
            // is ok, 159 ms is ok and 160 ms is bad.
            if (_pingMs is not { } ms)
                return (Brush)Application.Current.Resources["MutedBrush"];
            if (ms < 80) return (Brush)Application.Current.Resources["PingGoodBrush"];
            if (ms < 160) return (Brush)Application.Current.Resources["PingOkBrush"];
            return (Brush)Application.Current.Resources["PingBadBrush"];
        }
    }

    /// <summary>
    /// Ages under 45 s, including future times (negative age), give "just now". Under an hour,
    /// minutes are floored but at least 1, so 50 s gives "1m ago". Under a day, hours work the same
    /// way, so 90 min gives "1h ago". Beyond that, whole days are shown, so 36 h gives "1d ago".
    /// </summary>
    private static string FormatJoined(DateTimeOffset joined)
    {
        var age = DateTimeOffset.Now - joined;
        if (age.TotalSeconds < 45)
            return "just now";
        if (age.TotalMinutes < 60)
            return $"{Math.Max(1, (int)age.TotalMinutes)}m ago";
        if (age.TotalHours < 24)
            return $"{Math.Max(1, (int)age.TotalHours)}h ago";
        var days = (int)age.TotalDays;
        return days <= 1 ? "1d ago" : $"{days}d ago";
    }

    /// <summary>
    /// Visible only when StatusLine is non-empty and either pack status is on or an override was
    /// given.
    /// </summary>
    public Visibility StatusVisible =>
        StatusLine is { } line && !string.IsNullOrEmpty(line) && (_showPackStatus || _statusOverride != null)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>Live-browser accessors (read the backing fields, not the Saved-list setters).</summary>
    public int? LivePlayers => _players;
    public int? LivePingMs => _pingMs;

    /// <summary>Update the live A2S ping shown in the row (Browse servers, cascaded after discovery). Notifies just the glance bindings.</summary>
    public void SetPing(int? ms)
    {
        // Unlike SetMap or SetLiveOnline, this does not compare with the old value, so every call
        // raises the full set of glance notifications.
        _pingMs = ms;
        NotifyLiveGlance();
    }

    /// <summary>Update the live A2S player count shown in the row (Browse servers, cascaded).</summary>
    public void SetPlayers(int players, int maxPlayers)
    {
        _players = players;
        _maxPlayers = maxPlayers;
        NotifyLiveGlance();
    }

    /// <summary>Live A2S map — shown in the trailing area of line 2.</summary>
    public void SetMap(string? map)
    {
        // Whitespace and null both normalize to null and text is trimmed, so " Chernarus " and
        // "Chernarus" count as the same map and raise no event.
        var normalized = string.IsNullOrWhiteSpace(map) ? null : map.Trim();
        if (string.Equals(_map, normalized, StringComparison.Ordinal))
            return;
        _map = normalized;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MetaTrail)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MetaLine)));
    }

    /// <summary>Trust cue for the server — refreshes the trailing area of line 2.</summary>
    public void SetTrustCue(string? cue)
    {
        // Same normalization as SetMap, so a blank cue clears the trailing cue without an extra
        // event when it was already clear.
        var normalized = string.IsNullOrWhiteSpace(cue) ? null : cue.Trim();
        if (string.Equals(_trustCue, normalized, StringComparison.Ordinal))
            return;
        _trustCue = normalized;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MetaTrail)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MetaLine)));
    }

    /// <summary>
    /// Set online/offline; an offline row shows the "Offline" chip.
    /// </summary>
    public void SetLiveOnline(bool? online)
    {
        if (_liveOnline == online)
            return;
        _liveOnline = online;
        NotifyLiveGlance();
    }

    /// <summary>
    /// Raises an event for every property derived from players, ping or online state, including
    /// MetaLine and MetaTrail.
    /// </summary>
    private void NotifyLiveGlance()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MetaLine)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MetaTrail)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LivePlayers)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LivePingMs)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlayersGlance)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingGlance)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OfflineChipVisible)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingMsVisible)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LiveGlanceVisible)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingBrush)));
    }

    public bool HasHostNote => _hasHostNote;

    /// <summary>Compact icon shown when this row has a host note (detail pane shows full text).</summary>
    public Visibility HostNoteMarkVisible =>
        _hasHostNote ? Visibility.Visible : Visibility.Collapsed;

    public void SetHasHostNote(bool has)
    {
        // Besides the note properties, LiveGlanceVisible is notified because a host note alone can
        // make the glance area visible.
        if (_hasHostNote == has)
            return;
        _hasHostNote = has;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasHostNote)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HostNoteMarkVisible)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LiveGlanceVisible)));
    }

    public Brush TitleBrush => IsClusterHeader
        ? (Brush)Application.Current.Resources["ClusterTitleBrush"]
        : (Brush)Application.Current.Resources["TextBrush"];

    public Brush StatusBrush => IsClusterHeader
        ? (Brush)Application.Current.Resources["ClusterTitleBrush"]
        : (Brush)Application.Current.Resources["AccentBrush"];

    public Brush RowBrush
    {
        get
        {
            // Cluster headers always use the holder brush. Other rows are transparent unless
            // colour by pack is on, and then any presence besides Complete, Partial or CutOff
            // stays transparent.
            if (IsClusterHeader)
                return (Brush)Application.Current.Resources["ClusterHolderBrush"];
            if (!_colorByPack)
                return Brushes.Transparent;
            return _presence switch
            {
                PackPresence.Complete => (Brush)Application.Current.Resources["PackCompleteBrush"],
                PackPresence.Partial => (Brush)Application.Current.Resources["PackPartialBrush"],
                PackPresence.CutOff => (Brush)Application.Current.Resources["PackCutOffBrush"],
                _ => Brushes.Transparent
            };
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// True only for exactly one colon with an IP-parsable left side, so a hostname:port or a bare
    /// IPv6 address does not match. The right side is not checked.
    /// </summary>
    private static bool LooksLikeEndpoint(string n)
    {
        var parts = n.Split(':');
        return parts.Length == 2 && IPAddress.TryParse(parts[0], out _);
    }
}

/// <summary>One active section (join install or pack finalize) on the Downloads page.</summary>
internal sealed class DownloadJob
{
    public DownloadJobKind Kind { get; init; }

    /// <summary>
    /// Declared non-null but defaulted with null!, so whoever creates a job must set it in the
    /// initializer.
    /// </summary>
    public ModDownloadTracker Tracker { get; init; } = null!;

    /// <summary>Join-install: launch once every mod is staged.</summary>
    public bool JoinWhenDone { get; set; }

    /// <summary>Join port when <see cref="JoinWhenDone"/> applies.</summary>
    public int JoinPort { get; set; }

    /// <summary>One-shot guard: server install finishing / pack workshop poll starts once.</summary>
    public bool CompletionStarted { get; set; }

    /// <summary>
    /// True while the install is actively downloading in Steam (queue pre-fetch or
    /// card install running). Keeps the section's queue open instead of folding when
    /// the last mod is queued. Cleared on pause or once the tracker completes.
    /// </summary>
    public bool HoldForJoin { get; set; }

    /// <summary>
    /// Like Tracker, this must be supplied at creation despite its non-null type.
    /// </summary>
    public DownloadSectionVm Section { get; init; } = null!;
}

/// <summary>A Downloads-page section card with its own heading, summary, and mod rows.</summary>
public sealed class DownloadSectionVm : INotifyPropertyChanged
{
    private string _heading = "";
    private string _summary = "";

    /// <summary>
    /// Observable, so adding or removing rows updates the bound list without resetting the section.
    /// </summary>
    public ObservableCollection<DownloadModRow> Rows { get; } = new();

    public string Heading
    {
        get => _heading;
        set
        {
            // Equal values are ignored, so reassigning the same heading raises no event.
            if (_heading == value) return;
            _heading = value;
            PropertyChanged?.Invoke(this, new(nameof(Heading)));
        }
    }

    public string Summary
    {
        get => _summary;
        set
        {
            if (_summary == value) return;
            _summary = value;
            PropertyChanged?.Invoke(this, new(nameof(Summary)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class DownloadModRow : INotifyPropertyChanged
{
    private readonly DownloadWatchMod _status;

    /// <summary>
    /// Keeps a reference to the status object rather than copying its fields, so getters always
    /// read its current state.
    /// </summary>
    public DownloadModRow(DownloadWatchMod status) => _status = status;

    public string Name => _status.Name;
    public string Id => _status.Id.ToString();
    public string StageLabel => _status.StageLabel;
    public string FoundIn => _status.FoundIn ?? "—";

    /// <summary>
    /// Uses binary units. 1.5 × 1024³ bytes gives "1.50 GB", 500 × 1024² bytes gives "500.0 MB",
    /// and zero or negative sizes give "—".
    /// </summary>
    public string SizeLabel => _status.Bytes > 0
        ? _status.Bytes >= 1024L * 1024 * 1024
            ? $"{_status.Bytes / (1024.0 * 1024 * 1024):0.00} GB"
            : $"{_status.Bytes / (1024.0 * 1024):0.0} MB"
        : "—";

    /// <summary>
    /// Re-notifies only the fields that change while downloading; Name and Id are not re-notified.
    /// </summary>
    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new(nameof(StageLabel)));
        PropertyChanged?.Invoke(this, new(nameof(SizeLabel)));
        PropertyChanged?.Invoke(this, new(nameof(FoundIn)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
