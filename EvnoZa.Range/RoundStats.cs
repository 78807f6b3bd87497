/*
 * Accumulates the counters for a single round. Accuracy is computed from them each time it is
 * read.
 */
namespace EvnoZa.Range;

public sealed class RoundStats
{
    /// <summary>
    /// Stores the difficulty as its name, "Medium", rather than as the enum value.
    /// </summary>
    public string Difficulty { get; set; } = nameof(EvnoZa.Range.Difficulty.Medium);

    public int Score { get; set; }

    public int Streak { get; set; }

    public int BestStreak { get; set; }

    public int Hits { get; set; }

    public int Misses { get; set; }

    public int FriendlyHits { get; set; }

    public int Headshots { get; set; }

    public int ShotsFired { get; set; }

    public int MovingHits { get; set; }

    public int Bursts { get; set; }

    public int FullBursts { get; set; }

    public int BurstBonus { get; set; }

    public int BurstDeductions { get; set; }

    /// <summary>
    /// For example, 7 hits from 10 shots gives 0.7. With no shots fired it returns 0 instead of
    /// dividing by zero.
    /// </summary>
    public double Accuracy =>
        ShotsFired > 0 ? Hits / (double)ShotsFired : 0;
}
