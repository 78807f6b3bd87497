using System.ComponentModel;
using System.Globalization;
using DayZHygiene.App;
using DayZHygiene.Core;
using static DayZHygiene.Tests.CoreTestEnv;

namespace DayZHygiene.Tests;

// The app's own WPF-free logic: server list rows, mod rows, Downloads rows, the map filter items,
// and the update / first-install markers. MainWindow (and every class nested in it) derives from a
// WPF Window and cannot be loaded off Windows, so its helpers are not reached from here; rows are
// read through their text members only (Visibility, Brush and Thickness members load WPF).
public sealed class AppTests
{
    private static ActiveServerEntry Entry(string name = "Alpha EU", string ip = "10.0.0.1", int port = 2302,
        List<ulong>? mods = null, bool cutOff = false, DateTimeOffset? joined = null) =>
        new() { Name = name, Ip = ip, Port = port, CachedModIds = mods, CachedModListTruncated = cutOff, LastJoined = joined };

    private static List<string> Raised(INotifyPropertyChanged o)
    {
        var names = new List<string>();
        o.PropertyChanged += (_, e) => names.Add(e.PropertyName!);
        return names;
    }

    // The Active tab builds each row from the service's score and presence against the disk, and
    // line 3 tells the player what a join would download.
    [Theory]
    [InlineData(new ulong[] { 1, 2 }, false, "Ready · all 2 mods on disk")]
    [InlineData(new ulong[] { 1, 2 }, true, "Mod list cut off — refresh to see every mod")]
    [InlineData(new ulong[] { 1, 3 }, false, "1 of 2 mods to download")]
    [InlineData(new ulong[] { 1, 3, 4 }, false, "2 of 3 mods to download")]
    [InlineData(new ulong[0], false, "No Workshop mods")]
    [InlineData(null, false, "Mod list unknown")]
    public void ServerRow_StatusLine_TellsThePackStateAgainstTheDisk(ulong[]? mods, bool cutOff, string expected)
    {
        var svc = new HygieneService();
        var disk = new HashSet<ulong> { 1, 2 };
        var entry = Entry(mods: mods?.ToList(), cutOff: cutOff);
        var row = new ServerRow(entry, svc.GetPackPresence(entry, disk), svc.ScoreAgainstDisk(entry, disk),
            showPackStatus: true);

        Assert.Equal(expected, row.StatusLine);
    }

    [Fact]
    public void ServerRow_StatusLine_ShowsOnlyWherePackStatusIsAskedFor_AndTheOwnerStatusWins()
    {
        var score = new ServerDiskScore { Total = 2, Overlap = 2, ModListKnown = true };

        Assert.Null(new ServerRow(Entry(), PackPresence.Complete, score, findPlain: true).StatusLine);
        // Colouring by pack (Favourites) brings the status line with it.
        Assert.Equal("Ready · all 2 mods on disk", new ServerRow(Entry(), PackPresence.Complete, score, colorByPack: true).StatusLine);
        Assert.Equal("Server running", new ServerRow(Entry(), PackPresence.Complete, score, statusOverride: "Server running").StatusLine);
    }

    [Theory]
    [InlineData("  Alpha EU  ", "Alpha EU")]
    [InlineData("", "Unknown server")]
    [InlineData("   ", "Unknown server")]
    [InlineData("10.0.0.1:2302", "Unknown server")]
    [InlineData("Alpha:EU", "Alpha:EU")]
    public void ServerRow_TitleLine_HidesBlankAndAddressNames(string name, string expected)
    {
        var row = new ServerRow(Entry(name), PackPresence.None, null);

        Assert.Equal(expected, row.TitleLine);
        Assert.StartsWith(expected + "\n:2302", row.FullNameTooltip);
    }

    [Fact]
    public void ServerRow_MetaLine_JoinsRecency_Address_Map_AndTrustCue()
    {
        var joined = DateTimeOffset.Now.AddHours(-3).AddMinutes(-1);
        var row = new ServerRow(Entry(joined: joined), PackPresence.None, null, showJoinedAt: true, map: " Chernarus ");
        var raised = Raised(row);

        row.SetTrustCue(" Official ");
        Assert.Equal("3h ago · 10.0.0.1:2302 · Chernarus · Official", row.MetaLine);
        Assert.EndsWith($"\nPlayed {joined:yyyy-MM-dd HH:mm}", row.FullNameTooltip);

        // A blank map drops it from the trail; blank again is no change and raises nothing.
        row.SetMap("  ");
        var count = raised.Count;
        row.SetMap("");
        Assert.Equal(count, raised.Count);
        Assert.Contains(nameof(ServerRow.MetaLine), raised);
        Assert.Equal("3h ago · 10.0.0.1:2302 · Official", row.MetaLine);

        // No join lead without the joined column; an out-of-range port shows no port.
        var bare = new ServerRow(Entry(port: 0, joined: joined), PackPresence.None, null);
        Assert.Equal("10.0.0.1", bare.MetaLine);
    }

    [Theory]
    [InlineData(-600, "just now")]
    [InlineData(30, "just now")]
    [InlineData(50, "1m ago")]
    [InlineData(5 * 60 + 5, "5m ago")]
    [InlineData(60 * 60 + 5, "1h ago")]
    [InlineData(23 * 3600 + 5, "23h ago")]
    [InlineData(30 * 3600, "1d ago")]
    [InlineData(72 * 3600 + 60, "3d ago")]
    public void ServerRow_RecencyText_Boundaries(int ageSeconds, string expected)
    {
        var row = new ServerRow(Entry(joined: DateTimeOffset.Now.AddSeconds(-ageSeconds)), PackPresence.None, null,
            showJoinedAt: true);

        Assert.Equal(expected + " · ", row.MetaLead);
    }

    [Theory]
    [InlineData(10, 60, 45, true, "10/60", "45 ms")]
    [InlineData(10, 0, 45, null, "10", "45 ms")]
    [InlineData(10, 60, 45, false, "10/60", "")]
    [InlineData(null, null, null, true, "", "")]
    public void ServerRow_LiveGlance_PlayersAndPing(int? players, int? max, int? ping, bool? online, string playersText, string pingText)
    {
        var row = new ServerRow(Entry(), PackPresence.None, null, players: players, maxPlayers: max, pingMs: ping, liveOnline: online);

        Assert.Equal(playersText, row.PlayersGlance);
        Assert.Equal(pingText, row.PingGlance);
    }

    // After a live pass with no live filter on, the list clears players and ping on every row and
    // cluster member before the answered ones are written back.
    [Fact]
    public void ClearLivePlayerFields_ClearsRowsAndClusterMembers()
    {
        var member = new ServerRow(Entry(port: 2402), PackPresence.None, null, players: 3, maxPlayers: 50, pingMs: 20);
        var header = new ServerRow(Entry(), PackPresence.None, null, players: 7, maxPlayers: 50, pingMs: 30);
        header.MarkAsCluster([member], "Alpha", "", expanded: true);
        var quiet = new ServerRow(Entry(ip: "10.0.0.9"), PackPresence.None, null);
        var raised = Raised(quiet);

        FilterPopulator.ClearLivePlayerFields([header, quiet]);

        foreach (var r in new[] { header, member })
        {
            Assert.Equal("", r.PlayersGlance);
            Assert.Null(r.LivePingMs);
        }
        Assert.Empty(raised);

        member.SetPlayers(4, 50);
        Assert.Equal("4/50", member.PlayersGlance);
    }

    // Servers at one address fold under a header keyed by the address alone.
    [Fact]
    public void ServerRow_ClusterHeader_ListsItsMembers()
    {
        var score = new ServerDiskScore { Total = 2, Overlap = 1, ModListKnown = true };
        var first = new ServerRow(Entry("Alpha EU #1"), PackPresence.Partial, score);
        var second = new ServerRow(Entry(" ", port: 2402), PackPresence.Partial, score);
        var header = new ServerRow(first.Entry, PackPresence.Partial, score, showPackStatus: true, map: "Chernarus");

        header.MarkAsCluster([first, second], "Alpha", "", expanded: false);

        Assert.Equal("cluster:10.0.0.1", header.Key);
        Assert.Equal("10.0.0.1:2302", first.Key);
        Assert.Equal("Alpha", header.TitleLine);
        Assert.Equal("2 servers", header.ClusterCountLabel);
        Assert.Equal("▼", header.ClusterChevron);
        Assert.Equal("", header.PortText);
        Assert.Equal("10.0.0.1", header.MetaLine);
        Assert.Null(header.StatusLine);
        Assert.Equal("Alpha EU #1\n10.0.0.1:2402", header.FullNameTooltip);

        // A member's live name replaces its title and repaints only the title.
        var raised = Raised(second);
        second.SetClusterChildTitle("EU #2");
        second.SetClusterChildTitle("EU #2");
        Assert.Equal("EU #2", second.TitleLine);
        Assert.Equal([nameof(ServerRow.TitleLine)], raised);
        second.SetClusterChildTitle(null);
        Assert.Equal("Unknown server", second.TitleLine);
    }

    // The mod list's Kind column and which rows may be marked for Steam cleanup.
    [Theory]
    [InlineData(1UL, ModTag.NotInData, false, false, false, "Not in data", true)]
    [InlineData(1UL, ModTag.Unique, false, false, false, "Unique", true)]
    [InlineData(0UL, ModTag.Shared, false, false, false, "Shared", false)]
    [InlineData(1UL, ModTag.Pinned, false, false, false, "Pinned", false)]
    [InlineData(1UL, ModTag.Shared, true, false, false, "Shared", false)]
    [InlineData(1UL, ModTag.Unused, false, true, false, "Local build", false)]
    [InlineData(1UL, ModTag.Unused, false, false, true, "Server-side", false)]
    public void ModRow_KindText_AndCleanupSelectability(ulong id, ModTag tag, bool pinned, bool local, bool serverSide,
        string kind, bool canSelect)
    {
        var row = new ModRow(new WorkshopModInfo { Id = id, Tag = tag, IsPinned = pinned })
        {
            IsLocalBuild = local,
            IsServerSide = serverSide,
        };

        Assert.Equal(kind, row.FriendlyTag);
        Assert.Equal(canSelect, row.CanSelect);
    }

    [Fact]
    public void ModRow_BecomingALocalBuild_RepaintsKindAndCheckbox()
    {
        var row = new ModRow(new WorkshopModInfo { Id = 5, Tag = ModTag.Unique });
        var raised = Raised(row);

        row.IsLocalBuild = true;
        row.IsLocalBuild = true;

        Assert.Equal([nameof(ModRow.IsLocalBuild), nameof(ModRow.FriendlyTag), nameof(ModRow.CanSelect)], raised);
    }

    [Theory]
    [InlineData(0L, "—")]
    [InlineData(-5L, "—")]
    [InlineData(524288000L, "500.0 MB")]
    [InlineData(1073741824L, "1.00 GB")]
    [InlineData(1610612736L, "1.50 GB")]
    public void DownloadModRow_SizeLabel(long bytes, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var row = new DownloadModRow(new DownloadWatchMod { Id = 7, Name = "CF", Bytes = bytes });

        Assert.Equal(expected, row.SizeLabel);
        Assert.Equal("—", row.FoundIn);
    }

    [Fact]
    public void MapFilterItems_StarOnlyRealMaps()
    {
        Assert.Equal(("", "Any map"), (MapFilterItem.Any.StarGlyph, MapFilterItem.Any.ToString()));
        Assert.Equal(("", "—"), (MapFilterItem.Separator.StarGlyph, MapFilterItem.Separator.ToString()));
        Assert.Equal("★", new MapFilterItem("Chernarus", true).StarGlyph);
        Assert.Equal("☆", new MapFilterItem("Livonia", false).StarGlyph);
        Assert.Equal("Chernarus", FilterPopulator.MapKey("  Chernarus "));
        Assert.Equal("", FilterPopulator.MapKey(null));
    }
}

// The update and first-install markers live under LocalAppData\DayZHygiene; these tests point
// LocalAppData at their own folder, so they run with the other process-wide tests.
[Collection(nameof(CoreProcessWide))]
public sealed class AppMarkerTests : IDisposable
{
    private readonly string? _savedData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AppMarkerTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir("dzh-app-"));

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedData);

    // Velopack's after-update hook writes the version; the window shows the notice once.
    [Fact]
    public void JustUpdated_IsShownOnce_AndBlankCountsAsNone()
    {
        HygieneAppUpdater.MarkJustUpdated("1.4.2");

        Assert.Equal("1.4.2", HygieneAppUpdater.ConsumeJustUpdatedVersion());
        Assert.Null(HygieneAppUpdater.ConsumeJustUpdatedVersion());

        HygieneAppUpdater.MarkJustUpdated("  ");
        Assert.Null(HygieneAppUpdater.ConsumeJustUpdatedVersion());
        Assert.False(File.Exists(HygieneAppUpdater.JustUpdatedPath()));
    }

    // The first-install hook leaves the welcome pending until the dialog has run.
    [Fact]
    public void Welcome_StaysPendingUntilCleared()
    {
        Assert.False(HygieneFirstRun.IsWelcomePending());

        HygieneFirstRun.MarkWelcomePending();
        Assert.True(HygieneFirstRun.IsWelcomePending());

        HygieneFirstRun.ClearWelcomePending();
        HygieneFirstRun.ClearWelcomePending();
        Assert.False(HygieneFirstRun.IsWelcomePending());
    }

    // "Check for updates" in a copy that Setup did not install (or with no feed) offers nothing
    // and says where updates come from.
    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("http://127.0.0.1:9/")]
    public async Task UpdateCheck_OutsideAnInstalledBuild_ExplainsInsteadOfOffering(string? feed)
    {
        var check = await HygieneAppUpdater.CheckInteractiveAsync(feed);

        Assert.Null(check.Offer);
        Assert.StartsWith("Updates apply to the installed Setup build.", check.Message);
        Assert.Null(HygieneAppUpdater.TryGetPendingOffer(feed));
    }
}
