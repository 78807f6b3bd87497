/*
 * Builds each input file Core parses inside a temp folder for the test, calls the matching reader
 * or writer, and checks which records survive and how missing or malformed values fall back. Every
 * test shares the one folder made for the instance. xUnit creates a new instance per test and
 * disposes it afterwards. Some tests rewrite the same file partway through, so later assertions
 * depend on the earlier calls having already run.
 */
using System.Text;
using System.Text.Json;
using DayZHygiene.Core;
using static DayZHygiene.Tests.CoreTestEnv;

namespace DayZHygiene.Tests;

// The files Core reads: the launchers' lists, the server-list cache, pins, Steam's ACF, tips and a
// dedicated-server folder; each made here in a temp folder.
public sealed class CoreFilesTests : IDisposable
{
    /// <summary>
    /// Unique folder per test instance. Every path below is combined under it, and Dispose removes
    /// it recursively.
    /// </summary>
    private readonly string _dir = NewDir("core-files-");

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still locked at teardown does not turn a
        // passing test into a failure.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Of the five recent joins only two survive: entries with an empty ip, a zero port or no
    /// endpoint are dropped. The +02:00 offset is honoured, so 12:00 local compares equal to 10:00
    /// UTC in EffectiveJoined. Favourites are read with markActive set and come back active, and
    /// the favourite without an ip is dropped.
    /// </summary>
    [Fact]
    public void LauncherSettings_GiveDayZPath_RecentJoins_AndFavourites()
    {
        var f = Write(_dir, "settings.json", """
            {"dayzpath":"C:\\Games\\DayZ",
             "latestjoined":[{"endpoint":{"ip":"1.2.3.4","port":2302},"joined":"2024-05-01T12:00:00+02:00"},
                             {"endpoint":{"ip":"","port":2302}},{"endpoint":{"ip":"5.6.7.8","port":0}},
                             {"endpoint":{"ip":"5.6.7.8","port":2402}},{"joined":"x"}],
             "favourites":[{"ip":"9.9.9.9","port":2302},{"port":2302}]}
            """);

        Assert.Equal(@"C:\Games\DayZ", DzsaSettingsReader.TryReadDayZPath(f));
        var recent = DzsaSettingsReader.ReadLatestJoined(f);
        Assert.Equal(["1.2.3.4:2302", "5.6.7.8:2402"], recent.Select(e => $"{e.Ip}:{e.Port}"));
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero), recent[0].EffectiveJoined);
        Assert.Null(recent[1].LastJoined);
        Assert.All(recent, e => Assert.False(e.IsActive));
        var fav = Assert.Single(DzsaSettingsReader.ReadFavouritesJson(f, markActive: true));
        Assert.Equal(("9.9.9.9", 2302, true, "dzsa-favourites-json"), (fav.Ip, fav.Port, fav.IsActive, fav.Source));

        // A port written as a string aborts the whole read.
        Write(_dir, "settings.json", """{"latestjoined":[{"endpoint":{"ip":"1.2.3.4","port":"2302"}}]}""");
        // f still points at the rewritten settings.json, so the same path now holds the
        // string-typed port.
        Assert.Throws<InvalidOperationException>(() => DzsaSettingsReader.ReadLatestJoined(f));
    }

    /// <summary>
    /// Latin1 writes U+0099 as the single byte 0x99, which Windows-1252 reads as ™, so the name
    /// only matches if the reader uses that code page. An IPv6 host keeps its colons and only the
    /// last one splits off the port. An unparsable connection endpoint falls back to the query
    /// endpoint, and an entry with neither is dropped.
    /// </summary>
    [Fact]
    public void VanillaFavourites_AreReadAsWindows1252_WithIpv6Hosts_AndQueryFallback()
    {
        var xml = "<?xml version=\"1.0\"?><Favourites><List>" +
                  "<Server Name=\"Alpha\u0099\" ConnectionEndPoint=\"1.2.3.4:2302\" QueryEndPoint=\"1.2.3.4:27016\"/>" +
                  "<Server Name=\"Six\" ConnectionEndPoint=\"::1:2402\"/>" +
                  "<Server Name=\"Q\" ConnectionEndPoint=\"bad\" QueryEndPoint=\"5.6.7.8:27017\"/>" +
                  "<Server Name=\"None\"/></List></Favourites>";
        var path = Path.Combine(_dir, "DayZ_Favourites.xml");
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(xml));

        var list = BohemiaFavouritesReader.Read(path);

        Assert.Equal(["Alpha™ 1.2.3.4:2302", "Six ::1:2402", "Q 5.6.7.8:27017"], list.Select(e => $"{e.Name} {e.Ip}:{e.Port}"));
        Assert.All(list, e => Assert.Equal(("bohemia-favourites", true), (e.Source, e.IsActive)));
    }

    /// <summary>
    /// A server is found by its query endpoint and, when gamePort is given, by that port too, so
    /// 2302 and 27016 return the same object. The duplicate and zero workshop ids collapse to one
    /// id. A server without a mods array has ModListKnown false, and without isPassword its
    /// PasswordProtected is null. The row with an empty ip is not loaded, leaving three. BestByIp
    /// picks Beta's 50 players over Alpha's 42.
    /// </summary>
    [Fact]
    public void ServerListCache_ResolvesGamePortAliases_AndPicksBestPerIp()
    {
        var path = Write(_dir, "dayz-servers.json", """
            {"result":[
              {"endpoint":{"ip":"1.2.3.4","port":27016},"gamePort":2302,"name":"Alpha","map":"chernarusplus",
               "players":42,"maxPlayers":60,"isPassword":true,
               "mods":[{"steamWorkshopId":1559212036,"name":"CF"},{"steamWorkshopId":1559212036},{"steamWorkshopId":0}]},
              {"endpoint":{"ip":"1.2.3.4","port":27017},"gamePort":2402,"name":"Beta","players":50,"password":"?"},
              {"endpoint":{"ip":"1.2.3.4","port":27018},"name":"Gamma"},
              {"endpoint":{"ip":"","port":1}}]}
            """);

        var index = DayzServersCacheIndex.Load(path);

        var alpha = index.Resolve("1.2.3.4", 2302);
        Assert.NotNull(alpha);
        Assert.Same(alpha, index.Resolve("1.2.3.4", 27016));
        Assert.Equal((new EndpointKey("1.2.3.4", 27016), 2302, true, true), (alpha.Endpoint, alpha.GamePort, alpha.PasswordProtected, alpha.ModListKnown));
        Assert.Equal([1559212036UL], alpha.ModIds);
        Assert.Equal("CF", alpha.ModNames[1559212036]);
        var beta = index.Resolve("1.2.3.4", 2402)!;
        Assert.Null(beta.PasswordProtected);
        Assert.False(beta.ModListKnown);
        Assert.Equal(3, index.AllServers.Count());
        Assert.Equal("Beta", index.BestByIp("1.2.3.4")!.Name);

        // Upsert replaces the server on either of its ports instead of adding a second row.
        index.Upsert(new ServerInfo { Endpoint = new EndpointKey("1.2.3.4", 27017), GamePort = 2402, Name = "Beta2", Players = 1 });
        Assert.Equal("Beta2", index.Resolve("1.2.3.4", 2402)!.Name);
        // Beta2 now reports 1 player, so Alpha's 42 win BestByIp again.
        Assert.Equal("Alpha", index.BestByIp("1.2.3.4")!.Name);
    }

    [Fact]
    public void PinsFile_ReplacesEachListItNames_AndPinsByIdNameOrPath()
    {
        var defaults = PinPolicyLoader.LoadDefaults(Path.Combine(_dir, "absent.json"));
        Assert.True(PinPolicyLoader.IsPinned(defaults, 1559212036, "", ""));
        Assert.True(PinPolicyLoader.IsPinned(defaults, 1, "@CF", ""));

        var pins = Write(_dir, "pins.json", """{"workshopIds":[111],"namePatterns":["MyKeep"]}""");
        // The file names only workshopIds and namePatterns, so both lists are replaced: 1559212036
        // and its name lose their pin. The path rules are not named here, so the default path pins
        // still apply to the folder checked below. Name matching ignores case, so MyKeep matches
        // "mykeep tools".
        var policy = PinPolicyLoader.LoadDefaults(pins);

        Assert.True(PinPolicyLoader.IsPinned(policy, 111, "x", "/x"));
        Assert.False(PinPolicyLoader.IsPinned(policy, 1559212036, "Community Framework", "/x"));
        Assert.True(PinPolicyLoader.IsPinned(policy, 2, "mykeep tools", "/x"));
        Assert.True(PinPolicyLoader.IsPinned(policy, 3, "x", @"D:\Game projects\Dayz\HexMarket2"));

        Write(_dir, "pins.json", "{ nope");
        // Malformed JSON is not turned into defaults; a JsonException or subtype propagates.
        Assert.ThrowsAny<JsonException>(() => PinPolicyLoader.LoadDefaults(pins));
    }

    /// <summary>
    /// The manifest file sits two levels above the content folder and carries the same number in
    /// its name, so FindAcfPath is null until it is written.
    /// </summary>
    [Fact]
    public void WorkshopAcf_FlagsStaleManifests_AndMergesRepeatedBlocks()
    {
        var content = Path.Combine(_dir, "steamapps", "workshop", "content", "221100");
        Directory.CreateDirectory(content);
        Assert.Null(WorkshopSteamAcf.FindAcfPath(content));
        Write(_dir, "steamapps/workshop/appworkshop_221100.acf", """
            "AppWorkshop"
            {
              "WorkshopItemsInstalled"
              {
                "1559212036" { "size" "1000" "timeupdated" "1700000000" "manifest" "11" }
                "2545327648" { "size" "5" "timeupdated" "1700000000" "manifest" "21" }
              }
              "WorkshopItemDetails"
              {
                "1559212036" { "manifest" "11" "timeupdated" "1710000000" "latest_manifest" "11" }
                "2545327648" { "manifest" "21" "latest_manifest" "22" }
              }
            }
            """);

        // Each item appears in both blocks and the entries are merged. Size comes from
        // WorkshopItemsInstalled, while the later timeupdated (1710000000) replaces the earlier
        // one. An item is stale only when manifest differs from latest_manifest (21 vs 22), and an
        // id absent from the file is not stale.
        var items = WorkshopSteamAcf.ReadItems(content);

        Assert.False(WorkshopSteamAcf.IsStale(content, 1559212036));
        Assert.True(WorkshopSteamAcf.IsStale(content, 2545327648));
        Assert.False(WorkshopSteamAcf.IsStale(content, 42));
        Assert.Equal(1000, items[1559212036].SizeBytes);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1710000000).UtcDateTime, items[1559212036].UpdatedUtc);
    }

    [Fact]
    public void TipsFile_TakesPlainAndObjectTips_AndFallsBackWhenEmpty()
    {
        // Strings are trimmed, objects need non-blank text and keep by, and a whitespace-only
        // text, a text-less object and a bare number are skipped.
        var path = Write(_dir, "dayz-tips.json", """{"tips":[" plain ",{"text":"obj","by":"Ann"},{"text":" "},{"by":"x"},3]}""");

        var tips = DayZTipLoader.Load(path);

        Assert.Equal(["plain|", "obj|Ann"], tips.Select(t => $"{t.Text}|{t.By}"));
        Write(_dir, "dayz-tips.json", """{"tips":[]}""");
        // An empty tips list returns the shared BuiltInFallback instance itself, checked by
        // reference.
        Assert.Same(DayZTipLoader.BuiltInFallback, DayZTipLoader.Load(path));
    }

    /// <summary>
    /// A root @ folder whose meta.cpp has a publishedid is a WorkshopCopy, root @ folders without
    /// one are LocalBuild with id 0, and the folder named by -serverMod in start.bat is ServerSide.
    /// Client mods sort by folder name ahead of server-side ones, and logs has no @ and is not a
    /// mod. The rem line is ignored, so the port is 2402 from the real command. The map is the
    /// template text after the dot.
    /// </summary>
    [Fact]
    public void ServerFolder_GivesModsPortsNameAndMap_AndTheStartScript()
    {
        var root = Path.Combine(_dir, "server");
        Write(_dir, "server/DayZServer_x64.exe", "");
        Write(_dir, "server/serverDZ.cfg", "hostname = \"My Test Server\";\nsteamQueryPort = 27020;\ntemplate = \"dayzOffline.enoch\";\n");
        Write(_dir, "server/start.bat", "rem -port=70000\nDayZServer_x64.exe -config=serverDZ.cfg -port=2402 \"-serverMod=servermods/@Admin;\"\n");
        Write(_dir, "server/@CF/meta.cpp", "publishedid = 1559212036;\nname = \"Community Framework\";\n");
        Write(_dir, "server/@Local/addons/local.pbo", "");
        Write(_dir, "server/@Keys/keys/k.bisign", "");
        Write(_dir, "server/@Namalsk Island/addons/map.pbo", "");
        Write(_dir, "server/servermods/@Admin/meta.cpp", "publishedid = 1564026768;\nname = \"VPP\";\n");
        Directory.CreateDirectory(Path.Combine(root, "logs"));

        var mods = ServerFolderMods.Read(root);

        Assert.Equal(["@CF WorkshopCopy 1559212036", "@Keys LocalBuild 0", "@Local LocalBuild 0", "@Namalsk Island LocalBuild 0", "@Admin ServerSide 1564026768"],
            mods.Select(m => $"{m.FolderName} {m.Kind} {m.PublishedId}"));
        Assert.Equal("My Test Server", ServerFolderMods.ReadHostname(root));
        Assert.Equal("enoch", ServerFolderMods.ReadMissionMap(root));
        Assert.Equal(2402, ServerFolderMods.ReadGamePort(root));
        Assert.Equal(27020, ServerFolderMods.ReadSteamQueryPort(root));
        Assert.Equal([1564026768UL], ServerFolderMods.ServerSideWorkshopIds([root]));
        Assert.Equal([1559212036UL], ServerFolderMods.ClientFacingWorkshopIds([root]));

        // Steam copies and local builds go to -mod; server-side mods to -serverMod; the script
        // is written beside the server (running it through cmd.exe is Windows-only).
        var psi = ServerLaunch.CreateStartInfo(root, 2402, [1559212036]);
        var script = File.ReadAllText(Path.Combine(root, ".hygiene-start.cmd"));
        Assert.Equal("cmd.exe", psi.FileName);
        Assert.Contains("\"-mod=@CF;@Keys;@Local;@Namalsk Island\"", script);
        Assert.Contains(@"-serverMod=servermods\@Admin", script);
        Assert.Contains($"-profiles={Path.Combine(root, "logs")}", script);
        Assert.Contains("-port=2402", script);
        // A quoted -mod= is read back whole, spaces and all.
        Assert.Equal(["CF", "Keys", "Local", "Namalsk Island"], ServerLaunch.ReadStartCmdClientMods(root).Order());
        // A server folder whose name is not ASCII is written into the script as it is.
        var accented = Path.Combine(_dir, "Serveur été");
        // Moving the folder keeps the same files, so only the path differs between the two
        // scripts.
        Directory.Move(root, accented);
        ServerLaunch.CreateStartInfo(accented, 2402, []);
        Assert.Contains($"-profiles={Path.Combine(accented, "logs")}", File.ReadAllText(Path.Combine(accented, ".hygiene-start.cmd")));
    }

    [Fact]
    public void ServerFolder_SeedsMissingWorkshopCopies_StagesNewerBuilds_AndDeletesCopies()
    {
        var ws = Path.Combine(_dir, "ws");
        Write(_dir, "ws/111/meta.cpp", "publishedid = 111;\nname = \"Kit One\";\n");
        Write(_dir, "ws/222/meta.cpp", "publishedid = 222;\nname = \"Two\";\n");
        Write(_dir, "ws/333/readme.txt", "not downloaded");
        Write(_dir, "dev/@Two/meta.cpp", "publishedid = 222;\nname = \"Two\";\n");
        var root = Path.Combine(_dir, "dev");

        Assert.Equal([111UL], ServerFolderMods.SeedMissingWorkshopCopies(root, ws, [111, 222, 333, 0]));
        var seeded = Path.Combine(root, "@Kit One");
        Assert.True(File.Exists(Path.Combine(seeded, "meta.cpp")));

        // A newer Workshop build is staged over the copy; a real server install is never seeded.
        Write(_dir, "ws/222/addons/new.pbo", "new");
        // Backdating the copy's meta.cpp makes the just-written Workshop folder the newer build,
        // which is what makes the copy pending.
        File.SetLastWriteTimeUtc(Path.Combine(root, "@Two", "meta.cpp"), DateTime.UtcNow.AddDays(-2));
        Assert.True(ServerFolderMods.WorkshopCopyPending(root, ws, 222));
        Assert.Equal([222UL], ServerFolderMods.StageWorkshopCopies(root, ws, [222]));
        Assert.True(File.Exists(Path.Combine(root, "@Two", "addons", "new.pbo")));
        // A DayZServer.exe in the folder marks a real install, so even the removed @Kit One is not
        // seeded again.
        Write(_dir, "dev/DayZServer.exe", "");
        Directory.Delete(seeded, true);
        Assert.Empty(ServerFolderMods.SeedMissingWorkshopCopies(root, ws, [111]));

        // The copy is located by its publishedid, not by its folder name.
        Assert.True(ServerFolderMods.TryDeleteWorkshopCopy(root, 222));
        Assert.False(Directory.Exists(Path.Combine(root, "@Two")));
    }

    /// <summary>
    /// The hostname EXAMPLE NAME reads as null, and the out-of-range query port 99999 falls back to
    /// 27016. With no start script the game port is 2302. Without a server executable
    /// CreateStartInfo throws instead of writing a script.
    /// </summary>
    [Fact]
    public void ServerFolder_DefaultsWhenCfgAndScriptsSayNothing()
    {
        Write(_dir, "bare/serverDZ.cfg", "hostname = \"EXAMPLE NAME\";\nsteamQueryPort = 99999;\n");
        var root = Path.Combine(_dir, "bare");

        Assert.Null(ServerFolderMods.ReadHostname(root));
        Assert.Equal(2302, ServerFolderMods.ReadGamePort(root));
        Assert.Equal(27016, ServerFolderMods.ReadSteamQueryPort(root));
        Assert.Throws<FileNotFoundException>(() => ServerLaunch.CreateStartInfo(root, 2302, []));
    }
}
