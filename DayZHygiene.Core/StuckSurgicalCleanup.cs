/*
 * Works out which mod ids to unsubscribe after a player ends up stranded on a landing server, and
 * turns those plans into display text. Build compares the landing host's mod list with the union
 * of all other servers' lists, then adds any id whose name trips the redirect-name heuristic.
 * BuildUnstuck starts from per-server pack snapshots. It gathers redirect ids from names and
 * community tips, picks bait servers, finds the mods unique to each bait server and to the landing
 * host, and records a reason per id. LooksSuspiciousRedirectName is used by both builders and by
 * the line formatter. The two classes at the end are plain data shapes.
 */
namespace DayZHygiene.Core;

/// <summary>
/// Optional surgical strip after Locate Stuck when mods were deleted / Workshop versions mismatch.
/// Picks the landing host's mods that are not on the other servers, plus redirect-named mods.
/// This does NOT delete files.
/// </summary>
public static class StuckSurgicalCleanup
{
    /// <summary>Cheap client-side guess for PapaDayZ-style redirect mods (title markers).</summary>
    public static bool LooksSuspiciousRedirectName(string? name)
    {
        // Blank names are never flagged. A fallback name made only of digits cannot match any
        // marker, so an unnamed id can only be marked as a redirect through a community tip.
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = name.Trim();

        if (n.Contains("DayZServMod", StringComparison.OrdinalIgnoreCase)) return true;
        // This marker alone is not enough; the name must also hold a digit somewhere, so a title
        // with the marker and a "2" flags while the bare marker does not.
        if (n.Contains("ServMod", StringComparison.OrdinalIgnoreCase) &&
            n.Any(char.IsDigit))
            return true;
        if (n.StartsWith("DayZServ", StringComparison.OrdinalIgnoreCase) &&
            n.Any(char.IsDigit))
            return true;
        // All tests ignore case. The short marker at the end counts only in trimmed names of at
        // most 12 characters, so a 10-character title containing it flags while a 20-character one
        // does not.
        if (n.Contains("NovaServ", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("NovaServer", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("NovaDayZ", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("PapaDayZ", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("PapaDayz", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("Manhunt", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("Skyfall", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("BattleGroundZ", StringComparison.OrdinalIgnoreCase) ||
            (n.Contains("BGZ", StringComparison.OrdinalIgnoreCase) && n.Length <= 12))
            return true;

        return false;
    }

    public static StuckSurgicalPlan Build(
        ActiveServerEntry sticky,
        IReadOnlyList<ulong> stickyModIds,
        IReadOnlyDictionary<ulong, string> names,
        IEnumerable<IReadOnlyList<ulong>> otherServerModIds)
    {
        // Zero ids and repeats are dropped, keeping first-seen order, which later decides the
        // order of the surgical list.
        var stickyIds = stickyModIds.Where(id => id > 0).Distinct().ToList();
        var otherSet = new HashSet<ulong>();
        foreach (var list in otherServerModIds)
        foreach (var id in list)
            if (id > 0) otherSet.Add(id);

        // The name map covers only landing ids, with the decimal id string as the fallback name.
        var nameMap = BuildNameMap(stickyIds, names);

        // With no other servers supplied, every landing id counts as unique.
        var unique = stickyIds.Where(id => !otherSet.Contains(id)).ToList();
        var suspicious = stickyIds
            .Where(id => LooksSuspiciousRedirectName(nameMap.GetValueOrDefault(id)))
            .ToList();

        // Unique ids come first, then suspicious ones not already listed. Example: landing
        // [5,7,9], others {7}, 7 has a suspicious name gives unique [5,9], suspicious [7],
        // surgical [5,9,7].
        var surgical = unique.Concat(suspicious).Distinct().ToList();

        return new StuckSurgicalPlan
        {
            Sticky = sticky,
            PackIds = stickyIds,
            UniqueIds = unique,
            SuspiciousIds = suspicious,
            SurgicalIds = surgical,
            Names = nameMap
        };
    }

    /// <summary>
    /// Bait-&amp;-unstick: use Watch Unique packs from Locate Stuck, not the landing host.
    /// Bait openers are other recently played rainbow packs.
    /// </summary>
    public static StuckBaitUnstuckPlan BuildUnstuck(
        ActiveServerEntry sticky,
        IReadOnlyList<StuckPackSnapshot> packs,
        IReadOnlyDictionary<ulong, string> knownNames,
        IEnumerable<(ulong Id, string? Name)> workshopDiskMods,
        IEnumerable<ulong>?           communityTipIds = null)
    {
        // Name precedence: trimmed known names win, disk titles fill only gaps through TryAdd, and
        // pack ids with no name at all get their decimal string.
        var nameMap = new Dictionary<ulong, string>();
        foreach (var kv in knownNames)
            if (kv.Key > 0 && !string.IsNullOrWhiteSpace(kv.Value))
                nameMap[kv.Key] = kv.Value.Trim();
        foreach (var (id, nm) in workshopDiskMods)
        {
            if (id == 0) continue;
            if (!string.IsNullOrWhiteSpace(nm))
                nameMap.TryAdd(id, nm.Trim());
            else
                nameMap.TryAdd(id, id.ToString());
        }

        foreach (var pack in packs)
        foreach (var id in pack.ModIds.Where(i => i > 0))
            nameMap.TryAdd(id, id.ToString());

        // The pool holds every named id, disk id and pack id, so redirect detection also reaches
        // mods that no pack lists.
        var pool = new HashSet<ulong>(nameMap.Keys);
        foreach (var pack in packs)
        foreach (var id in pack.ModIds.Where(i => i > 0))
            pool.Add(id);

        // A null tip list means no tips; zero ids in it are ignored.
        var tipSet = new HashSet<ulong>();
        if (communityTipIds != null)
            foreach (var id in communityTipIds)
                if (id > 0) tipSet.Add(id);

        // An id is a redirect if its name looks suspicious or a tip names it, sorted
        // case-insensitively by display name.
        var redirectIds = pool
            .Where(id => LooksSuspiciousRedirectName(nameMap.GetValueOrDefault(id)) || tipSet.Contains(id))
            .OrderBy(id => nameMap.GetValueOrDefault(id) ?? id.ToString(),
                StringComparer.OrdinalIgnoreCase)
            .ToList();

        var redirectSet = redirectIds.ToHashSet();

        // Bait packs exclude the landing host, matched by flag or by "ip:port" key, and must carry
        // at least one redirect id.
        var bait = redirectSet.Count > 0
            ? packs
                .Where(p => !p.IsSticky
                    && !string.Equals(p.Key, $"{sticky.Ip}:{sticky.Port}", StringComparison.OrdinalIgnoreCase)
                    && p.ModIds.Any(redirectSet.Contains))
                .ToList()
            : new List<StuckPackSnapshot>();

        var usedJoinFallback = false;
        // Without any redirect ids, bait falls back to the up to 8 most recently joined packs
        // marked as recent play. A null join time sorts last.
        if (redirectSet.Count == 0)
        {
            usedJoinFallback = true;
            bait = packs
                .Where(p => !p.IsSticky
                    && !string.Equals(p.Key, $"{sticky.Ip}:{sticky.Port}", StringComparison.OrdinalIgnoreCase)
                    && p.RecentHygienePlay)
                .OrderByDescending(p => p.Joined ?? DateTimeOffset.MinValue)
                .Take(8)
                .ToList();

            // If no pack is marked as recent play, any non-landing pack qualifies, capped at the 5
            // most recent.
            if (bait.Count == 0)
                bait = packs
                    .Where(p => !p.IsSticky
                        && !string.Equals(p.Key, $"{sticky.Ip}:{sticky.Port}", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(p => p.Joined ?? DateTimeOffset.MinValue)
                    .Take(5)
                    .ToList();
        }

        var landing = packs.FirstOrDefault(p => p.IsSticky
            || string.Equals(p.Key, $"{sticky.Ip}:{sticky.Port}", StringComparison.OrdinalIgnoreCase));
        var stickyPackIds = (landing?.ModIds ?? Array.Empty<ulong>())
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        // The first match can be a flagged pack with no ids. In that case the lookup retries with
        // every pack whose key equals the landing key.
        if (stickyPackIds.Count == 0)
            stickyPackIds = packs
                .Where(p => string.Equals(p.Key, $"{sticky.Ip}:{sticky.Port}", StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.ModIds)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

        // Returns the distinct non-zero ids of every pack whose key differs from the given one,
        // that is, the union of the other servers.
        IReadOnlyList<ulong> Collect(string key) =>
            packs
                .Where(p => !string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.ModIds)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

        var stickyOther = Collect($"{sticky.Ip}:{sticky.Port}").ToHashSet();
        var stickyUnique = stickyPackIds.Where(id => !stickyOther.Contains(id)).ToList();

        // A bait pack's unique ids are those no other pack carries, the landing pack included.
        // Collect rescans all packs for each bait pack.
        var openerUnique = new HashSet<ulong>();
        foreach (var pack in bait)
        {
            var other = Collect(pack.Key).ToHashSet();
            foreach (var id in pack.ModIds.Where(i => i > 0))
                if (!other.Contains(id))
                    openerUnique.Add(id);
        }

        var reasons = new Dictionary<ulong, string>();

        // Joins reasons with "; " and skips text already present in any case. For example, an id
        // that is both a redirect and landing-unique ends up with "redirect-named; landing host
        // Unique".
        void AddReason(ulong id, string reason)
        {
            if (id == 0) return;
            if (reasons.TryGetValue(id, out var existing))
            {
                if (!existing.Contains(reason, StringComparison.OrdinalIgnoreCase))
                    reasons[id] = existing + "; " + reason;
            }
            else
            {
                reasons[id] = reason;
            }
        }

        foreach (var id in redirectIds)
        {
            // Tipped ids whose names also look suspicious get the combined reason; tipped ids
            // alone get the tip reason only.
            if (tipSet.Contains(id) && !LooksSuspiciousRedirectName(nameMap.GetValueOrDefault(id)))
                AddReason(id, "community tip");
            else if (tipSet.Contains(id))
                AddReason(id, "redirect-named; community tip");
            else
                AddReason(id, "redirect-named");
        }
        // The label says "likely" when bait came from the join-time fallback rather than from
        // redirect matches.
        foreach (var id in openerUnique)
            AddReason(id, usedJoinFallback ? "likely bait opener Unique" : "bait opener Unique");
        foreach (var id in stickyUnique)
            AddReason(id, "landing host Unique");

        // The union of all three groups, without repeats, sorted by display name, is the full
        // unsubscribe list.
        var all = redirectIds
            .Concat(openerUnique)
            .Concat(stickyUnique)
            .Distinct()
            .OrderBy(id => nameMap.GetValueOrDefault(id) ?? id.ToString(),
                StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Makes sure every id in the list has a display name before the map is returned.
        foreach (var id in all)
            nameMap.TryAdd(id, id.ToString());

        // Opener unique ids are sorted numerically, while the redirect and full lists are sorted
        // by name. Opener labels are deduplicated case-insensitively and capped at 12.
        return new StuckBaitUnstuckPlan
        {
            Sticky = sticky,
            RedirectIds = redirectIds,
            OpenerUniqueIds = openerUnique.OrderBy(id => id).ToList(),
            StickyUniqueIds = stickyUnique,
            StickyPackIds = stickyPackIds,
            AllUnsubIds = all,
            OpenerLabels = bait
                .Select(p => p.Label)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .ToList(),
            UsedJoinFallback = usedJoinFallback,
            Names = nameMap,
            IdReasons = reasons
        };
    }

    public static string FormatIdLines(
        IReadOnlyList<ulong> ids,
        IReadOnlyDictionary<ulong, string> names,
        int maxLines = 12,
        IReadOnlyDictionary<ulong, string>? reasons = null)
    {
        // An empty list renders as the single placeholder rather than an empty string.
        if (ids.Count == 0) return "(none)";
        var lines = ids.Take(maxLines).Select(id =>
        {
            var label = names.TryGetValue(id, out var nm) && !string.IsNullOrWhiteSpace(nm)
                ? nm.Trim()
                : id.ToString();
            // Names over 40 characters are cut to 37 plus an ellipsis, 38 characters in all.
            if (label.Length > 40)
                label = label[..37] + "…";
            // The warning mark re-tests the possibly shortened label, so a marker lost to
            // truncation no longer flags.
            var flag = LooksSuspiciousRedirectName(label) ? " ⚠" : "";
            var why = reasons != null && reasons.TryGetValue(id, out var r) && !string.IsNullOrWhiteSpace(r)
                ? " — " + r
                : "";
            return $"• {label} ({id}){flag}{why}";
        });
        var s = string.Join("\n", lines);
        // The extra line gives the hidden count. For example, 15 ids with maxLines 12 appends
        // "…and 3 more".
        if (ids.Count > maxLines)
            s += $"\n• …and {ids.Count - maxLines} more";
        return s;
    }

    /// <summary>
    /// unsubscribedCount comes from the caller and is reported against the size of the plan's full
    /// unsubscribe list.
    /// </summary>
    public static string FormatUnstuckReport(StuckBaitUnstuckPlan plan, int unsubscribedCount)
    {
        var label = string.IsNullOrWhiteSpace(plan.Sticky.Name)
            ? $"{plan.Sticky.Ip}:{plan.Sticky.Port}"
            : plan.Sticky.Name.Trim();
        // Only the first 6 of the up to 12 stored opener labels are shown.
        var openers = plan.OpenerLabels.Count > 0
            ? string.Join(", ", plan.OpenerLabels.Take(6))
            : "(none matched)";
        return $"Unstuck finished.\n\n" +
               $"Landing host: {label}\n" +
               $"Redirect-named mods: {plan.RedirectIds.Count}\n" +
               $"Bait opener Unique: {plan.OpenerUniqueIds.Count}\n" +
               $"Landing Unique: {plan.StickyUniqueIds.Count}\n" +
               $"Unsubscribed / cleaned: {unsubscribedCount} of {plan.AllUnsubIds.Count}\n\n" +
               $"Likely bait openers:\n{openers}\n\n" +
               (plan.UsedJoinFallback
                   ? "No redirect-named Workshop title matched — cleaned recent join Unique mods as a fallback.\n\n"
                   : "") +
               $"Next: Official once with no mods, then Sync and join a known IP / Favourite — not the landing host.";
    }

    /// <summary>
    /// Repeated ids simply write the same entry again. Blank names fall back to the decimal id
    /// string.
    /// </summary>
    private static Dictionary<ulong, string> BuildNameMap(
        IEnumerable<ulong> ids,
        IReadOnlyDictionary<ulong, string> names)
    {
        var map = new Dictionary<ulong, string>();
        foreach (var id in ids)
        {
            if (names.TryGetValue(id, out var nm) && !string.IsNullOrWhiteSpace(nm))
                map[id] = nm.Trim();
            else
                map[id] = id.ToString();
        }
        return map;
    }
}

/// <summary>
/// A serializable payload carrying the landing host and its redirect and Workshop ids. Schema
/// defaults to 1, and the optional names map is keyed by string.
/// </summary>
public sealed class UnstuckTipShareRequest
{
    public int Schema { get; set; } = 1;
    public string LandingIp { get; set; } = "";
    public int LandingPort { get; set; }
    public string? LandingName { get; set; }
    public List<ulong> RedirectIds { get; set; } = new();
    public List<ulong> WorkshopIds { get; set; } = new();
    public Dictionary<string, string>? Names { get; set; }
    public string? AppVersion { get; set; }
}

/// <summary>
/// Holds one id with a hit count and an optional name.
/// </summary>
public sealed class UnstuckTipEntry
{
    public ulong Id { get; set; }
    public int Hits { get; set; }
    public string? Name { get; set; }
}
