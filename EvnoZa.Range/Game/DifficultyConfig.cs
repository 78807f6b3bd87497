/*
 * Holds the tuning for one round and builds it in two steps: For returns a fixed preset per
 * difficulty, then WithLevel returns a new copy with level modifiers applied. Neither step changes
 * the existing instance, since every tuning property is init-only. TierWeight and HostileScore
 * turn a tier string into a spawn weight and a point value.
 */
namespace EvnoZa.Range.Game;

/// <summary>
/// Tuning for a single round. All timing values are in seconds.
/// </summary>
public sealed class DifficultyConfig
{
    /// <summary>
    /// These constants stay the same at every difficulty and level, so neither For nor WithLevel
    /// sets them.
    /// </summary>
    public const double FakePeekLinger = 0.12;
    public const int FriendlyPenalty = 150;
    public const int MagSize = 15;
    public const double HeadshotMultiplier = 1.5;
    public const double ReloadSeconds = 1.1;
    public const int LowAmmo = 5;

    public double RoundSeconds { get; init; }
    public int MaxAlive { get; init; }
    public double FriendlyChance { get; init; }
    public double RiseSeconds { get; init; }
    public double LingerSeconds { get; init; }
    public double HideSeconds { get; init; }
    public double SpawnInterval { get; init; }

    /// <summary>Sample targets closer to roof center — Easy beginner boxes.</summary>
    public bool PreferNearMid { get; init; }

    /// <summary>0-1 — chance a non-stopped spawn slides in from the left or right.</summary>
    public double SlideChance { get; init; }

    public double SlideInSeconds { get; init; }
    public double SlideOutSeconds { get; init; }
    public double SlideLingerSeconds { get; init; }

    /// <summary>0-1 — chance a sneak peek target ducks back behind cover.</summary>
    public double FakePeekChance { get; init; }

    /// <summary>Optional per-tier spawn odds (far, mid, near).</summary>
    public IReadOnlyDictionary<string, double> TierWeights { get; init; } =
        new Dictionary<string, double>();

    /// <summary>
    /// A tier with no entry in TierWeights gets a weight of 1.0, so an empty table weights every
    /// tier equally.
    /// </summary>
    public double TierWeight(string tier) =>
        TierWeights.TryGetValue(tier, out var w) ? w : 1.0;

    /// <summary>0-1 — bias spawns toward spots closer to hostiles.</summary>
    public double CivNearHostileBias { get; init; }

    /// <summary>
    /// For never sets this, so presets score at 1x until WithLevel takes a value from the
    /// modifiers.
    /// </summary>
    public double ScoreMultiplier { get; init; } = 1;

    /// <summary>Final level after campaign modifiers were applied.</summary>
    public int Level { get; init; } = 1;

    public DifficultyConfig WithLevel(int level, LevelModifiers? m)
    {
        // With no modifiers, the copy keeps the base timings and chances but not TierWeights,
        // CivNearHostileBias or ScoreMultiplier, which go back to their defaults: an empty table,
        // 0 and 1.
        if (m == null)
            return new DifficultyConfig
            {
                RoundSeconds = RoundSeconds,
                MaxAlive = MaxAlive,
                FriendlyChance = FriendlyChance,
                RiseSeconds = RiseSeconds,
                LingerSeconds = LingerSeconds,
                HideSeconds = HideSeconds,
                SpawnInterval = SpawnInterval,
                PreferNearMid = PreferNearMid,
                SlideChance = SlideChance,
                SlideInSeconds = SlideInSeconds,
                SlideOutSeconds = SlideOutSeconds,
                SlideLingerSeconds = SlideLingerSeconds,
                FakePeekChance = FakePeekChance,
                Level = level,
            };

        // One scale is shared by the slide-in, slide-out and slide-linger times so that their
        // ratios stay fixed.
        var timeScale = m.SlideTimeScale;
        // MaxAlive can rise but never fall below the base: base 2, add 2, cap 3 gives min(3,4)=3,
        // then max(2,3)=3, while a cap of 1 still leaves 2. FriendlyChance is capped at 0.45, so
        // Hard's 0.32 plus 0.2 becomes 0.45. TierWeights is copied into a new dictionary, with
        // null becoming empty. CivNearHostileBias and ScoreMultiplier are taken from the modifiers
        // as they are, not added to the base.
        return new DifficultyConfig
        {
            Level = level,
            RoundSeconds = RoundSeconds,
            MaxAlive = Math.Max(MaxAlive, Math.Min(m.MaxAliveCap, MaxAlive + m.MaxAliveAdd)),
            FriendlyChance = Math.Min(0.45, FriendlyChance + m.FriendlyChanceAdd),
            RiseSeconds = RiseSeconds * m.RiseScale,
            LingerSeconds = LingerSeconds * m.LingerScale,
            HideSeconds = HideSeconds * m.HideScale,
            SpawnInterval = SpawnInterval * m.SpawnIntervalScale,
            PreferNearMid = PreferNearMid,
            SlideChance = Math.Min(m.SlideChanceMax, SlideChance + m.SlideChanceAdd),
            SlideInSeconds = SlideInSeconds * timeScale,
            SlideOutSeconds = SlideOutSeconds * timeScale,
            SlideLingerSeconds = SlideLingerSeconds * timeScale,
            FakePeekChance = FakePeekChance,
            TierWeights = new Dictionary<string, double>(m.TierWeights ?? new Dictionary<string, double>()),
            CivNearHostileBias = m.CivNearHostileBias,
            ScoreMultiplier = m.ScoreMultiplier,
        };
    }

    /// <summary>
    /// Any value other than Easy or Hard gets the middle preset, which leaves PreferNearMid false.
    /// </summary>
    public static DifficultyConfig For(Difficulty d) => d switch
    {
        Difficulty.Easy => new DifficultyConfig
        {
            RoundSeconds = 60,
            MaxAlive = 2,
            FriendlyChance = 0.12,
            RiseSeconds = 0.55,
            LingerSeconds = 2.4,
            HideSeconds = 0.45,
            SpawnInterval = 1.1,
            PreferNearMid = true,
            SlideChance = 0,
            SlideInSeconds = 0.42,
            SlideOutSeconds = 0.36,
            SlideLingerSeconds = 2.3,
            FakePeekChance = 0,
        },
        Difficulty.Hard => new DifficultyConfig
        {
            RoundSeconds = 35,
            MaxAlive = 3,
            FriendlyChance = 0.32,
            RiseSeconds = 0.28,
            LingerSeconds = 1.1,
            HideSeconds = 0.28,
            SpawnInterval = 0.55,
            PreferNearMid = false,
            SlideChance = 0.50,
            SlideInSeconds = 0.22,
            SlideOutSeconds = 0.20,
            SlideLingerSeconds = 0.85,
            FakePeekChance = 0.30,
        },
        _ => new DifficultyConfig
        {
            RoundSeconds = 45,
            MaxAlive = 2,
            FriendlyChance = 0.22,
            RiseSeconds = 0.4,
            LingerSeconds = 1.7,
            HideSeconds = 0.35,
            SpawnInterval = 0.8,
            SlideChance = 0.30,
            SlideInSeconds = 0.35,
            SlideOutSeconds = 0.30,
            SlideLingerSeconds = 2.0,
            FakePeekChance = 0,
        },
    };

    /// <summary>
    /// Only "far" and "mid" get bonus points; "near" and any unknown tier score the base 100.
    /// </summary>
    public static int HostileScore(string tier) => tier switch
    {
        "far" => 275,
        "mid" => 175,
        _ => 100,
    };
}
