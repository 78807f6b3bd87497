using System.Text.Json;

namespace DayZHygiene.Core;

/// <summary>Single DayZ tip.</summary>
public sealed class DayZTip
{
    /// <summary>Gameplay hint or community quote.</summary>
    public string Text { get; init; } = "";

    /// <summary>Optional attribution for quotes; null for plain hints.</summary>
    public string? By { get; init; }
}

/// <summary>
/// Loads tips from <c>data/dayz-tips.json</c> (or a caller-supplied path).
/// Falls back to a small built-in pool when the file is missing or malformed.
/// </summary>
public static class DayZTipLoader
{
    /// <summary>Built-in pool used when no JSON file is available.</summary>
    public static IReadOnlyList<DayZTip> BuiltInFallback { get; } =
    [
        new DayZTip { Text = "Take shoes off indoors for near-silent footsteps when clearing buildings." },
        new DayZTip { Text = "Hold reload for several seconds to clear most firearm jams without opening inventory." },
        new DayZTip { Text = "Stand in shallow water when wolves swarm — melee them while they cannot damage you." },
        new DayZTip { Text = "Armbands are crafted loot. Finding one on the ground means recent player traffic." }
    ];

    /// <summary>
    /// Load tips from JSON. Pass an explicit path for tests; default uses
    /// <see cref="FindDefaultPath"/>.
    /// </summary>
    public static IReadOnlyList<DayZTip> Load(string tipsJsonPath = null)
    {
        // An explicit path wins; with no file found the built-in pool is returned.
        string path = tipsJsonPath ?? FindDefaultPath();
        if (path == null || !File.Exists(path))
            return BuiltInFallback;

        try
        {
            string json = File.ReadAllText(path);
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("tips", out JsonElement arr)
                || arr.ValueKind != JsonValueKind.Array)
                return BuiltInFallback;

            var list = new List<DayZTip>();
            foreach (JsonElement el in arr.EnumerateArray())
            {
                // Bare strings in the array are accepted as tips with no attribution.
                if (el.ValueKind == JsonValueKind.String)
                {
                    string legacy = el.GetString();
                    if (!string.IsNullOrWhiteSpace(legacy))
                        list.Add(new DayZTip { Text = legacy.Trim() });
                    continue;
                }

                if (el.ValueKind != JsonValueKind.Object)
                    continue;

                // A missing, blank or whitespace text skips the entry; a non-string text throws
                // and drops the whole file to the fallback.
                string txt = el.TryGetProperty("text", out JsonElement tx) ? tx.GetString() : null;
                if (string.IsNullOrWhiteSpace(txt))
                    continue;

                string by = null;
                if (el.TryGetProperty("by", out JsonElement bv) && bv.ValueKind == JsonValueKind.String)
                    by = bv.GetString();
                // Blank attribution is stored as null so callers can test By for null only.
                if (string.IsNullOrWhiteSpace(by))
                    by = null;

                list.Add(new DayZTip { Text = txt.Trim(), By = by });
            }

            // A file whose entries all fail is treated like a missing file.
            return list.Count > 0 ? list : BuiltInFallback;
        }
        catch
        {
            return BuiltInFallback;
        }
    }

    /// <summary>
    /// Locate <c>dayz-tips.json</c> next to the app, walking up from
    /// <see cref="AppContext.BaseDirectory"/> and falling back to the dev root.
    /// </summary>
    public static string FindDefaultPath()
    {
        string fromBase = Path.Combine(AppContext.BaseDirectory, "data", "dayz-tips.json");
        if (File.Exists(fromBase))
            return fromBase;

        // Five levels up from the output folder reaches the project root when run from a build
        // tree.
        string up = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "data", "dayz-tips.json"));
        if (File.Exists(up))
            return up;

        string devRoot = Path.Combine(@"D:\Game projects\Dayz\DayZHygiene", "data", "dayz-tips.json");
        return File.Exists(devRoot) ? devRoot : null;
    }
}
