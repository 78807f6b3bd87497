/*
 * Plain data types: an init-only catalog entry pairing a Workshop id with a role and tip, and a
 * mutable profile holding map choice, mod and launch id lists, optional server and export links.
 */
namespace DayZHygiene.Core;

public sealed class DevBuilderCatalogEntry
{
    public string Name { get; init; } = "";
    public ulong Id { get; init; }
    public DevBuilderModRole Role { get; init; }
    public string Tip { get; init; } = "";
}

public sealed class DevBuilderProfile
{
    /// <summary>
    /// Each new profile gets a fresh GUID written as 32 hex digits with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New profile";
    public string MapVanillaKey { get; set; } = "ChernarusPlus";
    public ulong MapWorkshopId { get; set; }
    public List<ulong> ExtraModIds { get; set; } = [];
    public List<ulong> ExtraLaunchIds { get; set; } = [];
    public List<ulong> RecommendedEnabled { get; set; } = [];
    public string? LinkedServerKey { get; set; }
    public string? ExportDestFolder { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
