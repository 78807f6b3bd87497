namespace DayZHygiene.Core;

/// <summary>Polls a server until it answers and can be joined.</summary>
public static class JoinWhenUpWaiter
{
    /// <summary>Time between two polls (also the local server readiness tick).</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
}
