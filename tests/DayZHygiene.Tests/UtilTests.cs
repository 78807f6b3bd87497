/*
 * Tests the server query, Workshop, list, host note, tip and backup helpers against loopback
 * servers and files the tests create themselves. UdpServer and Serve stand up local UDP and HTTP
 * endpoints whose handler lambdas decide the reply for each request, so every protocol case is
 * chosen in the test. The first class keeps its files in its own temporary folder, which it
 * deletes on dispose. The second class changes UnstuckTipService.WorkerBase and the real data
 * files, so every test there puts back what it changed in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DayZHygiene.Core;
using static DayZHygiene.Tests.CoreTestEnv;

namespace DayZHygiene.Tests;

// The live query (A2S_INFO against loopback UDP servers the tests run), the Workshop helpers and
// the list rules; none of them touches process-wide state.
public sealed class UtilQueryTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, because xUnit makes a new instance for each test; Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = NewDir("util-");

    public void Dispose()
    {
        // A folder still held open by another process should not fail a test that already passed,
        // so only IOException is swallowed.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// The token the fake server hands out; the second request must echo exactly these four bytes
    /// to get the info reply.
    /// </summary>
    private static readonly byte[] Challenge = [1, 2, 3, 4];

    /// <summary>
    /// Four 0xFF bytes mark a single-packet reply, followed by the type byte and then the
    /// challenge, so the client has to echo it back.
    /// </summary>
    private static byte[] ChallengeReply() => [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. Challenge];

    /// <summary>A server that asks for the challenge first, as current DayZ servers do.</summary>
    private static byte[]? Answer(byte[] req, string name = "Alpha")
    {
        // 25 bytes is the shortest valid request: four 0xFF bytes, the type byte at index 4, and
        // the 20 bytes of "Source Engine Query\0" checked in the test below.
        if (req.Length < 25 || req[4] != 0x54) return null;
        // A request of exactly 25 bytes carries no challenge yet, so the server asks for one
        // instead of answering.
        if (req.Length == 25) return ChallengeReply();
        // Anything after byte 25 must equal the issued challenge; a wrong echo gets no reply, so
        // the client would time out.
        return req.AsSpan(25).SequenceEqual(Challenge) ? InfoReply(name, "chernarusplus", 12, 60, true) : null;
    }

    [Fact]
    public async Task QueryInfo_AnswersTheChallenge_AndReadsNameMapPlayersPassword()
    {
        // The handler can run on several threads, so adding requests to the list is done under a
        // lock.
        var requests = new List<byte[]>();
        using var server = new UdpServer((req, _) =>
        {
            lock (requests) requests.Add(req);
            return Task.FromResult(Answer(req));
        });

        // The 10-second timeout is only a ceiling; on loopback the two round trips finish far
        // sooner.
        var info = await SourceQuery.QueryInfoAsync("127.0.0.1", server.Port, 10_000);

        Assert.NotNull(info);
        Assert.Equal(("Alpha", "chernarusplus", 12, 60, true),
            (info.Name, info.Map, info.Players, info.MaxPlayers, info.PasswordRequired));
        // The measured ping cannot be negative or longer than the timeout that was allowed.
        Assert.InRange(info.PingMs, 0, 10_000);
        // Exactly one challenge round, then the info request with the challenge appended after the
        // 25-byte base.
        Assert.Equal(2, requests.Count);
        Assert.Equal("Source Engine Query\0", Encoding.ASCII.GetString(requests[0], 5, 20));
        Assert.Equal(Challenge, requests[1][25..]);
    }

    [Theory]
    [InlineData("silent")]      // no reply within the timeout
    [InlineData("truncated")]   // the info reply ends inside the player bytes
    [InlineData("rechallenge")] // a second challenge instead of the info
    [InlineData("split")]       // a multi-packet header, which is not reassembled
    [InlineData("rules")]       // a reply of another type
    public async Task QueryInfo_GivesNull_ForSilenceAndMalformedReplies(string mode)
    {
        // Each mode gives the same reply to every request, so the query never gets a usable info
        // reply.
        using var server = new UdpServer((req, _) => Task.FromResult<byte[]?>(mode switch
        {
            "silent" => null,
            "truncated" => InfoReply("Alpha", "chernarusplus", 1, 2, false)[..^16],
            "rechallenge" => ChallengeReply(),
            "split" => [0xFE, 0xFF, 0xFF, 0xFF, 0x49, 0, 0, 0],
            _ => [0xFF, 0xFF, 0xFF, 0xFF, 0x45, 0, 0],
        }));

        var started = DateTime.UtcNow;
        Assert.Null(await SourceQuery.QueryInfoAsync("127.0.0.1", server.Port, 600));
        // A 600 ms timeout must really end the query; the 15-second bound leaves room for a slow
        // test machine while still catching a query that hangs.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task QueryMany_KeepsToMaxConcurrent_ReportsOnlyAnswers_AndFallsBackToTheGamePort()
    {
        // pending counts requests currently inside the handler; maxPending keeps the highest count
        // seen.
        int pending = 0, maxPending = 0;
        using var server = new UdpServer(async (req, _) =>
        {
            var now = Interlocked.Increment(ref pending);
            // The increment is atomic, but comparing and storing the maximum takes two steps, so
            // it needs a lock.
            lock (this) maxPending = Math.Max(maxPending, now);
            // Holding each request for 60 ms makes requests overlap if the client sends more than
            // it should at once.
            await Task.Delay(60);
            Interlocked.Decrement(ref pending);
            return Answer(req, "S");
        });
        // Bound but never answering, so the query times out rather than meeting a closed port.
        using var mute = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var mutePort = ((IPEndPoint)mute.Client.LocalEndPoint!).Port;

        // Six targets hit the answering server directly. viaGame first tries the mute port and
        // then its fourth element, the server's port. silent has no fallback.
        var targets = Enumerable.Range(0, 6)
            .Select(i => ($"k{i}", "127.0.0.1", server.Port, (int?)null))
            .Append(("viaGame", "127.0.0.1", mutePort, server.Port))
            .Append(("silent", "127.0.0.1", mutePort, null))
            .ToList();
        var answered = new List<string>();

        await SourceQuery.QueryManyAsync(targets, (key, info) =>
        {
            Assert.Equal("S", info.Name);
            lock (answered) answered.Add(key);
        }, timeoutMs: 5000, maxConcurrent: 2);

        // silent is missing because neither of its ports answered. viaGame is present only because
        // the fallback port was tried. Order() sorts the keys, because answers arrive in any
        // order.
        Assert.Equal(["k0", "k1", "k2", "k3", "k4", "k5", "viaGame"], answered.Order());
        // With maxConcurrent 2, at most two handler calls may overlap at a time; at least one is
        // always counted.
        Assert.InRange(maxPending, 1, 2);
    }

    [Fact]
    public async Task QueryMany_Burst_SurvivesALostRequest()
    {
        // Drops the first datagram of every client socket, as a lossy line would.
        var seen = new HashSet<IPEndPoint>();
        // Each client socket is told apart by its source endpoint; the first datagram from each
        // one is dropped.
        using var server = new UdpServer((req, from) =>
        {
            lock (seen)
                if (seen.Add(from)) return Task.FromResult<byte[]?>(null);
            return Task.FromResult(Answer(req));
        });
        var target = new List<(string, string, int, int?)> { ("a", "127.0.0.1", server.Port, null) };

        // The callback counts answers. With maxConcurrent 1 the callbacks run one at a time, so a
        // plain increment is enough.
        var plain = 0;
        // Without burst, the dropped first datagram leaves nothing to answer within 1.5 s, so this
        // count is expected to stay 0.
        await SourceQuery.QueryManyAsync(target, (_, _) => plain++, timeoutMs: 1500, maxConcurrent: 1, burst: false);
        var burst = 0;
        // With burst the query is expected to get past the lost datagram and report one answer.
        await SourceQuery.QueryManyAsync(target, (_, _) => burst++, timeoutMs: 10_000, maxConcurrent: 1, burst: true);

        Assert.Equal((0, 1), (plain, burst));
    }

    [Fact]
    public void WorkshopScanner_ReadsTheNameFromMetaCpp()
    {
        // Three mod folders: one with a name line, one without meta.cpp, and one whose meta.cpp
        // has no name, to match the cases asserted below.
        Write(_dir, "111/meta.cpp", "protocol = 1;\npublishedid = 111;\nname = \"Cool Mod\";\n");
        Write(_dir, "222/addons/x.pbo", "");
        Write(_dir, "333/meta.cpp", "publishedid = 333;\n");

        Assert.Equal("Cool Mod", WorkshopScanner.TryResolveName(_dir, 111));
        Assert.Null(WorkshopScanner.TryResolveName(_dir, 222)); // no meta.cpp
        Assert.Null(WorkshopScanner.TryResolveName(_dir, 333)); // no name line
        Assert.Null(WorkshopScanner.TryResolveName(_dir, 444)); // not downloaded
        Assert.Null(WorkshopScanner.TryResolveName(null, 111));
        // Only the query-string ending of the link is checked, not the host in front of it.
        Assert.EndsWith("?id=111", WorkshopScanner.SteamWorkshopUrl(111));
    }

    [Fact]
    public async Task DefenderScan_OffWindows_ReportsThatItDidNotRun()
    {
        // On Windows this test does nothing; it only checks the result when the scanner cannot
        // run.
        if (OperatingSystem.IsWindows()) return;
        Write(_dir, "111/meta.cpp", "name = \"A\";");

        var mods = await WorkshopDefenderScan.ScanModFoldersAsync(_dir, [111], CancellationToken.None, true);
        var root = await WorkshopDefenderScan.ScanFolderAsync(_dir);

        // Both the per-mod scan and the folder scan must report that they did not run, and must
        // not report threats.
        Assert.All(new[] { mods, root }, r => Assert.Equal((false, false), (r.Ran, r.ThreatsFound)));
        Assert.Contains("did not run", mods.Message);
    }

    [Theory]
    [InlineData("battleye,privHive,1.26.159040", ServerAudienceFilter.Community, true)]
    [InlineData("battleye,privHive,official,1.26", ServerAudienceFilter.Official, false)] // privHive wins
    [InlineData("battleye,officialHive,1.26.159040", ServerAudienceFilter.Official, true)]
    [InlineData("battleye,officialHive,1.26.159040", ServerAudienceFilter.Community, false)]
    [InlineData("", ServerAudienceFilter.Official, false)] // not in the cache: not official
    [InlineData("", ServerAudienceFilter.Community, true)]
    [InlineData("", ServerAudienceFilter.All, true)]
    public void VersionFilter_MatchesTheHiveTag(string version, ServerAudienceFilter audience, bool match) =>
        Assert.Equal(match, VersionFilterMatcher.MatchesAudience(version, audience));

    /// <summary>
    /// IsOffline uses only the online flag; IsCheckingLivePlayers uses ping, players and answered,
    /// as the tuple shows.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, null, false, true)]   // nothing known yet: still checking
    [InlineData(false, null, null, false, true, false)] // pass done, no answer: offline, not checking
    [InlineData(true, 40, 10, true, false, false)]
    [InlineData(null, null, 3, null, false, false)]     // players known
    public void ServerListOnline_OfflineAndChecking(bool? online, int? ping, int? players, bool? answered, bool offline, bool checking) =>
        Assert.Equal((offline, checking),
            (ServerListOnline.IsOffline(online), ServerListOnline.IsCheckingLivePlayers(ping, players, answered)));
}

// Stores under LocalAppData\DayZHygiene and services reached through the process-wide worker
// address: these run alone.
[Collection(nameof(CoreProcessWide))]
public sealed class UtilStoreTests
{
    [Fact]
    public async Task HostNotes_FetchCacheIndexAndCuratedMaps()
    {
        var (listener, url) = Serve((req, _) => (req.Url!.AbsolutePath, req.QueryString["ip"]) switch
        {
            ("/api/host-note", "10.0.0.1") => (200, """{"tagline":"PvE","about":"  ","discord":"https://d.example/x"}"""),
            ("/api/host-note", _) => (404, ""),
            ("/api/host-notes", _) => (200, """{"ips":["10.0.0.1"],"maps":{"10.0.0.3":"https://map.example/c"}}"""),
            _ => (500, ""),
        });
        var saved = UnstuckTipService.WorkerBase;
        // The note service builds its URLs from this shared value, which is why this class runs
        // alone; the old value is put back in finally.
        UnstuckTipService.WorkerBase = url;
        try
        {
            // Before any fetch the cache does not know, so PeekHasNote gives null rather than
            // false.
            Assert.Null(ServerHostNoteService.PeekHasNote("10.0.0.1"));
            var note = await ServerHostNoteService.FetchNoteAsync("10.0.0.1");
            Assert.NotNull(note);
            // The about text that is only whitespace comes back as null, and a note from the
            // worker is not marked as a gift.
            Assert.Equal(("PvE", null, "https://d.example/x", false), (note.Tagline, note.About, note.Discord, note.IsHygieneGift));
            Assert.Equal("PvE", ServerHostNoteService.PeekNote("10.0.0.1")?.Tagline);
            Assert.Contains("10.0.0.1", ServerHostNoteService.ListLocalNoteIps());

            Assert.Null(await ServerHostNoteService.FetchNoteAsync("10.0.0.2"));
            // A 404 is remembered as no note, so PeekHasNote now gives false instead of null.
            Assert.False(ServerHostNoteService.PeekHasNote("10.0.0.2"));

            Assert.Equal(["10.0.0.1"], await ServerHostNoteService.ListKnownNoteIpsAsync());
            var has = await ServerHostNoteService.QueryHasNotesAsync(["10.0.0.1", "10.0.0.2", "10.0.0.3"]);
            Assert.Equal([true, false, true], new[] { has["10.0.0.1"], has["10.0.0.2"], has["10.0.0.3"] });
            // No card of its own: the curated map link becomes a gift card.
            var gift = await ServerHostNoteService.FetchNoteAsync("10.0.0.3");
            // The gift card carries the map and no tagline.
            Assert.Equal(("https://map.example/c", true, null), (gift?.Map, gift?.IsHygieneGift, gift?.Tagline));
            var own = HostNoteCurated.Merge("10.0.0.3", new ServerHostNote { Tagline = "own" });
            // A card of the host's own keeps its tagline, gets the curated map, and is not marked
            // as a gift.
            Assert.Equal(("own", "https://map.example/c", false), (own?.Tagline, own?.Map, own?.IsHygieneGift));
            Assert.Null(HostNoteCurated.Merge("10.0.0.9", null));

            // Cancellation is passed on; an unreachable worker leaves the cached card.
            using var cts = new CancellationTokenSource();
            cts.Cancel();
            // An already cancelled token makes the fetch throw instead of returning a result.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ServerHostNoteService.FetchNoteAsync("10.0.0.1", cts.Token));
            listener.Stop();
            // Once the listener is stopped the worker cannot be reached, and the note cached from
            // the first fetch is returned.
            Assert.Equal("PvE", (await ServerHostNoteService.FetchNoteAsync("10.0.0.1"))?.Tagline);
        }
        finally
        {
            UnstuckTipService.WorkerBase = saved;
            // Close is needed even after the Stop above, and also when an assertion failed first.
            listener.Close();
        }
    }

    [Fact]
    public void HostNote_Demo_IsRecognisedByAddressSourceOrSearch()
    {
        // The first entry matches by address and port alone; the next two differ only in Source.
        Assert.True(ServerHostNote.IsDemoEntry(new ActiveServerEntry { Ip = "203.0.113.15", Port = 27016 }));
        Assert.True(ServerHostNote.IsDemoEntry(new ActiveServerEntry { Ip = "1.2.3.4", Source = "hygiene-demo" }));
        Assert.False(ServerHostNote.IsDemoEntry(new ActiveServerEntry { Ip = "1.2.3.4", Source = "dayz-servers-cache" }));
        // Spaces around the search are ignored, but a shortened word does not match.
        Assert.True(ServerHostNote.IsDemoSearch(" Demo "));
        Assert.False(ServerHostNote.IsDemoSearch("dem"));
    }

    [Fact]
    public async Task TipSubmit_PostsTheTipAsJson_AndReportsServerErrors()
    {
        // The handler reads this captured variable on each request, so changing it later changes
        // the status of the next reply.
        var status = 200;
        var bodies = new List<string>();
        var (listener, url) = Serve((_, body) =>
        {
            lock (bodies) bodies.Add(body);
            return (status, "");
        });
        try
        {
            var ok = await TipSubmitter.SubmitAsync(url + "/api/tip",
                new TipSubmitPayload { Tip = " Drink from wells. ", Name = " ", AppVersion = "1.2.3" });
            Assert.True(ok.Ok);
            using var doc = JsonDocument.Parse(Assert.Single(bodies));
            // The tip is sent trimmed, and a name that is only whitespace is left out of the JSON.
            Assert.Equal("Drink from wells.", doc.RootElement.GetProperty("tip").GetString());
            Assert.Equal("1.2.3", doc.RootElement.GetProperty("appVersion").GetString());
            Assert.False(doc.RootElement.TryGetProperty("name", out _));

            status = 500;
            var failed = await TipSubmitter.SubmitAsync(url + "/api/tip", new TipSubmitPayload { Tip = "x" });
            Assert.False(failed.Ok);
            // The failure message includes the HTTP status code.
            Assert.Contains("500", failed.Message);
        }
        finally
        {
            listener.Close();
        }

        // Nothing listens on the free port, so the submit must give a failed result rather than
        // throw.
        var unreachable = await TipSubmitter.SubmitAsync($"http://127.0.0.1:{FreeTcpPort()}/api/tip", new TipSubmitPayload { Tip = "x" });
        Assert.False(unreachable.Ok);
    }

    [Fact]
    public void TipProgress_IsSaved_AndFollowsTheTipWhenTheListChanges()
    {
        DayZTip T(string s) => new() { Text = s };
        IReadOnlyList<DayZTip> tips = [T("a"), T("b"), T("c")];
        // Capture at index 2 stores "c" with its position.
        TipProgressStore.Save(TipProgressStore.Capture(tips, 2));
        var saved = TipProgressStore.Load();

        // "c" has moved to index 3 in the longer list, so the saved text is found there.
        Assert.Equal(3, TipProgressStore.Resolve([T("new"), T("a"), T("b"), T("c")], saved).Item2);
        // "c" is gone, so the saved index 2 is used, which is within the four tips.
        Assert.Equal(2, TipProgressStore.Resolve([T("x"), T("y"), T("z"), T("w")], saved).Item2); // text gone: saved index
        // Index 2 is past a one-item list, so the result falls back to 0.
        Assert.Equal(0, TipProgressStore.Resolve([T("x")], saved).Item2);                          // out of range
        Assert.Equal(0, TipProgressStore.Resolve(tips, null).Item2);

        // Unreadable JSON makes Load give null instead of throwing.
        File.WriteAllText(TipProgressStore.DefaultPath(), "{broken");
        Assert.Null(TipProgressStore.Load());
    }

    [Fact]
    public void Backup_RoundTrip_RestoresSettingsListAndTips_AndClearsPathOverrides()
    {
        var dir = NewDir("util-backup-");
        // settings.json, the active server list and the tip progress live in one data folder; the
        // backup covers them together.
        var dataDir = Path.GetDirectoryName(HygieneSettings.DefaultPath())!;
        // The files this test overwrites are put back afterwards for the tests that run after it.
        var kept = new[] { HygieneSettings.DefaultPath(), DevBuilderStore.DefaultPath(), Path.Combine(dataDir, "active-servers.json"), TipProgressStore.DefaultPath() }
            .ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllBytes(f) : null);
        try
        {
            var s = HygieneSettings.Load();
            s.PlayerName = "Survivor";
            s.DayZClientOverride = @"D:\DayZ";
            s.WorkshopOverride = @"D:\ws";
            s.Save();
            File.WriteAllText(Path.Combine(dataDir, "active-servers.json"), """{"servers":[{"ip":"1.2.3.4","port":2302}]}""");
            TipProgressStore.Save(new TipProgress { Index = 4, Text = "t" });
            var backup = Path.Combine(dir, "DayZHygiene-backup-20240101.json");

            // The export happens before the changes below, so the import has to undo each of them.
            HygieneBackup.ExportToFile(backup);
            var changed = HygieneSettings.Load();
            changed.PlayerName = "Other";
            changed.Save();
            File.Delete(Path.Combine(dataDir, "active-servers.json"));
            TipProgressStore.Save(new TipProgress { Index = 0 });
            HygieneBackup.ImportFromFile(backup);

            var back = HygieneSettings.Load();
            // The name comes back from the backup, but the two path overrides are cleared rather
            // than restored.
            Assert.Equal(("Survivor", null, null), (back.PlayerName, back.DayZClientOverride, back.WorkshopOverride));
            Assert.Contains("1.2.3.4", File.ReadAllText(Path.Combine(dataDir, "active-servers.json")));
            Assert.Equal(4, TipProgressStore.Load()?.Index);

            // Not a backup, and names the backup does not know, are refused or ignored.
            var bad = Path.Combine(dir, "bad.json");
            File.WriteAllText(bad, """{"settings":{}}""");
            // A file without the backup format marker, or text that is not JSON, is refused with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => HygieneBackup.ImportFromFile(bad));
            File.WriteAllText(bad, "not json");
            Assert.Throws<InvalidDataException>(() => HygieneBackup.ImportFromFile(bad));
            File.WriteAllText(bad, """{"format":"DayZHygiene-backup","version":1,"files":{"../evil.json":{}}}""");
            // A file key that reaches outside the data folder is skipped without an exception, and
            // nothing is written there.
            HygieneBackup.ImportFromFile(bad);
            Assert.False(File.Exists(Path.Combine(dataDir, "..", "evil.json")));
        }
        finally
        {
            // Puts the user's files back as they were before the test, so later tests see the same
            // state.
            foreach (var (f, bytes) in kept)
                if (bytes != null) File.WriteAllBytes(f, bytes);
                else File.Delete(f);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
