namespace DayZHygiene.Core;

/// <summary>The working server list the service keeps (favourites, joins, owner servers).</summary>
public sealed class ActiveServerState
{
    public List<ActiveServerEntry> Servers { get; set; } = new();
}

/// <summary>
/// Where the game, the Workshop and the launchers' files were found. A null path was not found;
/// <see cref="Warnings"/> says why.
/// </summary>
public sealed class HygienePaths
{
    public string? DayZClient { get; init; }
    /// <summary><c>…\steamapps\workshop\content\221100</c>.</summary>
    public string? WorkshopContent { get; init; }
    /// <summary>The client's <c>!Workshop</c> folder of junctions into the Workshop content.</summary>
    public string? WorkshopJunctions { get; init; }
    /// <summary>The DZSA launcher's folder (settings.json, its copy of dayz-servers.json).</summary>
    public string? DzsaDocuments { get; init; }
    /// <summary>The vanilla launcher's <c>DayZ_Favourites.xml</c>.</summary>
    public string? BohemiaFavourites { get; init; }
    public List<string> Warnings { get; init; } = new();
}

/// <summary>Result of adding or removing favourites in Hygiene and both launchers' files.</summary>
public sealed class FavouriteOpResult
{
    /// <summary>False when a launcher file could not be written; Hygiene's own list is updated anyway.</summary>
    public bool Ok { get; init; } = true;
    public string? Error { get; init; }
    public int Added { get; init; }
    /// <summary>Entries that were already favourites.</summary>
    public int Skipped { get; init; }
    public int DzsaRemoved { get; init; }
    public int BohemiaRemoved { get; init; }
}

/// <summary>How much of a server's mod list is on disk.</summary>
public sealed class ServerDiskScore
{
    /// <summary>Overlap / Total; 0 when the list is empty or unknown.</summary>
    public double Fraction { get; init; }
    public int Overlap { get; init; }
    public int Total { get; init; }
    public bool ModListKnown { get; init; }
}

/// <summary>
/// A mod's role in the current server selection. None is 0, the default for a row outside it.
/// </summary>
public enum SelectionRole
{
    None = 0,
    UniqueToSelection,
    SharedWithOtherActive,
    PinnedEssential,
    Excluded,
}
