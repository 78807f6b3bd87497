using DayZHygiene.Core;
using static DayZHygiene.Tests.CoreTestEnv;

namespace DayZHygiene.Tests;

// Core jobs that keep process-wide state: the settings store and its Dev Builder sidecar (in
// LocalAppData), the classifier's pins and the delete guard, the poll interval of the waits, and
// the client's script log.
[Collection(nameof(CoreProcessWide))]
public sealed class CoreStateTests : IDisposable
{
    private readonly string _dir = NewDir("core-state-");
    /// <summary>
    /// PollInterval is static. It is restored in Dispose, and the collection keeps these tests from
    /// running in parallel.
    /// </summary>
    private readonly TimeSpan _savedPoll = JoinWhenUpWaiter.PollInterval;

    /// <summary>
    /// 40 ms polls keep the waits in these tests short.
    /// </summary>
    public CoreStateTests() => JoinWhenUpWaiter.PollInterval = TimeSpan.FromMilliseconds(40);

    // A probe waits as long as the interval (at least 300 ms): 1 s leaves a loaded machine time to
    // answer, so no scripted reply comes too late and shifts the ones after it.
    private static void ProbeWithTime() => JoinWhenUpWaiter.PollInterval = TimeSpan.FromSeconds(1);

    public void Dispose()
    {
        JoinWhenUpWaiter.PollInterval = _savedPoll;
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void Settings_SaveAndLoad_WithTheDevBuilderSidecar()
    {
        // Both files sit at their real paths under LocalAppData; removing them makes Load start
        // from defaults.
        File.Delete(HygieneSettings.DefaultPath());
        File.Delete(DevBuilderStore.DefaultPath());
        var s = HygieneSettings.Load();
        Assert.True(s.JoinWhenUpToast);
        Assert.Null(s.DevBuilderProfiles);

        // Surrounding spaces, the quotes and the control character are stripped.
        s.PlayerName = HygieneSettings.SanitizePlayerName("  \"Ann\u0007 Smith\"  ");
        s.BlockWorkshopRedownload([5, 6, 0]);
        s.AllowWorkshopRedownload([6]);
        // The block list is saved by the calls themselves (the app never saves after them).
        Assert.Equal((true, false), (HygieneSettings.Load().IsWorkshopRedownloadBlocked(5), HygieneSettings.Load().IsWorkshopRedownloadBlocked(6)));
        s.ServerAudience = ServerAudienceFilter.Community;
        s.OwnerServerFolders = new() { ["1.2.3.4:2302"] = @"C:\srv" };
        s.ShowDevBuilder = true;
        s.DevBuilderProfiles = [new DevBuilderProfile { Name = "P" }];
        s.WaitGameRangeBests = new() { ["level2:Hard"] = new WaitGameRangeBest { Score = 9, Accuracy = 0.5 } };
        s.WaitGameRangeDifficulty = WaitGameDifficulty.Hard;
        s.SaveIncludingDevBuilder();

        var back = HygieneSettings.Load();
        Assert.Equal(("Ann Smith", "Ann Smith"), (back.PlayerName, back.ResolvedPlayerName()));
        // Id 0 is never blocked.
        Assert.Equal((true, false, false), (back.IsWorkshopRedownloadBlocked(5), back.IsWorkshopRedownloadBlocked(6), back.IsWorkshopRedownloadBlocked(0)));
        Assert.Equal(ServerAudienceFilter.Community, back.ServerAudience);
        Assert.Equal(@"C:\srv", back.OwnerServerFolders!["1.2.3.4:2302"]);
        Assert.Equal("P", Assert.Single(back.DevBuilderProfiles!).Name);
        // The wait game's bests keep their level keys as written.
        Assert.Equal((9, 0.5, WaitGameDifficulty.Hard), (back.WaitGameRangeBests!["level2:Hard"].Score, back.WaitGameRangeBests["level2:Hard"].Accuracy, back.WaitGameRangeDifficulty));
        Assert.True(DevBuilderStore.TryLoad()!.ShowDevBuilder);

        // The sidecar wins over the settings file's own copy.
        DevBuilderStore.Save(new DevBuilderState { ShowDevBuilder = false, Profiles = [new DevBuilderProfile { Name = "Q" }] });
        back = HygieneSettings.Load();
        Assert.Equal((false, "Q"), (back.ShowDevBuilder, back.DevBuilderProfiles![0].Name));

        // Older settings that still carry the Dev Builder fields seed a missing sidecar.
        File.Delete(DevBuilderStore.DefaultPath());
        Assert.Equal("P", HygieneSettings.Load().DevBuilderProfiles![0].Name);
        Assert.Equal("P", DevBuilderStore.TryLoad()!.Profiles[0].Name);

        // A broken settings file gives defaults instead of throwing.
        File.WriteAllText(HygieneSettings.DefaultPath(), "{ broken");
        Assert.Null(HygieneSettings.Load().PlayerName);
    }

    /// <summary>
    /// Names are capped at 32 characters: the 36-character input is cut to its first 32.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("   ", null)]
    [InlineData(" Bob ", "Bob")]
    [InlineData("\"\"", null)]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456789", "abcdefghijklmnopqrstuvwxyz012345")]
    public void PlayerName_IsTrimmedUnquotedAndCapped(string? raw, string? clean) =>
        Assert.Equal(clean, HygieneSettings.SanitizePlayerName(raw));

    [Fact]
    public async Task Classifier_TagsPinnedSharedUniqueUnused_AndTheDeleteRefusesPins()
    {
        var a = new EndpointKey("1.2.3.4", 2302);
        var b = new EndpointKey("5.6.7.8", 2302);
        List<WorkshopModInfo> inventory =
        [
            new() { Id = 1, Name = "Pinned", IsPinned = true, SizeBytes = 10 },
            new() { Id = 2, Name = "Shared", UsedBy = [a, b], SizeBytes = 20 },
            new() { Id = 3, Name = "Unique", UsedBy = [a], SizeBytes = 30 },
            new() { Id = 4, Name = "Kept", SizeBytes = 40 },
            new() { Id = 5, Name = "Unused", SizeBytes = 50 },
            new() { Id = 6, Name = "Unused2", SizeBytes = 60 },
        ];

        // Kept is in keepWorkshopIds yet is tagged and counted Unique. UnusedBytes is 50 + 60 =
        // 110.
        var r = Classifier.Classify(inventory, keepWorkshopIds: [4]);

        Assert.Equal([ModTag.Pinned, ModTag.Shared, ModTag.Unique, ModTag.Unique, ModTag.Unused, ModTag.Unused], r.Mods.Select(m => m.Tag));
        Assert.Equal((1, 1, 2, 2, 110L), (r.PinnedCount, r.SharedCount, r.UniqueCount, r.UnusedCount, r.UnusedBytes));

        // A stale copy of a pinned mod is still refused, by its id.
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "1")).FullName;
        var stale = new WorkshopModInfo { Id = 1, Name = "Pinned", FolderPath = folder };
        // The stale copy has no IsPinned flag. It is caught because id 1 was pinned in the
        // Classify call above.
        Assert.True(Classifier.SelectionIntersectsPins([stale, inventory[4]], out var tagged));
        Assert.Equal([1UL], tagged.Select(m => m.Id));
        // The delete aborts before touching any folder.
        var refused = await WorkshopDeleter.DeleteMarkedAsync([stale], null, trySteamUnsub: false, DeleteDestination.Permanent);
        Assert.True(refused.Aborted);
        Assert.Equal("Aborted — selection includes always-keep / pinned mods.", refused.Message);
        Assert.True(Directory.Exists(folder));
        Assert.Equal("Nothing marked.", (await WorkshopDeleter.DeleteMarkedAsync([], null, false, DeleteDestination.Permanent)).Message);
    }

    [Fact]
    public async Task LocalServerReady_WaitsForNewIdleMode_AndFailsOnMissionScriptErrors()
    {
        var profiles = Path.Combine(_dir, "prof");
        Write(_dir, "srv/start.bat", $"set \"PROFILES={profiles}\"\r\nDayZServer_x64.exe\r\n");
        // This log already says IdleMode before the wait starts; only a log written later counts.
        Write(_dir, "prof/old.RPT", "[IdleMode] Entering IN\n");
        var root = Path.Combine(_dir, "srv");
        // Without a logs folder the server folder is watched too: ServerLaunch sends -profiles there.
        Assert.Equal([root, profiles], LocalServerReady.ProfileRoots(root));
        var status = new List<string>();

        var wait = LocalServerReady.WaitIdleModeAsync(root, status.Add);
        // After 200 ms the old log has not completed the wait.
        await Task.Delay(200);
        Assert.False(wait.IsCompleted);
        Write(_dir, "prof/sub/server_1.RPT", "loading\n[IdleMode] Entering IN\n");
        await wait.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(["Waiting for server IdleMode…", "Server IdleMode — ready"], status);
        wait = LocalServerReady.WaitIdleModeAsync(root);
        // An RPT in the server folder itself also ends the wait.
        Write(_dir, "srv/DayZServer_x64.RPT", "[IdleMode] Entering IN\n");
        await wait.WaitAsync(TimeSpan.FromSeconds(30));

        Write(_dir, "srv2/logs/script.log", "");
        var failing = LocalServerReady.WaitIdleModeAsync(Path.Combine(_dir, "srv2"));
        // A compile error appended after the wait starts makes it throw.
        File.AppendAllText(Path.Combine(_dir, "srv2", "logs", "script.log"), "SCRIPT (E): Can't compile \"Mission\" script module!\n");
        var ex = await Assert.ThrowsAsync<LocalServerStartFailedException>(() => failing.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("DayZ Server failed to compile Mission scripts (start aborted).", ex.Message);

        // A relative -profiles is the server folder's.
        Write(_dir, "srv3/start.bat", "DayZServer_x64.exe -profiles=prof\r\n");
        Write(_dir, "srv3/prof/server.RPT", "");
        Write(_dir, "srv3/logs/x.txt", "");
        var srv3 = Path.Combine(_dir, "srv3");
        Assert.Equal([Path.Combine(srv3, "logs"), Path.Combine(srv3, "prof")], LocalServerReady.ProfileRoots(srv3));
    }

    [Fact]
    public void ClientJoinWatch_SeesJoinMarkersWrittenAfterTheWatermark()
    {
        var log = Write(LocalAppData, "DayZ/script_2024-05-01.log", "[MissionGameplay] OnInit - Client\n");
        Assert.Equal(log, DayZClientJoinWatch.FindLatestScriptLog());

        // Markers before the watermark are ignored. OnInit does not count as a join;
        // OnMissionStart does.
        var mark = DayZClientJoinWatch.CaptureScriptLogWatermark(out var path);

        Assert.False(DayZClientJoinWatch.HasJoinedWorld(path, mark));
        File.AppendAllText(log, "x\n[MissionGameplay] OnMissionStart - Client\n");
        Assert.True(DayZClientJoinWatch.HasJoinedWorld(path, mark));
        // The log is removed so later tests do not find it as the latest.
        File.Delete(log);
    }

    [Fact]
    public async Task JoinWhenUp_WaitsUntilTheServerAnswersOpenSeveralTimes()
    {
        ProbeWithTime();
        // Each request gets the next answer: null is silence.
        using var server = InfoServer(null, Info(locked: true), Info(), Info(full: true), Info(), Info(), Info());
        var seen = new List<string>();

        await JoinWhenUpWaiter.WaitUntilReadyAsync("127.0.0.1", server.Port, null, expectPublic: true,
            p => seen.Add($"{p.Phase} {p.Streak}/{p.StreakNeeded}{(p.LockedWaiting ? " locked" : "")}"), CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(["Waiting 0/3", "Waiting 0/3 locked", "Waiting 1/3", "Waiting 0/3", "Waiting 1/3", "Waiting 2/3", "ServerReady 3/3", "Joining 3/3"], seen);
        using var silent = InfoServer();
        // A server that never answers waits until the token cancels.
        using var cts = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            JoinWhenUpWaiter.WaitUntilReadyAsync("127.0.0.1", silent.Port, null, true, _ => { }, cts.Token));
    }

    [Theory]
    [InlineData(false, true, false)]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(null, true, true)]
    public async Task NeedsAutoJoin_WhenTheServerIsSilentOrLocked(bool? locked, bool expectPublic, bool needs)
    {
        ProbeWithTime();
        // The query port is silent; the game port answers.
        using var silent = InfoServer();
        // A null lock leaves the game port silent too. Silence or a lock needs auto-join only when
        // the server is expected public.
        using var server = InfoServer(locked is { } l ? Info(locked: l) : null);

        Assert.Equal(needs, await JoinWhenUpWaiter.NeedsAutoJoinAsync("127.0.0.1", silent.Port, server.Port, expectPublic));
    }

    private static byte[] Info(bool locked = false, bool full = false) =>
        InfoReply("Test", "chernarusplus", (byte)(full ? 60 : 12), 60, locked);

    // A loopback A2S_INFO server answering requests in turn from a script (null: no answer).
    private static UdpServer InfoServer(params byte[]?[] answers)
    {
        var i = 0;
        // Math.Min repeats the last answer once the script runs out.
        return new UdpServer(_ => answers.Length == 0 ? null : answers[Math.Min(i++, answers.Length - 1)]);
    }
}
