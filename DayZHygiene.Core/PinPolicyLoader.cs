/*
 * Builds the rules that mark a workshop mod as pinned and answers whether a given mod matches
 * them. LoadDefaults starts from built-in workshop ids, name patterns and protected paths, then
 * lets an optional JSON file replace any of the three lists. IsPinned checks a mod against the
 * result.
 */
using System.Text.Json;

namespace DayZHygiene.Core;

public static class PinPolicyLoader
{
    public static PinPolicy LoadDefaults(string? pinsJsonPath = null)
    {
        var policy = new PinPolicy
        {
            WorkshopIds = new HashSet<ulong> { 1559212036, 1582756848, 1828439124 },
            NamePatterns = new List<string>
            {
                "HexMarkets",
                "HexMiner",
                "@HexMarkets",
                "@HexMiner",
                "CF",
                "Community Framework",
                "@CF",
                "ZomBerry",
                "@ZomBerry",
                "VPPAdminTools",
                "@VPPAdminTools",
                "DayZ Editor Loader",
                "Editor Loader",
            },
            ProtectedPaths = new List<string> { @"D:\Game projects\Dayz\HexMarket" },
        };

        // A null or missing path leaves the built-in defaults unchanged.
        if (pinsJsonPath is null || !File.Exists(pinsJsonPath))
        {
            return policy;
        }

        using var doc = JsonDocument.Parse(File.ReadAllText(pinsJsonPath));
        // Each list present as an array replaces its default entirely, so an empty array clears
        // it. Numeric ids that do not fit an unsigned 64-bit integer are skipped, and blank
        // strings are dropped from the name and path lists.
        if (doc.RootElement.TryGetProperty("workshopIds", out var ids) && ids.ValueKind == JsonValueKind.Array)
        {
            policy.WorkshopIds.Clear();
            foreach (var id in ids.EnumerateArray())
            {
                if (id.TryGetUInt64(out var v))
                {
                    policy.WorkshopIds.Add(v);
                }
            }
        }

        if (doc.RootElement.TryGetProperty("namePatterns", out var names) && names.ValueKind == JsonValueKind.Array)
        {
            policy.NamePatterns = names.EnumerateArray()
                .Select(x => x.GetString())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .ToList();
        }

        if (doc.RootElement.TryGetProperty("protectedPaths", out var paths) && paths.ValueKind == JsonValueKind.Array)
        {
            policy.ProtectedPaths = paths.EnumerateArray()
                .Select(x => x.GetString())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .ToList();
        }

        return policy;
    }

    public static bool IsPinned(PinPolicy policy, ulong id, string name, string folderPath)
    {
        if (policy.WorkshopIds.Contains(id))
        {
            return true;
        }

        foreach (var pattern in policy.NamePatterns)
        {
            if (name.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        foreach (var ppath in policy.ProtectedPaths)
        {
            if (folderPath.StartsWith(ppath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
