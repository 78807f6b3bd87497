/*
 * Feeds Core's planning and scanning code with files and objects made in a temp folder per test
 * and checks the exact lists, reasons and messages it returns. Most assertions fix order as well
 * as content, so reordering inside the planners would fail them. Where order is free, the test
 * sorts first. The zip and Editor-export tests also write output and check what is left on disk.
 */
using System.IO.Compression;
using DayZHygiene.Core;
using static DayZHygiene.Tests.CoreTestEnv;

namespace DayZHygiene.Tests;

// Core's pure jobs on data made here: the Workshop file audit and zip backup, the stuck-server
// cleanup plans, the join-trust rules and the Dev Builder's launch list and profile sharing.
public sealed class CoreRulesTests : IDisposable
{
    /// <summary>
    /// Unique folder per test instance, removed recursively in Dispose.
    /// </summary>
    private readonly string _dir = NewDir("core-rules-");

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Detection goes by content and extension: clean.pbo starts with MX and passes, and the
    /// uppercase .EXE still counts. MZ at the start of a .txt or an extensionless file is a hard
    /// hit. A file exactly SoftLargeBytes long is a soft hit, so HasHardFlags rests on the other
    /// three. Each hit's WorkshopId is the parsed top folder name.
    /// </summary>
    [Fact]
    public void FileAudit_FlagsRedFlagTypes_MzHeaders_AndHugeFiles()
    {
        Write(_dir, "111/addons/clean.pbo", "MX not an exe");
        Write(_dir, "111/tools/setup.EXE", "");
        Write(_dir, "111/readme.txt", "MZ\u0090 pretend executable");
        Write(_dir, "222/noext", "MZ");
        using (var big = File.Create(Path.Combine(_dir, "222", "pad.bin")))
            big.SetLength(WorkshopModFileAudit.SoftLargeBytes);

        var all = WorkshopModFileAudit.ScanWorkshopRoot(_dir);

        Assert.Equal(5, all.FilesScanned);
        // Paths are normalised to forward slashes and sorted, so the check does not depend on scan
        // order or separator.
        Assert.Equal(
            ["111/readme.txt|True|Windows executable header (MZ) inside .txt file",
             "111/tools/setup.EXE|True|Red-flag type (.EXE)",
             "222/noext|True|Windows executable header (MZ) — no extension",
             "222/pad.bin|False|Very large file (500 MB) — padding sometimes hides droppers"],
            all.Hits.Select(h => $"{h.RelativePath.Replace('\\', '/')}|{h.IsHard}|{h.Reason}").Order());
        Assert.All(all.Hits, h => Assert.Equal(ulong.Parse(h.ModFolderName), h.WorkshopId));
        Assert.True(all.HasHardFlags);

        // maxHits caps the list at one even though 222 has two hits.
        var one = WorkshopModFileAudit.ScanModFolders(_dir, [222, 0, 333], maxHits: 1);
        Assert.Single(one.Hits);
        Assert.StartsWith("\u2022 222", WorkshopModFileAudit.FormatHits(one));
        // With hardOnly and no hits the formatter returns this fixed sentence.
        Assert.Equal("No red-flag executables, scripts, or archives in Workshop folders.",
            WorkshopModFileAudit.FormatHits(new() { FilesScanned = 1, Hits = [] }, hardOnly: true));
    }

    /// <summary>
    /// CompressedLength equal to the 300-byte input shows entries are stored without compression.
    /// The last progress report must be the completed one, with its byte total matching
    /// EstimateBytes.
    /// </summary>
    [Fact]
    public async Task ZipBackup_StoresEveryFileUnderItsRelativePath_AndReportsProgress()
    {
        Write(_dir, "ws/111/meta.cpp", "name = \"A\";");
        Write(_dir, "ws/222/addons/b.pbo", new string('b', 300));
        var zip = Path.Combine(_dir, "out", "backup.zip");
        var reports = new List<WorkshopZipProgress>();

        await WorkshopZipBackup.ZipAsync(Path.Combine(_dir, "ws"), zip, new SyncProgress(reports.Add));

        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(["111/meta.cpp", "222/addons/b.pbo"], archive.Entries.Select(e => e.FullName).Order());
        Assert.Equal(300, archive.GetEntry("222/addons/b.pbo")!.CompressedLength);
        Assert.Equal(WorkshopZipBackup.EstimateBytes(Path.Combine(_dir, "ws")), reports[^1].BytesTotal);
        Assert.Equal((2, 2, 1.0), (reports[^1].FilesDone, reports[^1].FilesTotal, reports[^1].Fraction));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => WorkshopZipBackup.ZipAsync(Path.Combine(_dir, "nope"), zip));

        // A file that cannot be read fails the backup, and the previous backup stays whole.
        using (new FileStream(Path.Combine(_dir, "ws/111/meta.cpp"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await Assert.ThrowsAsync<IOException>(() => WorkshopZipBackup.ZipAsync(Path.Combine(_dir, "ws"), zip));
        using var kept = ZipFile.OpenRead(zip);
        Assert.Equal(2, kept.Entries.Count);
        Assert.Equal(["backup.zip"], Directory.GetFiles(Path.GetDirectoryName(zip)!).Select(Path.GetFileName));
    }

    /// <summary>
    /// Progress&lt;T&gt; may post reports to a captured context or the thread pool after ZipAsync
    /// returns. This class calls back inline, so reports[^1] is the final report once the await
    /// completes.
    /// </summary>
    private sealed class SyncProgress(Action<WorkshopZipProgress> report) : IProgress<WorkshopZipProgress>
    {
        public void Report(WorkshopZipProgress value) => report(value);
    }

    /// <summary>
    /// From [1,3,0,2,1,4] the zero and the repeated 1 are dropped in order, giving PackIds 1,3,2,4.
    /// 2 and 4 also appear in another pack, so only 1 and 3 are Unique. 4 is added as suspicious by
    /// its name while "Shared" is not. Names are trimmed, and an id with no name is labelled with
    /// its digits.
    /// </summary>
    [Fact]
    public void SurgicalPlan_TakesLandingUniques_PlusRedirectNamedMods()
    {
        var sticky = new ActiveServerEntry { Ip = "1.2.3.4", Port = 2302, Name = "Landing" };

        var plan = StuckSurgicalCleanup.Build(sticky, [1, 3, 0, 2, 1, 4],
            new Dictionary<ulong, string> { [4] = " DayZServMod1 ", [2] = "Shared" }, [[2, 4], [9]]);

        Assert.Equal([1UL, 3, 2, 4], plan.PackIds);
        Assert.Equal([1UL, 3], plan.UniqueIds);
        Assert.Equal([4UL], plan.SuspiciousIds);
        Assert.Equal([1UL, 3, 4], plan.SurgicalIds);
        Assert.Equal("DayZServMod1", plan.Names[4]);
        Assert.Equal("1", plan.Names[1]);
    }

    [Fact]
    public void UnstuckPlan_FindsBaitOpeners_FromRedirectMods_OrFallsBackToRecentPlays()
    {
        var sticky = new ActiveServerEntry { Ip = "1.2.3.4", Port = 2302, Name = "" };
        var landing = new StuckPackSnapshot { Key = "1.2.3.4:2302", Label = "Landing", IsSticky = true, ModIds = [10, 11, 20] };
        var bait = new StuckPackSnapshot { Key = "5.6.7.8:2302", Label = "Bait", ModIds = [20, 21] };
        var other = new StuckPackSnapshot { Key = "9.9.9.9:2302", Label = "Other", ModIds = [11, 30], RecentHygienePlay = true };

        var plan = StuckSurgicalCleanup.BuildUnstuck(sticky, [landing, bait, other],
            new Dictionary<ulong, string> { [20] = "NovaServ Redirect" }, [(10, "Landing Kit"), (0, "zero")]);

        Assert.Equal([20UL], plan.RedirectIds);
        Assert.Equal([21UL], plan.OpenerUniqueIds);
        Assert.Equal([10UL], plan.StickyUniqueIds);
        Assert.Equal([10UL, 11, 20], plan.StickyPackIds);
        Assert.Equal([21UL, 10, 20], plan.AllUnsubIds);
        Assert.Equal(["Bait"], plan.OpenerLabels);
        Assert.False(plan.UsedJoinFallback);
        Assert.Equal("redirect-named", plan.IdReasons[20]);
        Assert.Equal("landing host Unique", plan.IdReasons[10]);
        var report = StuckSurgicalCleanup.FormatUnstuckReport(plan, 2);
        Assert.Contains("Landing host: 1.2.3.4:2302", report);
        Assert.Contains("Unsubscribed / cleaned: 2 of 3", report);

        // A community tip marks a mod without a redirect name; without any, recent plays are bait.
        var tipped = StuckSurgicalCleanup.BuildUnstuck(sticky, [landing, other], new Dictionary<ulong, string>(), [], [30]);
        Assert.Equal("community tip; bait opener Unique", tipped.IdReasons[30]);
        Assert.Equal(["Other"], tipped.OpenerLabels);
        // This Bait pack no longer holds 20 and no names or tips are given, so only Other's
        // RecentHygienePlay makes it the opener.
        var fallback = StuckSurgicalCleanup.BuildUnstuck(sticky, [landing, new StuckPackSnapshot { Key = bait.Key, Label = "Bait", ModIds = [21] }, other], new Dictionary<ulong, string>(), []);
        Assert.True(fallback.UsedJoinFallback);
        Assert.Equal(["Other"], fallback.OpenerLabels);
        Assert.Equal("likely bait opener Unique", fallback.IdReasons[30]);
    }

    /// <summary>
    /// A live name that contains the list name passes, and a different one adds a reason. With no
    /// list name, 75 live against 120 cached is flagged but 81 is not. An attempted query with no
    /// answer adds one reason, while no attempt adds none. A name mismatch plus 0 of 200 gives two.
    /// The loopback direct-connect and owner server-folder rows raise nothing despite the same
    /// mismatches.
    /// </summary>
    [Theory]
    [InlineData("1.2.3.4", "dzsa-latestjoined", "Alpha PvE", "Alpha PvE | discord.gg/x", 60, 62, true, true, 0)]
    [InlineData("1.2.3.4", "dzsa-latestjoined", "Alpha PvE", "Totally different", 60, 62, true, true, 1)]
    [InlineData("1.2.3.4", "dzsa-latestjoined", "", "Totally different", 75, 120, true, true, 1)]
    [InlineData("1.2.3.4", "dzsa-latestjoined", "", null, 81, 120, true, true, 0)]
    [InlineData("1.2.3.4", "dzsa-latestjoined", "", null, null, 150, true, false, 1)]
    [InlineData("1.2.3.4", "dzsa-latestjoined", "", null, null, 150, false, false, 0)]
    [InlineData("1.2.3.4", "dzsa-latestjoined", "Alpha", "Other", 0, 200, true, true, 2)]
    [InlineData("127.0.0.1", "direct-connect", "Alpha", "Other", 0, 200, true, true, 0)]
    [InlineData("5.6.7.8", "owner+server-folder", "Alpha", "Other", 0, 200, true, true, 0)]
    public void JoinTrust_FlagsSpoofedNamesAndInflatedPopulations(
        string ip, string source, string listName, string? live, int? livePlayers, int? cachePlayers,
        bool attempted, bool answered, int reasons)
    {
        var entry = new ActiveServerEntry { Ip = ip, Port = 2302, Name = listName, Source = source };

        var r = JoinTrustEvaluator.Evaluate(entry, 2302, 27016, live, livePlayers, cachePlayers, attempted, answered);

        Assert.Equal(reasons, r.Reasons.Count);
        Assert.Equal(reasons > 0, r.HasRisk);
        Assert.Equal(reasons > 0 ? JoinTrustRisk.LooksOff : JoinTrustRisk.None, r.Risk);
        // The confirm text names both the game port and the query port passed to Evaluate.
        if (reasons > 0)
            Assert.Contains($"Connect: {ip}:2302  (list/query :27016)", JoinTrustEvaluator.FormatConfirmBody(r, "Alpha"));
    }

    /// <summary>
    /// 777 is both the map and an extra launch id yet appears once. Extra mod ids such as 9 are
    /// left out, and of the extra launch ids only 8 is launched. _dir is the folder CollectWarnings
    /// inspects, and it holds only the 1559212036 folder. The warning list keeps a fixed order.
    /// </summary>
    [Fact]
    public void DevBuilder_LaunchListAndWarnings_FollowTheProfile()
    {
        var profile = new DevBuilderProfile
        {
            MapWorkshopId = 777,
            RecommendedEnabled = [2_428_566_326, 2_276_010_135],
            ExtraModIds = [9, 777, 8],
            ExtraLaunchIds = [8, 777, 3_421_587_525, 2_116_157_322],
        };
        Directory.CreateDirectory(Path.Combine(_dir, "1559212036"));

        Assert.Equal([1_559_212_036UL, 2_545_327_648, 2_250_764_298, 777, 2_276_010_135, 2_428_566_326, 8],
            DevBuilder.LaunchModIds(profile));
        var warnings = DevBuilder.CollectWarnings(profile, _dir);
        Assert.Equal(
            ["Editor Loader and BuildLoader are both checked. Pick one deploy path for the live server.",
             "BuilderItems together with Expansion often crashes or hangs the Editor. Prefer one.",
             "Dabs Framework is missing on this PC.", "DayZ Editor is missing on this PC.",
             "Map mod folder is missing on this PC."],
            warnings);
        // Superset, not Equal: the referenced ids include at least the map, extra mod and extra
        // launch ids.
        Assert.Superset(new HashSet<ulong> { 777, 9, 8, 2_116_157_322 }, DevBuilder.WorkshopIdsReferenced([profile], includeCatalogTools: false));
    }

    /// <summary>
    /// ChernarusPlus is listed with no files for it; enoch is found from a folder and sakhal from
    /// worlds_sakhal_data.pbo under Addons. The export search looks into subfolders and takes the
    /// newest .dze, .json or .c file by write time. It skips other types even when newer and copies
    /// the file flat into dest under its own name.
    /// </summary>
    [Fact]
    public void DevBuilder_FindsInstalledWorlds_AndCopiesTheNewestEditorExport()
    {
        Write(_dir, "client/enoch/readme.txt", "");
        Write(_dir, "client/Addons/worlds_sakhal_data.pbo", "");
        Assert.Equal(["ChernarusPlus", "enoch", "sakhal"], DevBuilder.AvailableVanillaMaps(Path.Combine(_dir, "client")).Select(m => m.Key));

        var editor = Path.Combine(_dir, "Editor");
        Assert.False(DevBuilder.TryCopyLatestExport(editor, Path.Combine(_dir, "dest"), out var none, out _));
        Assert.Equal("No .dze / .json / .c export found in the Editor folder yet.", none);
        // Backdating old.dze by an hour makes new.json the newest candidate.
        File.SetLastWriteTimeUtc(Write(_dir, "Editor/old.dze", "old"), DateTime.UtcNow.AddHours(-1));
        Write(_dir, "Editor/sub/new.json", "new");
        Write(_dir, "Editor/newer.txt", "ignored");

        Assert.True(DevBuilder.TryCopyLatestExport(editor, Path.Combine(_dir, "dest"), out _, out var copied));
        Assert.Equal(Path.Combine(_dir, "dest", "new.json"), copied);
        Assert.Equal("new", File.ReadAllText(copied!));
    }

    /// <summary>
    /// The build is the third dot-separated part, and only values above 1000 count. Exactly 1000,
    /// only two parts, or a non-numeric third part all yield null.
    /// </summary>
    [Theory]
    [InlineData("1.29.162510", 162510)]
    [InlineData("1.29.1000", null)]
    [InlineData("1.29", null)]
    [InlineData("1.29.x.5", null)]
    public void GameBuild_IsTheThirdVersionPart_AboveAThousand(string version, int? build) =>
        Assert.Equal(build, GameBuild.ParseBuild(version));

    /// <summary>
    /// A missing folder is reported before a missing DayZ_x64.exe, and the BattlEye exe is looked
    /// up in the BattlEye subfolder.
    /// </summary>
    [Fact]
    public void DirectConnect_NeedsTheClientFolderAndItsExe()
    {
        Assert.False(WorkshopDownloader.TryLaunchDirectConnect(Path.Combine(_dir, "none"), "1.2.3.4", 2302, out var noDir));
        Assert.StartsWith("DayZ client folder not set.", noDir);
        Assert.False(WorkshopDownloader.TryLaunchDirectConnect(_dir, "1.2.3.4", 2302, out var noExe));
        Assert.StartsWith("DayZ_x64.exe not found.", noExe);
        Write(_dir, "BattlEye/DayZ_BE.exe", "");
        Assert.Equal(Path.Combine(_dir, "BattlEye", "DayZ_BE.exe"), WorkshopDownloader.FindDayZBattlEyeExe(_dir));
    }

    /// <summary>
    /// Export writes indented camelCase JSON and drops null properties such as linkedServerKey, and
    /// import keeps the Id. A blank id is replaced by a fresh 32-character one and an empty name by
    /// "Imported profile". Text that is not JSON gives null instead of throwing.
    /// </summary>
    [Fact]
    public void DevBuilderProfile_ExportsAndImports_AsSharedJson()
    {
        var profile = new DevBuilderProfile { Name = "Map work", MapVanillaKey = "Enoch", ExtraModIds = [5, 6], LinkedServerKey = null };

        var json = DevBuilder.ExportProfileJson(profile);
        var back = DevBuilder.ImportProfileJson(json);

        Assert.Contains("\"mapVanillaKey\": \"Enoch\"", json);
        Assert.DoesNotContain("linkedServerKey", json);
        Assert.NotNull(back);
        Assert.Equal((profile.Id, "Map work", "Enoch"), (back.Id, back.Name, back.MapVanillaKey));
        Assert.Equal([5UL, 6], back.ExtraModIds);
        var bare = DevBuilder.ImportProfileJson("""{"id":" ","name":""}""")!;
        Assert.Equal((32, "Imported profile"), (bare.Id.Length, bare.Name));
        Assert.Null(DevBuilder.ImportProfileJson("not json"));
    }
}
