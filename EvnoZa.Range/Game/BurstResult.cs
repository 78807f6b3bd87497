namespace EvnoZa.Range.Game;

/// <summary>
/// Outcome of one burst of fire: how many rounds went out, how many connected (and on whom),
/// the points earned and deducted, and the short text shown in the popup.
/// </summary>
public sealed record BurstResult(
    int Rounds,
    int Count,
    int Hits,
    int CivHits,
    int Misses,
    int Headshots,
    int HitPoints,
    int Bonus,
    int Deduction,
    bool Full)
{
    /// <summary>
    /// Bonus is added and deduction subtracted, so the net can go negative when civilian hits
    /// outweigh points.
    /// </summary>
    public int Net => HitPoints + Bonus - Deduction;
    /// <summary>
    /// The earned part shows only when positive and the deduction only when above zero; for example
    /// 3/5, 40 points, 10 deducted gives "3/5  +40  −10".
    /// </summary>
    public string PopupText =>
        $"{Hits}/{Rounds}" +
        (Full ? " BURST" : "") +
        (HitPoints + Bonus > 0 ? $"  +{HitPoints + Bonus}" : "") +
        (Deduction > 0 ? $"  −{Deduction}" : "");
}
