namespace DayZHygiene.Core;

/// <summary>
/// Live-state rules the server list sorts by: offline rows sink, rows still waiting for their
/// first live answer come after the answered ones.
/// </summary>
public static class ServerListOnline
{
    /// <summary>Only a definite false (the live query went unanswered) counts as offline; unknown is not.</summary>
    public static bool IsOffline(bool? liveOnline) => liveOnline == false;

    /// <summary>
    /// True while no live pass has decided the row yet: no ping and no players known, and no
    /// "did not answer" verdict.
    /// </summary>
    public static bool IsCheckingLivePlayers(int? pingMs, int? players, bool? answered) =>
        answered != false && pingMs is null && players is null;
}
