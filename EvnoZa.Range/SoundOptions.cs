/*
 * Names the sound folders and the default and fallback sound ids, and maps option ids to
 * descriptions. Describe turns an id into display text, and IsOptionId checks that an id has the
 * "name_NN" shape.
 */
using System.Collections.Generic;

namespace EvnoZa.Range;

public static class SoundOptions
{
    public const string Folder = "options";

    public const string WeaponsFolder = "weapons";

    public const string DefaultFire = "fire_01";

    public const string DefaultReload = "reload_01";

    public const string FallbackFire = "gunshot";

    public const string FallbackReload = "reload";

    /// <summary>
    /// Lookups ignore case, so "FIRE_01" finds the same label as "fire_01".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Labels =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["fire_01"] = "9mm pistol (Walther PPQ)",
            ["fire_02"] = ".45 pistol (Colt 1911)",
            ["fire_03"] = ".380 compact pistol (Bersa)",
            ["fire_04"] = "AR-15 5.56 carbine",
            ["fire_05"] = "AK 7.62x39 rifle",
            ["fire_06"] = "Suppressed 9mm pistol (PPQ)",
            ["fire_07"] = "9mm SMG (Carl Gustav M45)",
            ["fire_08"] = "12 ga pump shotgun (Benelli Nova)",
            ["fire_09"] = "PPSh SMG 7.62x25",
            ["fire_10"] = ".38 revolver (S&W 642)",
            ["reload_01"] = "Pistol mag swap + slide release (PPQ)",
            ["reload_02"] = "Rifle mag swap + charging handle (AR-15)",
            ["reload_03"] = "AK mag rock-in + bolt pull (AK-47)",
            ["reload_04"] = "Shotgun shells + pump (Benelli Nova)",
            ["reload_05"] = "Revolver reload (S&W 642)"
        };

    public static string Describe(string id)
    {
        // Returns an empty string for null or blank input, so prefix[0] below always has a
        // character to read.
        if (string.IsNullOrWhiteSpace(id)) return "";

        var underscore = id.LastIndexOf('_');
        // "fire_01" splits at index 4 into "fire" and "01", giving "Fire 01".
        string prefix = underscore > 0 ? id[..underscore] : id;
        string suffix = underscore > 0 ? id[(underscore + 1)..] : "";

        string pretty = char.ToUpperInvariant(prefix[0]) + prefix[1..] + " " + suffix;
        // With no underscore, as in "gunshot", or a leading one, as in "_x", the id is shown
        // unchanged.
        if (underscore <= 0)
        {
            pretty = prefix;
        }

        // Known ids get their label appended after a dash, e.g. "Fire 01 — " plus its label.
        return Labels.TryGetValue(id, out string? label) ? $"{pretty} — {label}" : pretty;
    }

    // Option ids end in a two-digit number after the last underscore.
    public static bool IsOptionId(string id)
    {
        int underscore = id.LastIndexOf('_');
        // Rejects ids with no underscore, an underscore at the start, or one at the end.
        if (underscore <= 0 || underscore >= id.Length - 1) return false;

        return int.TryParse(id[(underscore + 1)..], out _) && id[(underscore + 1)..].Length == 2;
    }
}
