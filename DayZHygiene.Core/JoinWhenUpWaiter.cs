namespace DayZHygiene.Core;

/// <summary>
/// Polls a server (A2S_INFO) until it answers and can be joined on several polls in a row, so a
/// join is not sent into a server that is still starting or locked for a restart.
/// </summary>
public static class JoinWhenUpWaiter
{
    public enum Phase
    {
        /// <summary>Silent, locked or full; polling goes on.</summary>
        Waiting,
        /// <summary>Answered and open on enough polls in a row; settling before the join.</summary>
        ServerReady,
        /// <summary>The wait is over; the caller joins now.</summary>
        Joining,
    }

    /// <summary>
    /// One report of the wait. Streak counts the polls in a row that found the server joinable;
    /// LockedWaiting is true while it answers but asks for a password although it is public.
    /// </summary>
    public sealed record Progress(Phase Phase, int Streak, int StreakNeeded, bool LockedWaiting);

    /// <summary>Time between two polls (also the local server readiness tick). Tests shorten it.</summary>
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Joinable polls in a row before the server counts as up.</summary>
    public const int StreakNeeded = 3;

    private enum ServerState { Silent, Locked, Full, Open }

    public static async Task WaitUntilReadyAsync(
        string ip,
        int queryPort,
        int? gamePort,
        bool expectPublic,
        Action<Progress> onProgress,
        CancellationToken ct)
    {
        var streak = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var state = await ProbeAsync(ip, queryPort, gamePort, expectPublic, ct).ConfigureAwait(false);
            streak = state == ServerState.Open ? streak + 1 : 0;
            if (streak >= StreakNeeded)
                break;
            onProgress(new Progress(Phase.Waiting, streak, StreakNeeded, state == ServerState.Locked));
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }

        onProgress(new Progress(Phase.ServerReady, streak, StreakNeeded, false));
        // One more interval lets the server finish loading before clients connect.
        await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        onProgress(new Progress(Phase.Joining, streak, StreakNeeded, false));
    }

    /// <summary>True when the server cannot be joined right now (silent, locked or full), so the join waits for it.</summary>
    public static async Task<bool> NeedsAutoJoinAsync(string ip, int queryPort, int? gamePort, bool expectPublic) =>
        await ProbeAsync(ip, queryPort, gamePort, expectPublic, CancellationToken.None).ConfigureAwait(false)
            != ServerState.Open;

    private static async Task<ServerState> ProbeAsync(
        string ip, int queryPort, int? gamePort, bool expectPublic, CancellationToken ct)
    {
        var timeoutMs = (int)Math.Clamp(PollInterval.TotalMilliseconds, 300, 2000);
        // The game port is asked only when the query port stays silent.
        var info = await SourceQuery.QueryInfoAsync(ip, queryPort, timeoutMs, ct).ConfigureAwait(false);
        if (info is null && gamePort is { } gp && gp != queryPort)
            info = await SourceQuery.QueryInfoAsync(ip, gp, timeoutMs, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        if (info is null)
            return ServerState.Silent;
        // A public server that asks for a password is locked during a restart.
        if (expectPublic && info.PasswordRequired)
            return ServerState.Locked;
        if (info.MaxPlayers > 0 && info.Players >= info.MaxPlayers)
            return ServerState.Full;
        return ServerState.Open;
    }
}
