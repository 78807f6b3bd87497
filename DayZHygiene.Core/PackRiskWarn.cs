/*
 * Flags mod IDs whose display name, or the ID's own digits, pass StuckSurgicalCleanup's
 * suspicious-redirect check, then FormatHits renders those hits as a capped bulleted list.
 */
namespace DayZHygiene.Core;

public static class PackRiskWarn
{
    public static IReadOnlyList<(ulong Id, string Name)> ListSuspicious(
        IReadOnlyList<ulong> modIds,
        IReadOnlyDictionary<ulong, string>? names)
    {
        var list = new List<(ulong, string)>();
        // Zero IDs are skipped and duplicates are checked once.
        foreach (var id in modIds.Where(i => i != 0).Distinct())
        {
            // Uses the numeric ID as the name when the map is null, has no entry, or holds a blank
            // name.
            var name = names != null && names.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n.Trim() : id.ToString();
            if (StuckSurgicalCleanup.LooksSuspiciousRedirectName(name)
                || StuckSurgicalCleanup.LooksSuspiciousRedirectName(id.ToString()))
                list.Add((id, name));
        }
        return list;
    }

    public static string FormatHits(IReadOnlyList<(ulong Id, string Name)> hits, int maxLines = 8)
    {
        if (hits.Count == 0) return "";
        var lines = hits.Take(maxLines).Select(h =>
        {
            // A name over 40 characters keeps 37 plus an ellipsis.
            var label = h.Name.Length > 40 ? h.Name[..37] + "…" : h.Name;
            return $"• {label} ({h.Id})";
        });
        var text = string.Join("\n", lines);
        // For example, 11 hits with maxLines 8 adds "…and 3 more".
        if (hits.Count > maxLines) text += $"\n• …and {hits.Count - maxLines} more";
        return text;
    }
}
