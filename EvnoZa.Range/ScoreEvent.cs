/*
 * A flat record of one finished round's results. Its defaults cover game, difficulty, theme,
 * level, weapon and time, so only the counters need filling.
 */
namespace EvnoZa.Range;

public sealed class ScoreEvent
{
    public string GameId { get; set; } = WarehouseRangePanel.GameId;

    /// <summary>
    /// The defaults match the string forms of RangeSettings' "warehouse" theme and Medium
    /// difficulty.
    /// </summary>
    public string Difficulty { get; set; } = "Medium";

    public string ThemeId { get; set; } = "warehouse";

    public int Level { get; set; } = 1;

    public int Score { get; set; }

    public double Accuracy { get; set; }

    public int Streak { get; set; }

    public int Hits { get; set; }

    public int Misses { get; set; }

    public int Headshots { get; set; }

    public int CivHits { get; set; }

    public int ShotsFired { get; set; }

    public int MovingHits { get; set; }

    public string WeaponId { get; set; } = "9mm";

    public int Bursts { get; set; }

    public int FullBursts { get; set; }

    public int BurstBonus { get; set; }

    public int BurstDeductions { get; set; }

    public bool IsPersonalBest { get; set; }

    /// <summary>
    /// Both are nullable, so they can be left unset when they do not apply.
    /// </summary>
    public int? PreviousBest { get; set; }

    public int? UnlockedLevel { get; set; }

    /// <summary>
    /// The timestamp is taken in UTC when the object is constructed.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}
