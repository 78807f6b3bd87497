namespace DayZHygiene.Core;

/// <summary>One server from the public list cache. Endpoint carries the query port.</summary>
public sealed partial class ServerInfo
{
    public EndpointKey Endpoint { get; init; }
    public string Name { get; init; } = "";
    public string Map { get; init; } = "";
    public int? GamePort { get; init; }
    public int? Players { get; init; }
    public int? MaxPlayers { get; init; }
    public bool? PasswordProtected { get; init; }
    public string? Shard { get; init; }
    public string? Version { get; init; }
    public List<ulong> ModIds { get; init; } = new();
    public Dictionary<ulong, string> ModNames { get; init; } = new();
    /// <summary>True when the source listed mods at all (an empty list then means vanilla).</summary>
    public bool ModListKnown { get; init; }
    /// <summary>True when the mod list is known to be cut short (as DayzRulesQuery reports it).</summary>
    public bool ModListTruncated { get; init; }
    public string Source { get; init; } = "";
}
