using System.Text.Json.Serialization;

namespace DayZHygiene.Core;

/// <summary>
/// The card a server owner publishes for their server (shown in Find): texts and links, all
/// optional. <see cref="IsHygieneGift"/> marks a card Hygiene made from its curated map link
/// because the host has not written one.
/// </summary>
public sealed class ServerHostNote
{
    public string? Tagline { get; init; }
    public string? About { get; init; }
    public string? Rules { get; init; }
    public string? Discord { get; init; }
    public string? Website { get; init; }
    /// <summary>Link to a web map of the server's terrain.</summary>
    public string? Map { get; init; }

    [JsonIgnore]
    public bool IsHygieneGift { get; init; }

    private const string DemoIp = "203.0.113.15";
    private const string DemoSource = "hygiene-demo";

    /// <summary>The built-in card of the demo row, which stands for no real server.</summary>
    public static ServerHostNote DemoNote { get; } = new()
    {
        Tagline = "PvE cluster · friendly admins · restarts every 4 h",
        About = "This is what players see when a server owner publishes a card: a short pitch, the rules and links. Owners: see How-to on server-howto.example.",
        Rules = "1. No KOS at traders.\n2. Bases: max 2 per group.\n3. Be nice in side chat.",
        Discord = "https://server-howto.example/discord",
        Website = "https://server-howto.example/",
        Map = "https://server-howto.example/map/chernarusplus",
    };

    /// <summary>The Find tab's demo row (its documentation address or its source tag).</summary>
    public static bool IsDemoEntry(ActiveServerEntry e) =>
        string.Equals(e.Ip, DemoIp, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(e.Source, DemoSource, StringComparison.OrdinalIgnoreCase);

    /// <summary>A search for "demo" (or the demo row's address) brings up the demo card.</summary>
    public static bool IsDemoSearch(string q)
    {
        var t = (q ?? "").Trim();
        return t.Equals("demo", StringComparison.OrdinalIgnoreCase) ||
               t.Equals("hygiene demo", StringComparison.OrdinalIgnoreCase) ||
               t.Equals(DemoIp, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Blank texts and links become null, so a section or link button only shows with content.</summary>
    internal ServerHostNote? Normalized()
    {
        static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        var n = new ServerHostNote
        {
            Tagline = N(Tagline),
            About = N(About),
            Rules = N(Rules),
            Discord = N(Discord),
            Website = N(Website),
            Map = N(Map),
            IsHygieneGift = IsHygieneGift,
        };
        return (n.Tagline ?? n.About ?? n.Rules ?? n.Discord ?? n.Website ?? n.Map) is null ? null : n;
    }
}

/// <summary>
/// Map links Hygiene curates for servers whose host has written no card yet; they come with the
/// notes index (<see cref="ServerHostNoteService.ListKnownNoteIpsAsync"/>).
/// </summary>
public static class HostNoteCurated
{
    private static readonly Dictionary<string, string> Maps = new(StringComparer.OrdinalIgnoreCase);

    internal static void Replace(IReadOnlyDictionary<string, string>? maps)
    {
        lock (Maps)
        {
            Maps.Clear();
            if (maps == null) return;
            foreach (var (ip, url) in maps)
                if (!string.IsNullOrWhiteSpace(ip) && !string.IsNullOrWhiteSpace(url))
                    Maps[ip.Trim()] = url.Trim();
        }
    }

    internal static bool Has(string ip)
    {
        lock (Maps) return Maps.ContainsKey(ip);
    }

    /// <summary>
    /// The host's own card wins; a card without a map link gets the curated one. With no card, a
    /// curated link becomes a gift card holding just the map; with neither, null.
    /// </summary>
    public static ServerHostNote? Merge(string? ip, ServerHostNote? note)
    {
        string? map = null;
        if (!string.IsNullOrWhiteSpace(ip))
            lock (Maps) Maps.TryGetValue(ip.Trim(), out map);

        if (note != null)
            return note.Map != null || map == null
                ? note
                : new ServerHostNote
                {
                    Tagline = note.Tagline, About = note.About, Rules = note.Rules,
                    Discord = note.Discord, Website = note.Website, Map = map,
                };

        return map == null ? null : new ServerHostNote { Map = map, IsHygieneGift = true };
    }
}
