namespace DayZHygiene.Core;

/// <summary>Progress of <see cref="WorkshopDeleter.DeleteMarkedAsync"/>.</summary>
public sealed class DeleteProgress
{
    public string Phase { get; init; } = "";
    public string Detail { get; init; } = "";
    public int Current { get; init; }
    public int Total { get; init; }
    /// <summary>Current / Total, 0 to 1 (0 when there is no total).</summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp(Current / (double)Total, 0, 1);
}
