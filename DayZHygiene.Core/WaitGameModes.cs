/*
 * Holds constant string identifiers plus four enums of options for the arcade wait game: mode,
 * difficulty, hide depth and reveal kind. No enum here pins its values, so the first member of
 * each (Snap, Easy, Near, Rise) is its default.
 */
using System;
using System.Text.Json;

namespace DayZHygiene.Core
{
    public static class WaitGameIds
    {
        public const string SnapV1 = "evnoza-snap-v1";
        public const string RangeV1 = "evnoza-range-v1";
        public const string ArcadeShell = "evnoza";
    }

    /// <summary>Arcade minigame modes.</summary>
    public enum WaitGameMode
    {
        Snap,
        Drift,
        Multi,
        Precision,
        Range,
    }

    public enum WaitGameDifficulty
    {
        Easy,
        Medium,
        Hard,
    }

    public enum WaitGameHideDepth
    {
        Near,
        Mid,
        Far,
    }

    public enum WaitGameRevealKind
    {
        Rise,
        SlideLeft,
        SlideRight,
    }
}
