namespace DayZHygiene.Core;

/// <summary>
/// One server row: its endpoint, where it was found, and the pack cached for it. Readers create it
/// with an initializer; the app and the service update it in place.
/// </summary>
public sealed partial class ActiveServerEntry
{
    public string Ip { get; set; } = "";
    /// <summary>The port as the source gave it (game port for launcher lists).</summary>
    public int Port { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    /// <summary>Where the row came from, e.g. "dzsa-latestjoined", "bohemia-favourites", "direct-connect".</summary>
    public string Source { get; set; } = "";
    public DateTimeOffset? LastJoined { get; set; }

    /// <summary>The join time rows are sorted and shown by: the last join any source recorded.</summary>
    public DateTimeOffset? EffectiveJoined => LastJoined;

    public bool IsFavorite { get; set; }
    public bool IsMine { get; set; }
    public bool ActiveDismissed { get; set; }

    // The tab filters the app reads, worked out from the row's own flags.
    /// <summary>Who listed the row (compared with HygieneService.FromManager): the working list is the service's.</summary>
    public string From => HygieneService.FromManager;
    /// <summary>Keep state (compared with HygieneService.KeepStateNormal): owner servers are kept always.</summary>
    public string Keep => IsMine ? HygieneService.KeepStateAlways : HygieneService.KeepStateNormal;
    /// <summary>Shown on the Active tab.</summary>
    public bool Manageable => IsActive && !ActiveDismissed;
    /// <summary>Shown on the Mine tab.</summary>
    public bool Owner => IsMine;
    /// <summary>Shown on the history tab.</summary>
    public bool History => LastJoined != null;

    public List<ulong>? CachedModIds { get; set; }
    public Dictionary<ulong, string>? CachedModNames { get; set; }
    public bool CachedModListTruncated { get; set; }
    /// <summary>Mods the server no longer lists but that were in its cached pack.</summary>
    public List<ulong>? DroppedModIds { get; set; }
}
