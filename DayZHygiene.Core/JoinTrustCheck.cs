/*
 * Judges whether a server listing about to be joined looks spoofed, by comparing its listed name
 * and cached player count with what a live query returned, and turns the result into confirmation
 * text. Evaluate collects reason strings, and those reasons decide the risk level. FindSoftCue
 * applies the name and population tests and returns a single short label. FormatConfirmBody turns
 * an Evaluate result into a message. Name comparison runs through NormalizeName, then token
 * overlap, and finally a bigram Dice score.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace DayZHygiene.Core;

public sealed class JoinTrustResult
{
    public JoinTrustRisk Risk { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = System.Array.Empty<string>();
    public string ConnectIp { get; init; } = "";
    public int ConnectPort { get; init; }
    public int? QueryPort { get; init; }
    public string? LiveHostname { get; init; }
    public int? LivePlayers { get; init; }
    public int? CachePlayers { get; init; }
    /// <summary>
    /// True only when a non-None risk also carries at least one reason; Evaluate sets LooksOff
    /// exactly when reasons exist.
    /// </summary>
    public bool HasRisk => Risk != JoinTrustRisk.None && Reasons.Count > 0;
}

public static class JoinTrustEvaluator
{
    /// <summary>
    /// Cached counts below this never produce a population reason, in either Evaluate or
    /// FindSoftCue.
    /// </summary>
    public const int AbsurdPlayerFloor = 100;

    /// <summary>
    /// Loopback addresses and entries whose source mentions server-folder bypass every check in
    /// Evaluate.
    /// </summary>
    public static bool SkipTrustGate(ActiveServerEntry entry)
    {
        return entry.Ip.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || entry.Source.Contains("server-folder", StringComparison.OrdinalIgnoreCase);
    }

    public static JoinTrustResult Evaluate(
        ActiveServerEntry entry,
        int connectPort,
        int? queryPort,
        string? liveHostname,
        int? livePlayers,
        int? cachePlayers,
        bool liveQueryAttempted,
        bool liveAnswered,
        string? listNameOverride = null)
    {
        // Bypassed entries return no reasons, keep the IP untrimmed and pass the query port
        // through unfiltered.
        if (SkipTrustGate(entry))
        {
            return new JoinTrustResult
            {
                Risk = JoinTrustRisk.None,
                ConnectIp = entry.Ip,
                ConnectPort = connectPort,
                QueryPort = queryPort,
                LiveHostname = liveHostname,
                LivePlayers = livePlayers,
                CachePlayers = cachePlayers
            };
        }

        var reasons = new List<string>();
        // An override replaces the entry's name; a null entry name becomes empty, which turns off
        // the name check.
        var listName = string.IsNullOrWhiteSpace(listNameOverride)
            ? (entry.Name?.Trim() ?? "")
            : listNameOverride.Trim();

        if (!string.IsNullOrWhiteSpace(liveHostname) && !string.IsNullOrWhiteSpace(listName) &&
            !NamesRoughlyMatch(listName, liveHostname))
        {
            reasons.Add(
                "Live server name looks different from the list." + "\n" +
                $"List: {Truncate(listName, 72)}" + "\n" +
                $"Live: {Truncate(liveHostname!, 72)}");
        }

        if (livePlayers.HasValue && cachePlayers.HasValue)
        {
            var live = livePlayers.Value;
            var cached = cachePlayers.Value;
            // Example: cached 120 and live 70 give a gap of 50, so a reason is added; a cached
            // count of 99 never qualifies, whatever the gap.
            if (cached >= AbsurdPlayerFloor && live >= 0 && cached - live >= 40)
            {
                reasons.Add(
                    $"The public list showed {cached} players, but live query shows {live}. That gap is a common fake-pop trick.");
            }
        }

        // This differs from the gap check because there is no live count, so only the size of the
        // cached claim is judged.
        if (liveQueryAttempted && !liveAnswered && cachePlayers.HasValue)
        {
            var cached = cachePlayers.Value;
            if (cached >= AbsurdPlayerFloor)
            {
                reasons.Add(
                    $"The list claimed {cached} players, but the host did not answer a live query. Treat the listing carefully.");
            }
        }

        var risk = reasons.Count == 0 ? JoinTrustRisk.None : JoinTrustRisk.LooksOff;
        return new JoinTrustResult
        {
            Risk = risk,
            Reasons = reasons,
            ConnectIp = entry.Ip.Trim(),
            ConnectPort = connectPort,
            QueryPort = queryPort is > 0 && queryPort != connectPort ? queryPort : null,
            LiveHostname = string.IsNullOrWhiteSpace(liveHostname) ? null : liveHostname.Trim(),
            LivePlayers = livePlayers,
            CachePlayers = cachePlayers
        };
    }

    /// <summary>
    /// Uses the same name and gap tests as Evaluate but returns only the first matching label.
    /// Unlike Evaluate, it does not require the live count to be non-negative, and it has no
    /// unanswered-query case.
    /// </summary>
    public static string? FindSoftCue(string listName, string? liveHostname, int? livePlayers, int? cachePlayers)
    {
        if (!string.IsNullOrWhiteSpace(liveHostname) && !string.IsNullOrWhiteSpace(listName) &&
            !NamesRoughlyMatch(listName, liveHostname))
        {
            return "Live name differs from list";
        }

        if (livePlayers.HasValue && cachePlayers.HasValue)
        {
            var cached = cachePlayers.Value;
            if (cached >= AbsurdPlayerFloor && cached - livePlayers.Value >= 40)
                return "List pop much higher than live";
        }

        return null;
    }

    public static string FormatConfirmBody(JoinTrustResult result, string displayName)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Check the address before you join.");
        sb.AppendLine();
        sb.Append("Server: ").AppendLine(Truncate(displayName, 80));
        sb.Append("Connect: ").Append(result.ConnectIp).Append(':').Append(result.ConnectPort);
        if (result.QueryPort is { } qp)
            sb.Append("  (list/query :").Append(qp).Append(')');
        sb.AppendLine();

        if (!string.IsNullOrWhiteSpace(result.LiveHostname))
            sb.Append("Live name: ").AppendLine(Truncate(result.LiveHostname!, 80));

        sb.AppendLine();
        foreach (var reason in result.Reasons)
        {
            // Continuation lines of multi-line reasons are indented under their bullet.
            sb.Append("• ").AppendLine(reason.Replace("\n", "\n  "));
            sb.AppendLine();
        }

        sb.Append(
            "Spoof listings steal names and inflate player counts. Sticky redirect mods are a different problem — use Stuck on one server? if every join goes to the same host.");

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// An empty normalized side counts as a match, and so does containment of one in the other.
    /// Otherwise, tokens of three or more characters must share at least two and at least half of
    /// the smaller set; for example, 4 and 5 tokens need 2. Alternatively, when either side has at
    /// most two tokens, one shared token of six or more characters is enough. A Dice score of 0.72
    /// or more is the last resort.
    /// </summary>
    public static bool NamesRoughlyMatch(string a, string b)
    {
        var x = NormalizeName(a);
        var y = NormalizeName(b);
        if (x.Length == 0 || y.Length == 0)
            return true;
        if (x.Equals(y, StringComparison.Ordinal))
            return true;
        if (x.Contains(y, StringComparison.Ordinal) || y.Contains(x, StringComparison.Ordinal))
            return true;

        var ta = Tokens(x);
        var tb = Tokens(y);
        // Reached when one side holds only short words, such as "de 12", which then counts as a
        // mismatch without trying Dice.
        if (ta.Count == 0 || tb.Count == 0)
            return false;

        var overlap = ta.Count(t => tb.Contains(t));
        var minNeeded = Math.Max(1, Math.Min(ta.Count, tb.Count) / 2);
        if (overlap >= minNeeded && overlap >= 2)
            return true;

        if (overlap >= 1 && (ta.Count <= 2 || tb.Count <= 2) &&
            (ta.Any(t => t.Length >= 6 && tb.Contains(t)) || tb.Any(t => t.Length >= 6 && ta.Contains(t))))
        {
            return true;
        }

        return DiceCoefficient(x, y) >= 0.72;
    }

    /// <summary>
    /// Applies compatibility decomposition, drops combining marks so accented letters compare as
    /// their base letters, lowercases, and collapses separator punctuation, commas and whitespace
    /// runs into single spaces.
    /// </summary>
    public static string NormalizeName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        var sb = new StringBuilder(raw.Length);
        // Starting true stops a leading space being added before the first kept character.
        var lastSpace = true;
        foreach (var ch in raw.Normalize(NormalizationForm.FormKD))
        {
            if (ch is '-' or '_' or '|' or '/' or '\\' or '[' or ']' or '(' or ')' or '{' or '}' or '·' or '•' or ':')
            {
                if (!lastSpace) { sb.Append(' '); lastSpace = true; }
                continue;
            }

            if (char.IsWhiteSpace(ch) || ch == ',')
            {
                if (!lastSpace) { sb.Append(' '); lastSpace = true; }
                continue;
            }

            if (char.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;

            sb.Append(char.ToLowerInvariant(ch));
            lastSpace = false;
        }

        return sb.ToString().Trim();
    }

    private static HashSet<string> Tokens(string normalized)
        => normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => t.Length >= 3)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Sørensen–Dice over character bigram multisets, spaces included; strings shorter than two
    /// characters match only when equal. Example: "night" and "nacht" share only "ht" out of four
    /// bigrams each, giving 2*1/8 = 0.25.
    /// </summary>
    private static double DiceCoefficient(string a, string b)
    {
        if (a.Length < 2 || b.Length < 2)
            return a.Equals(b, StringComparison.Ordinal) ? 1 : 0;

        var pairsA = Bigrams(a);
        var pairsB = Bigrams(b);
        var intersection = pairsA.Sum(p => Math.Min(p.Value, pairsB.GetValueOrDefault(p.Key)));
        return (2.0 * intersection) / (pairsA.Values.Sum() + pairsB.Values.Sum());
    }

    private static Dictionary<string, int> Bigrams(string s)
    {
        var dict = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < s.Length - 1; i++)
        {
            var key = s.Substring(i, 2);
            dict[key] = dict.GetValueOrDefault(key, 0) + 1;
        }

        return dict;
    }

    /// <summary>
    /// Cuts to max-1 characters plus an ellipsis, so a shortened result is exactly max characters
    /// long.
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s[..(max - 1)] + "…";
}
