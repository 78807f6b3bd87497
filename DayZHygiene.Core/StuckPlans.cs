namespace DayZHygiene.Core;

/// <summary>Result of <see cref="StuckSurgicalCleanup.Build"/>.</summary>
public sealed class StuckSurgicalPlan
{
    /// <summary>
    /// Sticky defaults to a new entry, and every list and map starts empty rather than null.
    /// </summary>
    public ActiveServerEntry Sticky { get; init; } = new();
    public List<ulong> PackIds { get; init; } = new();
    public List<ulong> UniqueIds { get; init; } = new();
    public List<ulong> SuspiciousIds { get; init; } = new();
    public List<ulong> SurgicalIds { get; init; } = new();
    public Dictionary<ulong, string> Names { get; init; } = new();
}

/// <summary>Result of <see cref="StuckSurgicalCleanup.BuildUnstuck"/>.</summary>
public sealed class StuckBaitUnstuckPlan
{
    /// <summary>
    /// Sticky and every list and map start non-null, as in StuckSurgicalPlan; UsedJoinFallback
    /// defaults to false.
    /// </summary>
    public ActiveServerEntry Sticky { get; init; } = new();
    public List<ulong> RedirectIds { get; init; } = new();
    public List<ulong> OpenerUniqueIds { get; init; } = new();
    public List<ulong> StickyUniqueIds { get; init; } = new();
    public List<ulong> StickyPackIds { get; init; } = new();
    public List<ulong> AllUnsubIds { get; init; } = new();
    public List<string> OpenerLabels { get; init; } = new();
    public bool UsedJoinFallback { get; init; }
    public Dictionary<ulong, string> Names { get; init; } = new();
    public Dictionary<ulong, string> IdReasons { get; init; } = new();
}

/// <summary>One recently played pack handed to <see cref="StuckSurgicalCleanup.BuildUnstuck"/>.</summary>
public sealed class StuckPackSnapshot
{
    /// <summary>"ip:port", compared case-insensitively.</summary>
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public bool IsSticky { get; init; }
    public bool RecentHygienePlay { get; init; }
    public DateTimeOffset? Joined { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<ulong> ModIds { get; init; } = Array.Empty<ulong>();
}
