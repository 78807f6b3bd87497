namespace EvnoZa.Range.Game;

/// <summary>
/// The magazine's pips in rows of at most MaxPerRow, the rows evened out (30 rounds → 2 × 15).
/// Pips fill row by row; the first Ammo of them are lit.
/// </summary>
public sealed class PipLayout
{
    public const int MaxPerRow = 20;

    private PipLayout(int mag)
    {
        Mag = Math.Max(0, mag);
        Rows = Math.Max(1, (Mag + MaxPerRow - 1) / MaxPerRow);
        PerRow = (Mag + Rows - 1) / Rows;
    }

    public static PipLayout For(int mag) => new(mag);

    public int Mag { get; }
    public int Rows { get; }
    public int PerRow { get; }

    public int CountInRow(int row) => row < 0 || row >= Rows ? 0 : Math.Min(PerRow, Mag - row * PerRow);

    public bool Lit(int row, int col, int ammo) => row * PerRow + col < ammo;

    /// <summary>Stacked rows use shorter pips so the block stays about one pip tall.</summary>
    public double PipH(HudMetrics m) => Rows > 1 ? m.PipH * 0.6 : m.PipH;

    public double RowGap(HudMetrics m) => m.PipGap;

    public double Width(HudMetrics m) => PerRow * (m.PipW + m.PipGap);

    public double Height(HudMetrics m) => Rows * PipH(m) + (Rows - 1) * RowGap(m);
}
