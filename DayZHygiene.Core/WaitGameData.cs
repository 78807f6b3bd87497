/*
 * Plain data shapes for a waiting-room shooting game: one run's score event and the score board
 * that keeps bests and recent runs, parameter records for tiers and campaign ranges, hide sockets
 * and their reveal styles, and theme packs that tie a background image to a set of sockets. The
 * only logic is the small derived properties that build board keys and turn free-text depth and
 * reveal strings into enums.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DayZHygiene.Core
{
    /// <summary>
    /// One finished run. BoardKey groups runs per difficulty, mode and level. For example, Hard,
    /// Snap and Level 3 give "Hard:Snap:L3", while Level 0 or below drops the level and gives
    /// "Hard:Snap".
    /// </summary>
    public sealed class WaitGameScoreEvent
    {
        public string GameId { get; set; } = WaitGameIds.SnapV1;
        public string Difficulty { get; set; } = "Medium";
        public string Mode { get; set; } = "Snap";
        public string WeaponId { get; set; } = "";
        public string ClientVersion { get; set; } = "";
        public int Score { get; set; }
        public double Accuracy { get; set; }
        public int BestStreak { get; set; }
        public int Hits { get; set; }
        public int Misses { get; set; }
        public int Headshots { get; set; }
        public int CivHits { get; set; }
        public int ShotsFired { get; set; }
        public int MovingHits { get; set; }
        // Level: level this run was played at (per-level best key).
        // UnlockedLevel: highest level index newly cleared this run, if any.
        public int Level { get; set; }
        public int? UnlockedLevel { get; set; }
        /// <summary>
        /// Defaults to the UTC time the object was created unless a caller sets it.
        /// </summary>
        public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
        public string? PlayerLabel { get; set; }

        /// <summary>Per-game (Difficulty, Mode, Level) leaderboard key — per-level bests.</summary>
        public string BoardKey => Level > 0 ? $"{Difficulty}:{Mode}:L{Level}" : Difficulty + ":" + Mode;
    }

    public sealed class WaitGameScoreBoard
    {
        /// <summary>
        /// Stored as a string; nothing in this type resets TodayBest when the day changes.
        /// </summary>
        public string? TodayUtc { get; set; }
        /// <summary>
        /// Keys compare ignoring case, so "hard:snap" and "Hard:Snap" share one entry.
        /// </summary>
        public Dictionary<string, int> AllTimeBest { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> TodayBest { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts empty; nothing here limits its length.
        /// </summary>
        public List<WaitGameScoreEvent> Recent { get; set; } = new();
    }

    // ── EvnoZa tier parameters ──
    public readonly record struct WaitGameTierParams(
        double TargetMin, double TargetMax, double LingerMs, double SpawnMs, double DriftPxPerSec, int MaxAlive);

    // ── Campaign range parameters ──
    public readonly record struct WaitGameRangeParams(
        int RoundSeconds, double FriendlyChance, double RiseMs, double DropMs, double LingerMs,
        double SpawnMs, int MaxAlive, int SlotCount, double TargetMin, double TargetMax,
        int ClipSize, double ReloadMs);

    /// <summary>
    /// Four plain doubles; no range or unit is checked here.
    /// </summary>
    public sealed class WaitGameNormRect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
    }

    public sealed class WaitGameHideAnchors
    {
        /// <summary>
        /// Only Top is on by default; Left and Right start off.
        /// </summary>
        public bool Top { get; set; } = true;
        public bool Left { get; set; }
        public bool Right { get; set; }
    }

    // One peek socket.
    public sealed class WaitGameHideSocket
    {
        public string Id { get; set; } = "";
        public string Depth { get; set; } = "near";   // near | mid | far (parsed)
        /// <summary>
        /// Face and PeekSize start as all-zero rectangles until filled from data.
        /// </summary>
        public WaitGameNormRect Face { get; set; } = new();
        public WaitGameNormRect PeekSize { get; set; } = new();
        public WaitGameHideAnchors Anchors { get; set; } = new();
        public List<string> Reveals { get; set; } = new(); // rise | slideLeft | slideRight
        public double Scale { get; set; } = 1;

        /// <summary>
        /// Trims and lowercases before matching, so " FAR " maps to Far. A null, empty or
        /// unrecognised value falls back to Near.
        /// </summary>
        public WaitGameHideDepth DepthBand => Depth?.Trim().ToLowerInvariant() switch
        {
            "mid" => WaitGameHideDepth.Mid,
            "far" => WaitGameHideDepth.Far,
            _ => WaitGameHideDepth.Near,
        };

        /// <summary>
        /// Yields lazily and matches case-insensitively. Null or unknown entries are skipped and
        /// duplicates are kept, so ["Rise","slideLeft","jump"] yields Rise then SlideLeft.
        /// </summary>
        public IEnumerable<WaitGameRevealKind> ParsedReveals()
        {
            foreach (var r in Reveals)
            {
                switch (r?.Trim().ToLowerInvariant())
                {
                    case "rise":
                        yield return WaitGameRevealKind.Rise;
                        break;
                    case "slideleft":
                        yield return WaitGameRevealKind.SlideLeft;
                        break;
                    case "slideright":
                        yield return WaitGameRevealKind.SlideRight;
                        break;
                }
            }
        }

    }

    public sealed class WaitGameHidesFile
    {
        /// <summary>
        /// Container whose single list is the hide sockets.
        /// </summary>
        public List<WaitGameHideSocket> Hides { get; set; } = new();
    }

    public sealed class WaitGameThemeInfo
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// Defaults name a bg.jpg image at 1280 by 720 when the info omits them.
        /// </summary>
        public string Bg { get; set; } = "bg.jpg";
        public int ImageW { get; set; } = 1280;
        public int ImageH { get; set; } = 720;
    }

    /// <summary>
    /// Groups a theme's info with a directory, a background path and the sockets for that
    /// background; all start empty.
    /// </summary>
    public sealed class WaitGameThemePack
    {
        public WaitGameThemeInfo Info { get; set; } = new();
        public string Directory { get; set; } = "";
        public string BgPath { get; set; } = "";
        public List<WaitGameHideSocket> Hides { get; set; } = new();
    }
}
