namespace DayZHygiene.Core;

/// <summary>
/// Official / Community filter on a server's advertised version string. DayZ servers advertise
/// their hive in the tags that travel with the game version (for example
/// <c>battleye,privHive,1.26.159040</c>): <c>privHive</c> marks a community server, an
/// <c>official</c> tag the official hive. Same tag rule as <see cref="HygieneService.MatchesAudience"/>,
/// which can also look at the server's name.
/// </summary>
public static class VersionFilterMatcher
{
    /// <summary>
    /// All matches everything. Official needs the official tag without privHive; everything else,
    /// including an empty version (a server missing from the cache), counts as Community.
    /// </summary>
    public static bool MatchesAudience(string version, ServerAudienceFilter audience)
    {
        if (audience == ServerAudienceFilter.All)
            return true;

        version ??= "";
        var official = !version.Contains("privHive", StringComparison.OrdinalIgnoreCase)
                       && version.Contains("official", StringComparison.OrdinalIgnoreCase);
        return audience == ServerAudienceFilter.Official ? official : !official;
    }
}
