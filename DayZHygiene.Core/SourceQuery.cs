using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace DayZHygiene.Core;

/// <summary>One <c>A2S_INFO</c> answer: what the server browser shows for a live server.</summary>
public sealed class SourceInfo
{
    public string? Name { get; init; }
    public string? Map { get; init; }
    public int Players { get; init; }
    public int MaxPlayers { get; init; }
    /// <summary>Round trip of the request that got the info reply, in milliseconds.</summary>
    public int PingMs { get; init; }
    /// <summary>The visibility byte: the server asks for a password to join.</summary>
    public bool PasswordRequired { get; init; }
}

/// <summary>
/// Queries name, map, players and password of a live DayZ server via Source-engine
/// <c>A2S_INFO</c>; the sibling of <see cref="DayzRulesQuery"/>, which reads the mod list.
/// </summary>
public static class SourceQuery
{
    private static readonly byte[] InfoPayload = Encoding.ASCII.GetBytes("Source Engine Query\0");

    /// <summary>
    /// Query many servers at once. <paramref name="onResult"/> is called, on a worker thread, once
    /// for each target that answered; silent targets are not reported.
    /// </summary>
    /// <param name="burst">Send each request datagram several times, so one lost packet does not
    /// cost the answer (used for the retry of targets that stayed silent).</param>
    public static async Task QueryManyAsync(
        IReadOnlyList<(string Key, string Ip, int Port, int? GamePort)> targets,
        Action<string, SourceInfo> onResult,
        int timeoutMs = 1200,
        int maxConcurrent = 16,
        bool burst = false)
    {
        using var gate = new SemaphoreSlim(Math.Max(1, maxConcurrent));
        var tasks = targets.Select(async t =>
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var info = await QueryTargetAsync(t.Ip, t.Port, t.GamePort, timeoutMs, burst)
                    .ConfigureAwait(false);
                if (info != null)
                    onResult(t.Key, info);
            }
            finally
            {
                gate.Release();
            }
        }).ToList();

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the query port first, then the game port and the game port + 247, as
    /// <see cref="DayzRulesQuery.QueryModsAsync"/> does.
    /// </summary>
    private static async Task<SourceInfo?> QueryTargetAsync(
        string ip, int port, int? gamePort, int timeoutMs, bool burst)
    {
        var ports = new List<int>();
        void Add(int p) { if (p > 0 && p <= 65535 && !ports.Contains(p)) ports.Add(p); }

        Add(port);
        if (gamePort is { } gp) { Add(gp); Add(gp + 247); }

        foreach (var p in ports)
        {
            var info = await QueryCoreAsync(ip, p, timeoutMs, burst, default).ConfigureAwait(false);
            if (info != null)
                return info;
        }

        return null;
    }

    /// <summary>Query a single UDP port for A2S_INFO; null when the server is silent or the reply is malformed.</summary>
    public static Task<SourceInfo?> QueryInfoAsync(
        string ip, int port, int timeoutMs = 2000, CancellationToken ct = default) =>
        QueryCoreAsync(ip, port, timeoutMs, false, ct);

    private static async Task<SourceInfo?> QueryCoreAsync(
        string ip, int port, int timeoutMs, bool burst, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ip) || port <= 0 || port > 65535)
            return null;

        try
        {
            using var udp = new UdpClient();

            // Both round trips together are capped at timeoutMs, as in DayzRulesQuery.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(timeoutMs);

            var sw = Stopwatch.StartNew();
            var reply = await ExchangeAsync(udp, ip, port, BuildInfo(null), burst, null, timeout.Token)
                .ConfigureAwait(false);
            if (reply == null)
                return null;

            // Newer servers answer the first request with a challenge ('A'); the request is sent
            // again with the four challenge bytes appended.
            if (reply[4] == 0x41 && reply.Length >= 9)
            {
                var challenge = reply[5..9];
                sw.Restart();
                // Copies of a burst bring more challenge replies; those are skipped while waiting.
                reply = await ExchangeAsync(udp, ip, port, BuildInfo(challenge), burst,
                        burst ? 0x41 : null, timeout.Token)
                    .ConfigureAwait(false);
                if (reply == null)
                    return null;
            }

            var pingMs = (int)Math.Max(0, sw.ElapsedMilliseconds);
            // After any challenge round the reply must be the info payload ('I').
            if (reply[4] != 0x49)
                return null;

            return ParseInfo(reply, pingMs);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] BuildInfo(byte[]? challenge)
    {
        var req = new byte[5 + InfoPayload.Length + (challenge?.Length ?? 0)];
        req[0] = req[1] = req[2] = req[3] = 0xFF;
        req[4] = 0x54; // A2S_INFO
        InfoPayload.CopyTo(req, 5);
        challenge?.CopyTo(req, 5 + InfoPayload.Length);
        return req;
    }

    /// <summary>
    /// Sends the request (three copies when bursting) and returns the first single-packet reply,
    /// skipping replies of type <paramref name="skipType"/>.
    /// </summary>
    private static async Task<byte[]?> ExchangeAsync(
        UdpClient udp, string ip, int port, byte[] request, bool burst, byte? skipType, CancellationToken ct)
    {
        int copies = burst ? 3 : 1;
        for (int i = 0; i < copies; i++)
            await udp.SendAsync(request, request.Length, ip, port).WaitAsync(ct).ConfigureAwait(false);

        while (true)
        {
            var result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
            var buf = result.Buffer;
            // Only the simple header FF FF FF FF is accepted; split replies are not reassembled.
            if (buf.Length < 5 || buf[0] != 0xFF || buf[1] != 0xFF || buf[2] != 0xFF || buf[3] != 0xFF)
                return null;
            if (skipType is { } skip && buf[4] == skip)
                continue;
            return buf;
        }
    }

    /// <summary>
    /// Reply layout after the type byte: protocol, name, map, folder, game (zero-terminated
    /// strings), app id (2 bytes), players, max players, bots, server type, environment,
    /// visibility. A reply that ends early is malformed.
    /// </summary>
    private static SourceInfo? ParseInfo(byte[] data, int pingMs)
    {
        int pos = 6; // header(4) + type(1) + protocol(1)
        if (!ReadString(data, ref pos, out var name)) return null;
        if (!ReadString(data, ref pos, out var map)) return null;
        if (!ReadString(data, ref pos, out _)) return null; // folder
        if (!ReadString(data, ref pos, out _)) return null; // game
        pos += 2; // app id
        if (pos + 6 > data.Length) return null;
        int players = data[pos];
        int maxPlayers = data[pos + 1];
        // bots, server type and environment are skipped; visibility 1 means a password is needed.
        bool password = data[pos + 5] != 0;

        return new SourceInfo
        {
            Name = name,
            Map = map,
            Players = players,
            MaxPlayers = maxPlayers,
            PingMs = pingMs,
            PasswordRequired = password,
        };
    }

    private static bool ReadString(byte[] data, ref int pos, out string value)
    {
        value = "";
        if (pos >= data.Length) return false;
        int start = pos;
        while (pos < data.Length && data[pos] != 0)
            pos++;
        if (pos >= data.Length) return false;
        value = Encoding.UTF8.GetString(data, start, pos - start);
        pos++;
        return true;
    }
}
