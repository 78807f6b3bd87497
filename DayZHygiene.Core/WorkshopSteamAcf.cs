/*
 * Reads Steam's Workshop ACF file for the app to learn, per Workshop item, the installed and
 * latest manifest, the size and the last update time. FindAcfPath climbs from the content folder
 * to the file; ReadItems pulls out each numeric-keyed block with regexes and merges blocks that
 * repeat an ID; IsStale runs ReadItems for a single lookup. A missing path or a read error yields
 * null or an empty dictionary, not an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DayZHygiene.Core
{
    /// <summary>
    /// Reads Steam's appworkshop_221100.acf for manifest + size.
    /// A manifest that differs from the latest one means an update is still pending.
    /// </summary>
    public static class WorkshopSteamAcf
    {
        /// <summary>
        /// IsStale is true only when both manifests are present and differ.
        /// </summary>
        public readonly record struct ItemState(
            ulong Id,
            string? Manifest,
            string? LatestManifest,
            long? SizeBytes,
            bool IsStale,
            DateTime? UpdatedUtc);

        /// <summary>
        /// Maps a Workshop folder to `steamapps/workshop/appworkshop_221100.acf`
        /// (parent of <c>content/221100</c>).
        /// </summary>
        public static string? FindAcfPath(string? workshopContentDir)
        {
            if (string.IsNullOrWhiteSpace(workshopContentDir)) return null;
            try
            {
                var contentDir = new DirectoryInfo(workshopContentDir);
                // Two levels up from content/221100 is the workshop folder, where the ACF file
                // sits.
                var steamapps = contentDir.Parent?.Parent;
                if (steamapps == null || !steamapps.Exists) return null;
                var path = Path.Combine(steamapps.FullName, $"appworkshop_{WorkshopDownloader.DayZAppId}.acf");
                return File.Exists(path) ? path : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary><c>true</c> when Steam's recorded manifest differs from the latest one.</summary>
        public static bool IsStale(string? workshopContentDir, ulong workshopId)
        {
            // Parses the whole file on every call, so checking many IDs is cheaper with one
            // ReadItems call.
            var items = ReadItems(workshopContentDir);
            return items.TryGetValue(workshopId, out var state) && state.IsStale;
        }

        public static Dictionary<ulong, ItemState> ReadItems(string? workshopContentDir)
        {
            var result = new Dictionary<ulong, ItemState>();
            var acf = FindAcfPath(workshopContentDir);
            if (acf == null) return result;

            string text;
            try { text = File.ReadAllText(acf); }
            catch { return result; }

            // "123456789" { ... }
            var block = new Regex(@"""(\d{5,})""\s*\{([^}]*)\}", RegexOptions.CultureInvariant);
            foreach (Match m in block.Matches(text))
            {
                // Digit runs too large for ulong are skipped.
                if (!ulong.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    continue;

                var body = m.Groups[2].Value;
                var manifest = MatchField(body, "manifest");

                var latest = MatchField(body, "latest_manifest");
                long? size = null;
                var sizeText = MatchField(body, "size");
                if (sizeText != null && long.TryParse(sizeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s))
                    size = s;

                // An unseen ID leaves prev at its default, with every field null.
                result.TryGetValue(id, out var prev);
                // A value found in this block wins; otherwise the one from an earlier block for
                // the same ID is kept.
                if (manifest == null) manifest = prev.Manifest;
                if (latest == null) latest = prev.LatestManifest;
                size ??= prev.SizeBytes;

                var updated = ParseUnix(MatchField(body, "timeupdated"));
                // Compared after merging, so a manifest from one block can be checked against a
                // latest manifest from another; the comparison ignores case.
                var staleFromManifest = !string.IsNullOrWhiteSpace(manifest) && !string.IsNullOrWhiteSpace(latest)
                                        && !manifest.Equals(latest, StringComparison.OrdinalIgnoreCase);
                // Keeps the later of the two timestamps across blocks.
                updated = Newer(updated, prev.UpdatedUtc);

                result[id] = new ItemState(id, manifest, latest, size, staleFromManifest, updated);
            }

            return result;
        }

        private static string? MatchField(string body, string key)
        {
            // The key must be wrapped in quotes, so "manifest" does not match inside
            // "latest_manifest"; the value must be a non-empty quoted string.
            var pattern = $@"""{Regex.Escape(key)}""\s+""([^""]+)""";
            var mm = Regex.Match(body, pattern, RegexOptions.CultureInvariant);
            return mm.Success ? mm.Groups[1].Value : null;
        }

        private static DateTime? ParseUnix(string? raw)
        {
            if (raw == null || !long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sec))
                return null;
            // Values below one billion seconds, including 0, are treated as absent.
            if (sec < 1_000_000_000) return null;
            try
            {
                // The catch covers values beyond the range DateTimeOffset accepts.
                return DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime;
            }
            catch
            {
                return null;
            }
        }

        private static DateTime? Newer(DateTime? a, DateTime? b)
        {
            if (a == null) return b;
            if (b == null) return a;
            // Equal times return a.
            return a.Value >= b.Value ? a : b;
        }
    }
}
