namespace EvnoZa.Range.Game;

/// <summary>A level's weapon: magazine, timing, burst, recoil and its sounds.</summary>
public sealed class WeaponDef
{
    public string Id { get; set; } = "9mm";
    public string Name { get; set; } = "9mm pistol";
    /// <summary>Short name for the HUD.</summary>
    public string HudName { get; set; } = "9mm";
    /// <summary>The HUD weapon line, the same text HudLayout estimates for it.</summary>
    public string HudLabel => new HudWeapon(HudName, MagSize).Label;
    public int MagSize { get; set; } = DifficultyConfig.MagSize;
    /// <summary>At or below this many rounds the ammo turns amber.</summary>
    public int LowAmmo { get; set; } = DifficultyConfig.LowAmmo;
    public double ReloadSeconds { get; set; } = DifficultyConfig.ReloadSeconds;
    /// <summary>Seconds between semi-automatic shots.</summary>
    public double MinShotInterval { get; set; } = 0.1;
    /// <summary>Null for a semi-automatic weapon.</summary>
    public BurstDef? Burst { get; set; }
    public bool IsBurst => Burst is not null;
    /// <summary>Muzzle flash size against the 22 px pistol flash.</summary>
    public double FlashScale { get; set; } = 1;
    public RecoilDef Recoil { get; set; } = new();
    /// <summary>The weapon's own sounds, under the sound folder's weapons/.</summary>
    public string FireSoundId { get; set; } = SoundOptions.DefaultFire;
    public string ReloadSoundId { get; set; } = SoundOptions.DefaultReload;
    /// <summary>Seconds from the reload's start to its sound.</summary>
    public double ReloadSoundDelay { get; set; }
    /// <summary>True when the player's chosen option sounds replace the weapon's own.</summary>
    public bool UserSoundOverride { get; set; } = true;
}

/// <summary>
/// One trigger press fires Count rounds, Interval seconds apart. The rounds after the first drift
/// together by a shared amount and each jitters on its own; offsets are in theme px.
/// </summary>
public sealed class BurstDef
{
    public int Count { get; set; } = 3;
    public double Interval { get; set; } = 0.08;
    /// <summary>Seconds after the last round before the next burst.</summary>
    public double Cooldown { get; set; } = 0.25;
    /// <summary>Bonus for a full burst of hits, as a fraction of the points it scored.</summary>
    public double FullBonus { get; set; } = 0.25;
    /// <summary>Points taken per round of the burst that missed.</summary>
    public int MissPenalty { get; set; } = 10;
    /// <summary>How far a board already hit in this burst may have folded and still take a round.</summary>
    public double FollowUpFoldMax { get; set; } = 0.5;
    /// <summary>Largest sideways drift per round, theme px; its sign is rolled per burst.</summary>
    public double DriftMax { get; set; } = 6;
    /// <summary>Largest per-round jitter, theme px, either way.</summary>
    public double JitterMax { get; set; } = 4;
    /// <summary>Upward climb per round, theme px.</summary>
    public double ClimbPerRound { get; set; } = 8;
    /// <summary>Burst sound per number of rounds fired (e.g. 3 → "ar15_burst3").</summary>
    public Dictionary<int, string>? Sounds { get; set; }

    public double PickDrift(Random rng) => (rng.NextDouble() * 2 - 1) * DriftMax;

    public double PickJitter(Random rng) => (rng.NextDouble() * 2 - 1) * JitterMax;

    /// <summary>Where round k lands relative to the aim point: drift and climb grow with k, jitter is sideways.</summary>
    public (double dx, double dy) Offset(int k, double drift, double jitter) => (drift * k + jitter, -ClimbPerRound * k);

    public string? SoundFor(int rounds) => Sounds is not null && Sounds.TryGetValue(rounds, out var id) ? id : null;
}

/// <summary>Camera recoil of a weapon, in field px at 720 px height; new() is no recoil at all.</summary>
public sealed class RecoilDef
{
    public double KickX { get; set; }
    public double KickY { get; set; }
    public double ClimbPerShot { get; set; }
    public double ClimbMax { get; set; }
    public double ClimbWindowSeconds { get; set; }
    public double ClimbRecoverSeconds { get; set; }
    public double SettleSeconds { get; set; }
}

/// <summary>A level's adjustments to a difficulty preset. The defaults change nothing.</summary>
public sealed class LevelModifiers
{
    public int MaxAliveAdd { get; set; }
    /// <summary>The add never lifts MaxAlive past this (the Hard preset's 3 by default).</summary>
    public int MaxAliveCap { get; set; } = 3;
    public double FriendlyChanceAdd { get; set; }
    public double RiseScale { get; set; } = 1;
    public double LingerScale { get; set; } = 1;
    public double HideScale { get; set; } = 1;
    public double SpawnIntervalScale { get; set; } = 1;
    public double SlideChanceAdd { get; set; }
    /// <summary>The add never lifts SlideChance past this (the Hard preset's 0.5 by default).</summary>
    public double SlideChanceMax { get; set; } = 0.5;
    public double SlideTimeScale { get; set; } = 1;
    /// <summary>Spawn odds per depth tier ("far", "mid", "near"); null = even.</summary>
    public IReadOnlyDictionary<string, double>? TierWeights { get; set; }
    public double CivNearHostileBias { get; set; }
    public double ScoreMultiplier { get; set; } = 1;
}
