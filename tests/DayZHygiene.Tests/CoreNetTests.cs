using System.Net;
using System.Net.Sockets;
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
    // Serves each request with the given handler until the test ends.
    private static (HttpListener Listener, string BaseUrl) Serve(Func<HttpListenerRequest, string, (int Status, string Body)> handle)
    {
        var baseUrl = $"http://127.0.0.1:{FreeTcpPort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var (status, reply) = handle(ctx.Request, body);
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(reply);
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
        return (listener, baseUrl.TrimEnd('/'));
    }

    [Fact]
    public async Task ServerList_IsDownloadedIntoTheCache_AndApiErrorsKeepTheOldCache()
    {
        var reply = (200, """{"status":0,"result":[{"endpoint":{"ip":"1.2.3.4","port":27016},"gamePort":2302,"name":"Alpha"}]}""");
        string? agent = null;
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

    [Fact]
    public async Task RulesQuery_ReadsTheModTable_AfterAChallenge_OnGamePortPlus247()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        byte[] challenge = [0x11, 0x00, 0xFF, 0x22];
        var table = ModTable(overflow: 1, (1559212036, "CF"), (2545327648, "Dabs"), (1559212036, "again"));
        // The escaped table is split in two fragments, sent out of order, beside an ordinary rule.
        var half = table.Length / 2;
        var reply = Rules(("dedicated", Encoding.ASCII.GetBytes("1")), ("\u0002\u0002", table[half..]), ("\u0001\u0002", table[..half]));
        var requests = new List<byte[]>();
        _ = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                var r = await server.ReceiveAsync();
                requests.Add(r.Buffer);
                byte[] answer = r.Buffer[5..9].SequenceEqual(challenge) ? reply : [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. challenge];
                await server.SendAsync(answer, r.RemoteEndPoint);
            }
        });

        var result = await DayzRulesQuery.QueryModsAsync("127.0.0.1", port - 247, gamePort: port - 247, timeoutMs: 4000);

        Assert.NotNull(result);
        Assert.Equal(["1559212036 CF", "2545327648 Dabs"], result.Value.Mods.Select(m => $"{m.WorkshopId} {m.Name}"));
        Assert.True(result.Value.Truncated);
        Assert.Equal([0xFF, 0xFF, 0xFF, 0xFF, 0x56, 0xFF, 0xFF, 0xFF, 0xFF], requests[0]);
        Assert.Null(await DayzRulesQuery.QueryModsOnPortAsync("127.0.0.1", port, timeoutMs: 300));
    }

    // The DayZ binary mod table with the 01 escapes: flags, field mask 1 (one 4-byte field),
    // then per mod a 4-byte hash, id length, the id little-endian, name length and name.
    private static byte[] ModTable(byte overflow, params (ulong Id, string Name)[] mods)
    {
        var raw = new List<byte> { 1, overflow, 1, 0, 9, 9, 9, 9, (byte)mods.Length };
        foreach (var (id, name) in mods)
        {
            raw.AddRange([0, 0xFF, 1, 2, 4]);
            raw.AddRange(BitConverter.GetBytes((uint)id));
            raw.Add((byte)name.Length);
            raw.AddRange(Encoding.UTF8.GetBytes(name));
        }

        var escaped = new List<byte>();
        foreach (var b in raw)
            escaped.AddRange(b switch { 1 => [1, 1], 0 => [1, 2], 0xFF => [1, 3], _ => [b] });
        return escaped.ToArray();
    }

    private static byte[] Rules(params (string Name, byte[] Value)[] rules)
    {
        var bytes = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x45, (byte)rules.Length, 0 };
        foreach (var (name, value) in rules)
        {
            bytes.AddRange(Encoding.Latin1.GetBytes(name));
            bytes.Add(0);
            bytes.AddRange(value);
            bytes.Add(0);
        }

        return bytes.ToArray();
    }
}
