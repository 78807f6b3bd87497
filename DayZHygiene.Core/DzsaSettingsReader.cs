/*
 * Reads a launcher settings JSON file for the game path, the recently joined servers and the
 * favourites. Each method parses the file on its own call. When its property is missing, a method
 * returns an empty list, or null for the path.
 */
using System.Text.Json;

namespace DayZHygiene.Core;

/// <summary>
/// Recency / active-session hints from the DZSA Launcher's settings.json.
/// </summary>
public static class DzsaSettingsReader
{
    public static string? TryReadDayZPath(string settingsPath)
    {
        // Returns null when the key is absent; GetString also returns null when the value is JSON
        // null.
        using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
        if (doc.RootElement.TryGetProperty("dayzpath", out var p))
        {
            return p.GetString();
        }

        return null;
    }

    /// <summary>Entries in the order stored under <c>latestjoined</c>.</summary>
    public static List<ActiveServerEntry> ReadLatestJoined(string settingsPath)
    {
        var list = new List<ActiveServerEntry>();
        using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
        // A missing or non-array property yields an empty list, not an error.
        if (!doc.RootElement.TryGetProperty("latestjoined", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (var row in arr.EnumerateArray())
        {
            if (!row.TryGetProperty("endpoint", out var ep))
            {
                continue;
            }

            var ip = ep.TryGetProperty("ip", out var ipEl) ? ipEl.GetString() : null;
            var port = ep.TryGetProperty("port", out var portEl) ? portEl.GetInt32() : 0;
            // Rows need an ip and a positive port under endpoint; other rows are skipped.
            if (string.IsNullOrWhiteSpace(ip) || port <= 0)
            {
                continue;
            }

            // LastJoined stays null unless joined is a string that parses as a date and time.
            DateTimeOffset? joined = null;
            if (row.TryGetProperty("joined", out var joinedEl) && joinedEl.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(joinedEl.GetString(), out var jt))
            {
                joined = jt;
            }

            // Name is set to "ip:port" since these rows carry no server name, and the rows are
            // marked inactive.
            list.Add(new ActiveServerEntry
            {
                Ip = ip!,
                Port = port,
                Name = $"{ip}:{port}",
                IsActive = false,
                Source = "dzsa-latestjoined",
                LastJoined = joined,
            });
        }

        return list;
    }

    public static List<ActiveServerEntry> ReadFavouritesJson(string settingsPath, bool markActive)
    {
        var list = new List<ActiveServerEntry>();
        using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
        if (!doc.RootElement.TryGetProperty("favourites", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (var row in arr.EnumerateArray())
        {
            // Unlike latestjoined rows, ip and port sit directly on each favourites row. The
            // caller decides through markActive whether these rows count as active.
            var ip = row.TryGetProperty("ip", out var ipEl) ? ipEl.GetString() : null;
            var port = row.TryGetProperty("port", out var portEl) ? portEl.GetInt32() : 0;
            if (string.IsNullOrWhiteSpace(ip) || port <= 0)
            {
                continue;
            }

            list.Add(new ActiveServerEntry
            {
                Ip = ip!,
                Port = port,
                Name = $"{ip}:{port}",
                IsActive = markActive,
                Source = "dzsa-favourites-json",
            });
        }

        return list;
    }
}
