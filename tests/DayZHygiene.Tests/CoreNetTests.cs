/*
 * Runs Core's HTTP clients against a loopback listener by swapping their static endpoint
 * properties and restoring them in finally. The UDP rules query runs against a scripted socket.
 * The collection attribute keeps these tests from running in parallel with the others in
 * CoreProcessWide, since the swapped URLs and the cache files under LocalAppData are shared by the
 * whole process. Each handler returns a (status, body) pair that the test can change between
 * calls.
 */
using System.Text;
using System.Text.Json;
using DayZHygiene.Core;
using static DayZHygiene.Tests.CoreTestEnv;

namespace DayZHygiene.Tests;

// Core's network jobs against servers on this machine: the public server list and the tips worker
// over HTTP (their addresses are pointed at a loopback listener), and A2S_RULES over UDP.
[Collection(nameof(CoreProcessWide))]
public sealed class CoreNetTests
{
    /// <summary>
    /// After a good download the cache holds just the result array, not the wrapper object, and
    /// counts as fresh for an hour. A nonzero status returns its error text, an empty result counts
    /// as failure, and HTTP 503 gives a fixed message. None of these overwrite the cache, so Alpha
    /// still resolves through its query port.
    /// </summary>
    [Fact]
    public async Task ServerList_IsDownloadedIntoTheCache_AndApiErrorsKeepTheOldCache()
    {
        var reply = (200, """{"status":0,"result":[{"endpoint":{"ip":"1.2.3.4","port":27016},"gamePort":2302,"name":"Alpha"}]}""");
        string? agent = null;
        // The handler reads reply on each request, so reassigning it below changes the next
        // response.
        var (listener, url) = Serve((req, _) => { agent = req.UserAgent; return reply; });
        var saved = DzsaServerListFetch.ServerListUrl;
        DzsaServerListFetch.ServerListUrl = url + "/servers";
        try
        {
            var (ok, count, _) = await DzsaServerListFetch.DownloadAsync();

            Assert.True(ok);
            Assert.Equal(1, count);
            Assert.Equal("DayZHygiene/1.3", agent);
            Assert.StartsWith(LocalAppData, DzsaServerListFetch.HygieneCachePath);
            Assert.Equal(JsonValueKind.Array, JsonDocument.Parse(File.ReadAllText(DzsaServerListFetch.HygieneCachePath)).RootElement.ValueKind);
            Assert.Equal("Alpha", DayzServersCacheIndex.Load(DzsaServerListFetch.HygieneCachePath).Resolve("1.2.3.4", 2302)!.Name);
            Assert.False(DzsaServerListFetch.NeedsRefresh(TimeSpan.FromHours(1)));

            reply = (200, """{"status":3,"error":"rate limited"}""");
            Assert.Equal((false, 0, "rate limited"), await DzsaServerListFetch.DownloadAsync());
            reply = (200, """{"status":0,"result":[]}""");
            Assert.False((await DzsaServerListFetch.DownloadAsync()).Ok);
            reply = (503, "");
            Assert.Equal("Server list download failed (HTTP 503).", (await DzsaServerListFetch.DownloadAsync()).Message);
            Assert.Equal("Alpha", DayzServersCacheIndex.Load(DzsaServerListFetch.HygieneCachePath).Resolve("1.2.3.4", 27016)!.Name);
        }
        finally
        {
            DzsaServerListFetch.ServerListUrl = saved;
            listener.Close();
        }
    }

    /// <summary>
    /// A request with only LandingIp is rejected before anything is posted. The posted body uses
    /// camelCase names and leaves out null fields such as landingName. Tip ids are accepted as
    /// strings or numbers and "x" is dropped; their order is not fixed, so the test sorts them.
    /// </summary>
    [Fact]
    public async Task UnstuckTips_AreSharedAndFetched_FromTheWorker()
    {
        string? posted = null;
        var (listener, url) = Serve((req, body) =>
        {
            if (req.HttpMethod == "POST" && req.Url!.AbsolutePath == "/api/unstuck-tip")
                posted = body;
            return req.Url!.AbsolutePath switch
            {
                "/api/unstuck-tip" => (200, "{}"),
                "/api/unstuck-tips" => (200, """{"ok":true,"tips":[{"id":"2545327648"},{"id":1559212036},{"id":"x"}]}"""),
                _ => (404, ""),
            };
        });
        var saved = UnstuckTipService.WorkerBase;
        UnstuckTipService.WorkerBase = url;
        try
        {
            Assert.False(await UnstuckTipService.ShareAsync(new UnstuckTipShareRequest { LandingIp = "1.2.3.4" }));
            Assert.Null(posted);

            var shared = await UnstuckTipService.ShareAsync(new UnstuckTipShareRequest
            {
                LandingIp = "1.2.3.4", LandingPort = 2302, WorkshopIds = [111], RedirectIds = [111],
            });

            Assert.True(shared);
            using var doc = JsonDocument.Parse(posted!);
            Assert.Equal("1.2.3.4", doc.RootElement.GetProperty("landingIp").GetString());
            Assert.Equal(111UL, doc.RootElement.GetProperty("workshopIds")[0].GetUInt64());
            Assert.False(doc.RootElement.TryGetProperty("landingName", out _));

            var ids = await UnstuckTipService.GetTipWorkshopIdsAsync();
            Assert.Equal([2545327648UL, 1559212036UL], ids.Order().Reverse());
            Assert.True(File.Exists(Path.Combine(LocalAppData, "DayZHygiene", "unstuck-tips-cache.json")));
        }
        finally
        {
            UnstuckTipService.WorkerBase = saved;
            listener.Close();
        }
    }

    /// <summary>
    /// The first request carries the FF FF FF FF placeholder challenge. The socket answers with a
    /// 0x41 challenge reply, and the client must resend with those four bytes at offset 5. The
    /// query goes to gamePort + 247, so passing port - 247 reaches the test socket. Of the repeated
    /// 1559212036 only the first name, CF, is kept, and the overflow set on the table shows up as
    /// Truncated.
    /// </summary>
    [Fact]
    public async Task RulesQuery_ReadsTheModTable_AfterAChallenge_OnGamePortPlus247()
    {
        byte[] challenge = [0x11, 0x00, 0xFF, 0x22];
        var table = ModTable(overflow: 1, (1559212036, "CF"), (2545327648, "Dabs"), (1559212036, "again"));
        // The escaped table is split in two fragments, sent out of order, beside an ordinary rule.
        var half = table.Length / 2;
        var reply = Rules(("dedicated", Encoding.ASCII.GetBytes("1")), ("\u0002\u0002", table[half..]), ("\u0001\u0002", table[..half]));
        var requests = new List<byte[]>();
        // The first two requests are answered; later ones meet silence.
        using var server = new UdpServer(req =>
        {
            requests.Add(req);
            if (requests.Count > 2)
                return null;
            return req[5..9].SequenceEqual(challenge) ? reply : [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. challenge];
        });
        var port = server.Port;

        var result = await DayzRulesQuery.QueryModsAsync("127.0.0.1", port - 247, gamePort: port - 247, timeoutMs: 4000);

        Assert.NotNull(result);
        Assert.Equal(["1559212036 CF", "2545327648 Dabs"], result.Value.Mods.Select(m => $"{m.WorkshopId} {m.Name}"));
        Assert.True(result.Value.Truncated);
        Assert.Equal([0xFF, 0xFF, 0xFF, 0xFF, 0x56, 0xFF, 0xFF, 0xFF, 0xFF], requests[0]);
        // By now the socket ignores requests, so a direct query on its port times out after 300 ms
        // and yields null.
        Assert.Null(await DayzRulesQuery.QueryModsOnPortAsync("127.0.0.1", port, timeoutMs: 300));
    }
}
