/*
 * Holds one best result: its score, accuracy, streak, headshots and UTC time.
 */
namespace DayZHygiene.Core;

public sealed class WaitGameRangeBest
{
    public int Score { get; set; }
    public double Accuracy { get; set; }
    public int BestStreak { get; set; }
    public int Headshots { get; set; }
    public DateTimeOffset AchievedUtc { get; set; }
}
