using System.Linq;
namespace EvnoZa.Range.Game;

/// <summary>Personal bests keyed by theme or level and difficulty. A counting round that beats the stored score
/// replaces it; merges only ever raise a key's best.</summary>
public sealed class PersonalBestBook
{
    private readonly Dictionary<string, PersonalBest> _bests = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, PersonalBest> All => _bests;

    /// <summary>
    /// " Soap " with Hard becomes "soap:Hard". Lookups are case-insensitive as well.
    /// </summary>
    public static string Key(string themeId, Difficulty d) => $"{(themeId ?? "").Trim().ToLowerInvariant()}:{d}";
    /// <summary>Level-scoped key for the playable levels ("level1:Medium").</summary>
    public static string LevelKey(int level, Difficulty d) => $"level{Math.Max(1, level)}:{d}";

    /// <summary>Fold pre-pipeline (bare theme-keyed) records into a campaign level's best for the same
    /// difficulty, highest score wins. Returns whether anything changed (caller saves).</summary>
    public bool MigrateLegacy(string legacyPrefix, int level)
    {
        if (string.IsNullOrWhiteSpace(legacyPrefix)) return false;
        bool any = false;
        foreach (Difficulty d in Enum.GetValues<Difficulty>())
        {
            // Legacy records are read, not removed, so calling this again changes nothing unless a
            // higher score appears.
            var old = Get(Key(legacyPrefix, d));
            if (old is null) continue;
            string k = LevelKey(level, d);
            var cur = Get(k);
            // A tie keeps the current best. The clone keeps the two keys from sharing one
            // instance.
            if (cur is null || old.Score > cur.Score) { _bests[k] = old.Clone(); any = true; }
        }
        return any;
    }
    public PersonalBest? Get(string key) => _bests.TryGetValue(key, out var v) ? v : null;

    /// <summary>Fills the event's PreviousBest and IsPersonalBest and stores the round as the new best when it
    /// counts and beats the stored score.</summary>
    public bool ApplyRound(string key, ScoreEvent ev, bool counts)
    {
        var cur = Get(key);
        ev.PreviousBest = cur?.Score;
        // PreviousBest is set even for rounds that don't count. A score equal to the stored best
        // is not a new best.
        ev.IsPersonalBest = counts && (cur == null || ev.Score > cur.Score);
        if (!ev.IsPersonalBest) return false;
        // The whole record is replaced from this round, so accuracy, streak and headshots can drop
        // below the previous best's.
        _bests[key] = new PersonalBest
        {
            Score = ev.Score,
            Accuracy = Math.Clamp(ev.Accuracy, 0, 1),
            BestStreak = ev.Streak,
            Headshots = ev.Headshots,
            AchievedUtc = ev.Timestamp.ToUniversalTime(),
        };
        return true;
    }

    /// <summary>Monotonic merge: the best per key is only ever raised.</summary>
    public bool Merge(IReadOnlyDictionary<string, PersonalBest>? src)
    {
        if (src is null) return false;
        bool any = false;
        foreach (var kv in src)
        {
            if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value is null) continue;
            var key = kv.Key.Trim();
            var cur = Get(key);
            // Equal scores never overwrite. The stored value is a clone, so the caller's
            // dictionary does not alias the book.
            if (cur == null || kv.Value.Score > cur.Score) { _bests[key] = kv.Value.Clone(); any = true; }
        }
        return any;
    }

    public Dictionary<string, PersonalBest> Snapshot()
    {
        var o = new Dictionary<string, PersonalBest>();
        foreach (var kv in _bests) o[kv.Key] = kv.Value.Clone();
        return o;
    }

    public bool Reset(string? key = null)
    {
        if (key == null) { bool any = _bests.Count > 0; _bests.Clear(); return any; }
        return _bests.Remove(key);
    }
}
