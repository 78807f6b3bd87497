namespace DayZHygiene.Core;

/// <summary>
/// Official / Community filter on a server's advertised version string. DayZ servers advertise
/// their hive in the comma-separated tags that travel with the game version (for example
/// <c>battleye,privHive,1.26.159040</c>): <c>privHive</c> marks a community server, an
/// <c>officialHive</c> or <c>official</c> tag an official one.
/// </summary>
public static class VersionFilterMatcher
{
    /// <summary>
    /// All matches everything. A string that carries neither tag (or is empty because the server is
    /// not in the cache) says nothing about the hive, so it matches neither Official nor Community.
    /// </summary>
    public static bool MatchesAudience(string version, ServerAudienceFilter audience)
    {
        if (audience == ServerAudienceFilter.All)
            return true;

        var tags = (version ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool community = tags.Any(t => t.Equals("privHive", StringComparison.OrdinalIgnoreCase));
        bool official = !community && tags.Any(t =>
            t.Equals("officialHive", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("official", StringComparison.OrdinalIgnoreCase));

        return audience == ServerAudienceFilter.Official ? official : community;
    }
}
