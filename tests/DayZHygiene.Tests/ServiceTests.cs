/*
 * Runs HygieneService's jobs against launcher files, a Workshop folder and saved state that the
 * constructor writes, and checks what each job reports and what it writes back. Each test calls
 * Start for a fresh service, and Initialize reads everything the profile holds. A second Start
 * inside a test therefore shows what the first service saved. Alpha, Beta and Gamma appear in the
 * DZSA settings, the Bohemia XML and the cached server list under different ports. Much of the
 * checking is that the service folds these into one row per server. Static hooks such as the list
 * URL are swapped for a test and restored in a finally block.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using DayZHygiene.Core;
using static DayZHygiene.Tests.CoreTestEnv;

namespace DayZHygiene.Tests;

// HygieneService's jobs on a player profile each test builds in a temp folder: HOME (Documents,
// Steam) and the XDG folders (LocalAppData, the app folder) point there, so nothing reads the real
// user profile. The public list, the launchers' files and the Workshop folder are made here; live
// servers are loopback listeners.
[Collection(nameof(CoreProcessWide))]
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// These variables are redirected into the temp folder for each test, and Dispose puts the
    /// saved values back.
    /// </summary>
    private static readonly string[] ProfileVars = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the real values before
    /// they are overwritten. An unset variable is stored as null, and restoring null removes it
    /// again.
    /// </summary>
    private readonly Dictionary<string, string?> _savedEnv = ProfileVars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    /// <summary>
    /// Everything a test writes lives under this folder, and Dispose deletes it.
    /// </summary>
    private readonly string _root = NewDir("dzh-svc-");
    private readonly string _docs, _client, _workshop, _dzsa, _xml;

    public ServiceTests()
    {
        // The folders must exist: GetFolderPath gives "" for a missing one.
        foreach (var v in ProfileVars)
            Environment.SetEnvironmentVariable(v, Directory.CreateDirectory(Path.Combine(_root, v.ToLowerInvariant())).FullName);
        // This is the same folder HOME was just pointed at, so "Documents" here is the profile's
        // Documents folder.
        var home = Path.Combine(_root, "home");
        // This guard fails fast if the settings path still resolves outside the temp folder,
        // before anything is written to a real profile.
        Assert.StartsWith(_root, HygieneSettings.DefaultPath());
        _docs = Path.Combine(home, "Documents");
        // The client and Workshop folders share one library root. The client is found only through
        // the DZSA "dayzpath" setting, and the Workshop content is found from the client's
        // library.
        var lib = Path.Combine(_root, "lib", "steamapps");
        _client = Directory.CreateDirectory(Path.Combine(lib, "common", "DayZ")).FullName;
        _workshop = Directory.CreateDirectory(Path.Combine(lib, "workshop", "content", "221100")).FullName;
        // Alpha: CF + Guns (both on disk). Beta: official, vanilla. Gamma: CF + Map (not on disk).
        _dzsa = Write(_docs, "DZSALauncher/settings.json", $$"""
            {"dayzpath": {{JsonValue.Create(_client).ToJsonString()}}, "other": 7,
             "favourites": [{"ip":"10.0.0.1","port":27016}],
             "latestjoined": [{"endpoint":{"ip":"10.0.0.3","port":2302},"joined":"{{DateTimeOffset.Now.AddDays(-2):O}}"}]}
            """);
        // The cached public list maps each server's query endpoint (port 27016) to its game port.
        // This is how launcher rows written with game ports are matched.
        Write(_docs, "DZSALauncher/dayz-servers.json", ServerList("Alpha"));
        // Beta is a favourite only in the Bohemia file, and it is written with both its connection
        // (game) and query ports.
        _xml = Write(_docs, "DayZ/DayZ_Favourites.xml",
            """<FavouriteServers><Server Name="Beta" ConnectionEndPoint="10.0.0.2:2402" QueryEndPoint="10.0.0.2:27016"/></FavouriteServers>""");
        // CF and Guns both ship shared.pbo, in different case, which gives Alpha's pack a .pbo
        // conflict. Old (9999) is used by no listed server.
        Mod(1001, "CF", "cf.pbo", "shared.pbo");
        Mod(1002, "Guns", "guns.pbo", "SHARED.pbo");
        Mod(9999, "Old", "old.pbo");
    }

    public void Dispose()
    {
        // Deconstruction of the KeyValuePair yields each variable and its saved value. A null
        // value deletes the variable.
        foreach (var (v, value) in _savedEnv)
            Environment.SetEnvironmentVariable(v, value);
        // An IOException from a file still held open is swallowed, so cleanup cannot fail a test
        // that passed.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// The endpoints are query ports, and gamePort carries the join port. The Alpha name is a
    /// parameter so the online-download test can tell fresh data from the file's. Beta has an
    /// official-style name and no mods, and Gamma needs 1003, which is not on disk.
    /// </summary>
    private static string ServerList(string alphaName) => $$"""
        [{"endpoint":{"ip":"10.0.0.1","port":27016},"gamePort":2302,"name":"{{alphaName}}","map":"chernarusplus","players":40,
          "mods":[{"steamWorkshopId":1001,"name":"CF"},{"steamWorkshopId":1002,"name":"Guns"}]},
         {"endpoint":{"ip":"10.0.0.2","port":27016},"gamePort":2402,"name":"DayZ US 1-23 (Public)","map":"Enoch","players":60,"mods":[]},
         {"endpoint":{"ip":"10.0.0.3","port":27016},"gamePort":2302,"name":"Gamma","map":"chernarusplus","players":5,
          "mods":[{"steamWorkshopId":1001,"name":"CF"},{"steamWorkshopId":1003,"name":"Map"}]}]
        """;

    /// <summary>
    /// Writes meta.cpp with the published id and name, plus one file per .pbo whose content is
    /// "PBO" followed by the id. These are the bytes that Unused sizes add up.
    /// </summary>
    private void Mod(ulong id, string name, params string[] pbos)
    {
        Write(_workshop, $"{id}/meta.cpp", $"publishedid = {id};\nname = \"{name}\";");
        foreach (var p in pbos)
            Write(_workshop, $"{id}/addons/{p}", "PBO" + id);
    }

    /// <summary>
    /// Every call builds a new service over the same temp profile. Null arguments leave the pins,
    /// DayZ and Workshop paths to discovery.
    /// </summary>
    private HygieneService Start(string? pins = null, string? dayZ = null, string? workshop = null)
    {
        var svc = new HygieneService();
        svc.Initialize(pins, dayZ, workshop);
        return svc;
    }

    /// <summary>
    /// Single throws when there is no row or more than one row for the IP, so every lookup also
    /// asserts there are no duplicates.
    /// </summary>
    private static ActiveServerEntry Row(HygieneService svc, string ip) => svc.ActiveState.Servers.Single(s => s.Ip == ip);

    [Fact]
    public void Initialize_FindsTheGameAndLaunchers_AndMergesFavouritesAndJoinsOnce()
    {
        var svc = Start();

        // All four locations come from the DZSA settings hint, its folder and the Documents
        // layout, without any override.
        Assert.Equal(_client, svc.Paths.DayZClient);
        Assert.Equal(_workshop, svc.Paths.WorkshopContent);
        Assert.Equal(Path.GetDirectoryName(_dzsa), svc.Paths.DzsaDocuments);
        Assert.Equal(_xml, svc.Paths.BohemiaFavourites);
        Assert.Empty(svc.Paths.Warnings);
        // Launcher endpoints (game ports) land on the cache's query endpoint, named from the cache.
        Assert.Equal(["10.0.0.1:27016 Alpha fav active", "10.0.0.2:27016 Beta fav active", "10.0.0.3:27016 Gamma joined"],
            svc.ActiveState.Servers.OrderBy(s => s.Ip).Select(s =>
                $"{s.Ip}:{s.Port} {s.Name}{(s.IsFavorite ? " fav" : "")}{(s.IsActive ? " active" : "")}{(s.History ? " joined" : "")}"));
        // Every row is tagged with the same source, whether it came from DZSA favourites, Bohemia
        // favourites or the joined history.
        Assert.All(svc.ActiveState.Servers, s => Assert.Equal(HygieneService.FromManager, s.From));
        // Gamma's join in the DZSA file is two days old.
        Assert.True(svc.IsRecentJoin(Row(svc, "10.0.0.3")));

        // A second start reads the saved list: no duplicates, the player's changes kept, and a
        // removed-from-Active favourite is not made Active again by its launcher.
        Row(svc, "10.0.0.1").IsActive = false;
        // Turning Active off together with ActiveDismissed records that the player removed the
        // row.
        Row(svc, "10.0.0.1").ActiveDismissed = true;
        // This saves the edited list, which the next Start reads instead of rebuilding it.
        svc.SaveActive();
        // The launcher files are unchanged, so their three servers must fold into the three saved
        // rows.
        var again = Start();
        Assert.Equal(3, again.ActiveState.Servers.Count);
        Assert.False(Row(again, "10.0.0.1").Manageable);
        // Zero means no row was added or re-activated. The DZSA favourite for Alpha matches the
        // saved row, and markActive does not override the dismissal.
        Assert.Equal(0, again.MergeLaunchersIntoActive(markActive: true));
        Assert.False(Row(again, "10.0.0.1").IsActive);
    }

    [Fact]
    public void RediscoverPaths_SettingsOverridesWin_AndMissingFoldersAreWarned()
    {
        // The DayZ override points at a folder that does not exist, while the Workshop override is
        // real.
        var svc = Start(dayZ: Path.Combine(_root, "nope"), workshop: _workshop);

        Assert.Equal(Path.Combine(_root, "nope"), svc.Paths.DayZClient);
        // The client folder is missing, so no !Workshop folder under it can be found.
        Assert.Null(svc.Paths.WorkshopJunctions);
        Assert.Contains(svc.Paths.Warnings, w => w.Contains("DayZ folder"));

        // This creates the junction folder that the last discovery is expected to pick up.
        Directory.CreateDirectory(Path.Combine(_client, "!Workshop"));
        // Deleting the settings file removes both the DZSA folder's marker and the "dayzpath"
        // hint.
        File.Delete(_dzsa);
        // Passing nulls drops both overrides, so discovery starts over.
        svc.RediscoverPaths(null, null);
        // Without the launcher's hint and with no Steam library, nothing is guessed.
        Assert.Null(svc.Paths.DayZClient);
        Assert.Null(svc.Paths.DzsaDocuments);
        Assert.Contains(svc.Paths.Warnings, w => w.Contains("DZSA"));

        // Only the client is given. _client sits in lib/steamapps/common/DayZ, and the Workshop
        // content is read from the same steamapps library.
        svc.RediscoverPaths(_client, null);
        Assert.Equal(_workshop, svc.Paths.WorkshopContent);
        Assert.Equal(Path.Combine(_client, "!Workshop"), svc.Paths.WorkshopJunctions);
    }

    [Fact]
    public void Refresh_TagsModsOnDisk_ByPinsActivePacksAndProtectedIds()
    {
        // The pins file pins only CF, and the name patterns and protected paths are empty.
        var pins = Write(_root, "pins.json", """{"workshopIds":[1001],"namePatterns":[],"protectedPaths":[]}""");
        var svc = Start(pins);
        svc.SeedKeepSetFromInstalledPacks();

        // Tags here: CF is pinned even though Alpha and Gamma both use it, Guns is used only by
        // Alpha, and Old is used by no server.
        var r = svc.Refresh(preloadDetails: true, protectIds: null);

        Assert.Equal(["1001 CF Pinned", "1002 Guns Unique", "9999 Old Unused"],
            r.Mods.OrderBy(m => m.Id).Select(m => $"{m.Id} {m.Name} {m.Tag}"));
        // The four counts are pinned, unique, shared and unused. Nothing is shared because the
        // only mod used twice (CF) is pinned.
        Assert.Equal((1, 1, 0, 1), (r.PinnedCount, r.UniqueCount, r.SharedCount, r.UnusedCount));
        // Unused bytes cover every file in the mod's folder, including meta.cpp, and not only its
        // .pbo files.
        Assert.Equal(new FileInfo(Path.Combine(_workshop, "9999", "addons", "old.pbo")).Length
                     + new FileInfo(Path.Combine(_workshop, "9999", "meta.cpp")).Length, r.UnusedBytes);
        // UsedBy holds the server's query endpoint, not the game port 2302.
        Assert.Equal([new EndpointKey("10.0.0.1", 27016)], r.Mods.Single(m => m.Id == 1002).UsedBy);

        // Mods the app protects (downloads in progress, owner servers) never count as Unused.
        Assert.Equal(0, svc.Refresh(preloadDetails: false, protectIds: [9999]).UnusedCount);
        // The Unique mods of one server: on disk, not pinned, used by no other Active server.
        Assert.Equal([1002ul], svc.GetUniqueModsForKeepServer(Row(svc, "10.0.0.1")).Select(m => m.Id));
        // A favourite that is not Active still needs its mods: Guns is no longer Alpha's alone.
        svc.AddFavourites([new ActiveServerEntry { Ip = "10.0.0.9", Port = 2302, CachedModIds = [1002] }]);
        // The new favourite is not Active, yet its Guns entry is enough to stop Guns counting as
        // Alpha's alone.
        Assert.Empty(svc.GetUniqueModsForKeepServer(Row(svc, "10.0.0.1")));
    }

    [Fact]
    public void PackPresence_ScoresAndModLists_FollowTheWorkshopFolder()
    {
        var svc = Start();
        var alpha = Row(svc, "10.0.0.1");
        var gamma = Row(svc, "10.0.0.3");

        // Alpha's two mods are both on disk with .pbo files.
        Assert.Equal(PackPresence.Complete, svc.GetPackPresence(alpha));
        // Gamma has CF but not Map.
        Assert.Equal(PackPresence.Partial, svc.GetPackPresence(gamma));
        var score = svc.ScoreAgainstDisk(gamma);
        // Gamma scores 1 of 2 mods present, so the fraction is 0.5. The mod list counts as known
        // because the cached list gives it.
        Assert.Equal((2, 1, 0.5, true), (score.Total, score.Overlap, score.Fraction, score.ModListKnown));
        Assert.True(HygieneService.IsPlayableScore(svc.ScoreAgainstDisk(alpha)));
        // Half a pack is not enough to be playable.
        Assert.False(HygieneService.IsPlayableScore(score));
        Assert.Equal([(1003ul, "Map")], svc.GetMissingMods(gamma));
        Assert.Equal([(1001ul, "CF")], svc.GetPresentMods(gamma));
        // Two mods of one pack ship the same .pbo name (any case): each is listed against it.
        Assert.Equal(["1001 CF", "1002 Guns"], svc.GetPackPboConflicts(alpha).Select(c => $"{c.ModId} {c.ModName}"));
        // Either casing may be reported, because CF's file is shared.pbo and Guns' is SHARED.pbo.
        Assert.Equal("shared.pbo", svc.GetPackPboConflicts(alpha)[0].SharedFile, ignoreCase: true);

        // A folder without any .pbo is no longer missing for a download, but cannot be played.
        Directory.CreateDirectory(Path.Combine(_workshop, "1003"));
        // An empty folder is enough to leave the download-missing list.
        Assert.Empty(svc.GetMissingMods(gamma));
        Assert.Equal([1003ul], svc.GetModsMissingPbo(gamma).Select(m => m.Id));
        // Readiness needs .pbo content, so the empty folder fails it and the pack stays Partial.
        Assert.False(svc.WorkshopModReadyOnDisk(1003));
        Assert.Equal(PackPresence.Partial, svc.GetPackPresence(gamma));

        // Everything on disk, but the server's own list was cut short.
        Mod(1003, "Map", "map.pbo");
        // A cut-off server list outranks Complete even with every listed mod on disk.
        gamma.CachedModListTruncated = true;
        Assert.Equal(PackPresence.CutOff, svc.GetPackPresence(gamma));
        // No list at all, and a server the service knows only by endpoint.
        Assert.Equal(PackPresence.None, svc.GetPackPresence(new ActiveServerEntry { Ip = "10.9.9.9", Port = 1 }));
        // The lookup uses the game port, which the cache resolves to Alpha's query endpoint.
        Assert.Equal("Alpha", svc.TryGetServerMods("10.0.0.1", 2302)!.Name);
        // A listed server whose mods the list does not give has no mods to offer yet.
        svc.Cache!.Upsert(new ServerInfo { Endpoint = new EndpointKey("10.0.0.8", 27016), Name = "Delta" });
        // Delta has no mods field, so the result is null rather than an empty list.
        Assert.Null(svc.TryGetServerMods("10.0.0.8", 27016));
    }

    [Fact]
    public void KeepSet_SeedsCompletePacks_DemotesMostlyMissingOnes_AndSuggestsPlayedServers()
    {
        var svc = Start();
        var beta = Row(svc, "10.0.0.2");
        var gamma = Row(svc, "10.0.0.3");
        // While the Workshop folder is unknown nothing can be judged incomplete.
        svc.RediscoverPaths(null, Path.Combine(_root, "gone"));
        // With no Workshop folder, nothing is demoted, so Alpha stays Active.
        svc.DemoteIncompleteActive();
        Assert.True(Row(svc, "10.0.0.1").IsActive);
        // Passing nulls clears the bad override, so the real Workshop folder is found again.
        svc.RediscoverPaths(null, null);
        // Gamma was only a joined server, and this makes it Active so that demotion can judge it.
        gamma.IsActive = true;
        svc.DemoteIncompleteActive();
        // Gamma has half its pack: it stays; Beta is vanilla (nothing to miss).
        Assert.True(gamma.IsActive);
        Assert.True(beta.IsActive);
        // With CF gone, Gamma has none of its two mods on disk.
        Directory.Delete(Path.Combine(_workshop, "1001"), true);
        svc.DemoteIncompleteActive();
        Assert.False(gamma.Manageable);

        // Both of Gamma's mods are put on disk with .pbo files, which makes its pack complete.
        Mod(1001, "CF", "cf.pbo");
        Mod(1003, "Map", "map.pbo");
        // The count is 1 because only Gamma is newly suggested. Alpha and Beta are already Active.
        Assert.Equal(1, svc.SuggestServersFromInstalledMods());
        Assert.True(gamma.IsActive);

        // A played server the player removed from Active is never put back by seeding.
        gamma.IsActive = false;
        // The removal is recorded the same way a player's would be.
        gamma.ActiveDismissed = true;
        svc.SeedKeepSetFromInstalledPacks();
        Assert.False(gamma.IsActive);
        Assert.Equal(0, svc.SuggestServersFromInstalledMods());
    }

    [Fact]
    public async Task WorkingList_JoinsOwnerServersAndResetToRecentPlays()
    {
        // Before the list is known, Beta is saved under its launcher's game port and removed from
        // Active; once the list is downloaded, Sync finds it: nothing added twice, the removal stands.
        File.Delete(Path.Combine(_docs, "DZSALauncher", "dayz-servers.json"));
        var svc = Start();
        // Beta's row is keyed by game port 2402 until the list maps it to query port 27016.
        Assert.Equal(2402, Row(svc, "10.0.0.2").Port);
        (Row(svc, "10.0.0.2").IsActive, Row(svc, "10.0.0.2").ActiveDismissed) = (false, true);
        // A loopback HTTP listener serves the fixture list with status 200.
        var (listener, url) = Serve((_, _) => (200, ServerList("Alpha")));
        var savedUrl = DzsaServerListFetch.ServerListUrl;
        // The list URL is static, so it is restored in finally whether or not the download
        // succeeds.
        DzsaServerListFetch.ServerListUrl = url;
        try
        {
            // WaitAsync bounds the wait, so a hung download fails the test instead of stalling it.
            Assert.True((await svc.RefreshServerListOnlineAsync().WaitAsync(TimeSpan.FromSeconds(20))).Ok);
        }
        finally
        {
            DzsaServerListFetch.ServerListUrl = savedUrl;
            listener.Close();
        }
        // Merging after the download adds nothing, because the launcher servers already have rows.
        Assert.Equal(0, svc.MergeLaunchersIntoActive(false));
        // Canonicalising moves Beta's row from game port 2402 to the query endpoint, and the count
        // of 3 shows no duplicate was made for it.
        svc.CanonicalizeActiveEndpoints();
        Assert.Equal(3, svc.ActiveState.Servers.Count);
        Assert.False(Row(svc, "10.0.0.2").IsActive);

        // This records a joined server that is absent from the list. It becomes the stale join
        // further down.
        svc.NoteServerJoined("10.0.0.5", 2302);
        // The first call marks the owner row and reports a change. Repeating the call with the
        // same arguments returns the same instance and no change.
        var owner = svc.EnsureOwnerServer("My box", "127.0.0.1", 2302, addIfMissing: false, out var changed);
        Assert.True(changed);
        Assert.True(owner!.Owner);
        Assert.NotEqual(HygieneService.KeepStateNormal, owner.Keep);
        Assert.Same(owner, svc.EnsureOwnerServer("My box", "127.0.0.1", 2302, addIfMissing: false, out changed));
        Assert.False(changed);
        Assert.True(HygieneService.IsLocalServer(owner));

        var old = Row(svc, "10.0.0.5");
        // The join is moved 90 days back, past the 45-day window.
        old.LastJoined = DateTimeOffset.Now.AddDays(-90);
        Row(svc, "10.0.0.2").IsFavorite = false;
        // Beta now shows as neither a favourite nor Active, so only the reset can bring back its
        // launcher favourite.
        Row(svc, "10.0.0.2").IsActive = false;

        // Active (Alpha), owner and recent joins (Gamma) stay; Beta is a favourite again from its
        // launcher; the 90-day-old join goes.
        Assert.Equal(1, svc.ResetToRecentPlays(TimeSpan.FromDays(45)));
        // The reset removes the stale join and keeps Alpha, Beta, Gamma and the owner row.
        Assert.Equal(["10.0.0.1", "10.0.0.2", "10.0.0.3", "127.0.0.1"], svc.ActiveState.Servers.Select(s => s.Ip).Order());
        // A fresh service reads the same four rows, so the reset was saved.
        Assert.Equal(4, Start().ActiveState.Servers.Count);
    }

    [Fact]
    public void Favourites_AreAddedAndRemoved_InHygieneAndBothLaunchers()
    {
        var svc = Start();
        // A row from the Find list, as the app builds it (query endpoint).
        var find = new ActiveServerEntry { Ip = "10.0.0.3", Port = 27016, Name = "Gamma", Source = "dayz-servers-cache" };

        // Alpha at game port 2302 is already a favourite and is skipped. Gamma is added.
        var add = svc.AddFavourites([find, new ActiveServerEntry { Ip = "10.0.0.1", Port = 2302 }]);

        Assert.True(add.Ok, add.Error);
        Assert.Equal((1, 1), (add.Added, add.Skipped));
        Assert.True(HygieneService.LooksFavourited(Row(svc, "10.0.0.3")));
        // The DZSA file is rewritten, and its unknown keys must survive the rewrite.
        var dzsa = JsonNode.Parse(File.ReadAllText(_dzsa))!;
        Assert.Equal(7, (int)dzsa["other"]!);
        Assert.Contains(dzsa["favourites"]!.AsArray(), r => (string?)r!["ip"] == "10.0.0.3" && (int)r["port"]! == 27016);
        // The connection port 2302 comes from the cache's gamePort for Gamma, and the query port
        // comes from the row.
        Assert.Contains(XDocument.Load(_xml).Descendants("Server"),
            s => (string?)s.Attribute("ConnectionEndPoint") == "10.0.0.3:2302" && (string?)s.Attribute("QueryEndPoint") == "10.0.0.3:27016");

        // Unfav matches launcher rows by server, whichever port they were written with.
        var gone = svc.UnfavouriteMany([Row(svc, "10.0.0.1"), Row(svc, "10.0.0.3")]);
        // DZSA removes both Alpha's original favourite and the newly added Gamma. The Bohemia file
        // loses only Gamma, since Alpha was never in it.
        Assert.True(gone.Ok, gone.Error);
        Assert.Equal((2, 1), (gone.DzsaRemoved, gone.BohemiaRemoved));
        // Beta lives only in the Bohemia file, so it is the last server element there.
        Assert.Equal(1, svc.Unfavourite(Row(svc, "10.0.0.2")).BohemiaRemoved);
        Assert.Empty(XDocument.Load(_xml).Descendants("Server"));
        // Unfavouriting also clears Active on every row touched.
        Assert.DoesNotContain(svc.ActiveState.Servers, s => s.IsFavorite || s.IsActive);
        // The launcher files no longer list any of these servers, so a merge cannot restore them.
        Assert.Equal(0, svc.MergeLaunchersIntoActive(false));
        Assert.DoesNotContain(svc.ActiveState.Servers, s => s.IsFavorite);

        // A launcher file that cannot be read: Hygiene is still updated, the error is reported.
        File.WriteAllText(_dzsa, "{ not json");
        // The service change happens before the launcher files are written, so a bad DZSA file
        // still leaves Gamma favourited.
        var broken = svc.AddFavourites([find]);
        Assert.False(broken.Ok);
        Assert.Contains("DZSA", broken.Error);
        Assert.True(Row(svc, "10.0.0.3").IsFavorite);
    }

    [Fact]
    public async Task ServerListOnline_IsDownloaded_ThenSearchedByNameMapAndAudience()
    {
        // The handler closes over status and body, so setting status later changes the next reply
        // without restarting the listener.
        var status = 200;
        var body = ServerList("Alpha Reborn");
        var (listener, url) = Serve((_, _) => (status, body));
        var savedUrl = DzsaServerListFetch.ServerListUrl;
        DzsaServerListFetch.ServerListUrl = url;
        try
        {
            var svc = Start();
            var (ok, total, message) = await svc.RefreshServerListOnlineAsync().WaitAsync(TimeSpan.FromSeconds(20));

            Assert.True(ok, message);
            Assert.Equal(3, total);
            // Resolving by game port 2302 finds the refreshed Alpha entry.
            Assert.Equal("Alpha Reborn", svc.Cache!.Resolve("10.0.0.1", 2302)!.Name);
            // The download copies each server's mod ids onto the matching rows.
            Assert.Equal([1001ul, 1002ul], Row(svc, "10.0.0.1").CachedModIds);
            // The name search ignores case.
            Assert.Equal(["Alpha Reborn"], svc.SearchServers("reborn", null, ServerAudienceFilter.All, 10).Select(s => s.Name));
            // The map filter trims and ignores case. Community leaves out Beta, whose name looks
            // official.
            Assert.Equal(["Alpha Reborn", "Gamma"], svc.SearchServers("", "ChernarusPlus ", ServerAudienceFilter.Community, 10).Select(s => s.Name));
            // The IP prefix matches all three servers, and the limit of 1 keeps only Beta's.
            Assert.Equal(["DayZ US 1-23 (Public)"], svc.SearchServers("10.0.0", null, ServerAudienceFilter.All, 1).Select(s => s.Name));
            Assert.Equal(["DayZ US 1-23 (Public)"], svc.SearchServers("", null, ServerAudienceFilter.Official, 10).Select(s => s.Name));
            Assert.Equal(["chernarusplus", "Enoch"], svc.ListDistinctMaps());
            // The IP is trimmed, and game port 2402 maps to the query endpoint.
            Assert.Equal(("10.0.0.2", 27016), svc.CanonicalEndpoint(" 10.0.0.2", 2402));

            // A failed download keeps the list already loaded.
            status = 500;
            Assert.False((await svc.RefreshServerListOnlineAsync()).Ok);
            // The 500 reply leaves the three servers loaded earlier in place.
            Assert.Equal(3, svc.Cache!.AllServers.Count());
        }
        finally
        {
            DzsaServerListFetch.ServerListUrl = savedUrl;
            listener.Close();
        }
    }

    [Fact]
    public async Task LiveModList_FromTheServer_IsRemembered_AndACutOffReplyKeepsKnownMods()
    {
        // The overflow flag marks the reply as cut off. It lists CF and a mod that is not yet
        // known.
        var reply = RulesReply(overflow: 1, (1001, "CF"), (1004, "New"));
        // The UDP server answers every query with the same reply, and using closes it when the
        // test ends.
        using var server = new UdpServer(_ => reply);
        var port = server.Port;
        var svc = Start();
        svc.NoteServerJoined("127.0.0.1", port);
        var row = Row(svc, "127.0.0.1");
        // 1005 is known from earlier and missing from the reply.
        row.CachedModIds = [1001, 1005];

        await svc.EnsureLiveModListAsync(row).WaitAsync(TimeSpan.FromSeconds(10));

        var info = svc.ResolveModList(row)!;
        // The result is the reply's ids plus 1005, which a cut-off reply does not drop, sorted as
        // 1001, 1004, 1005.
        Assert.Equal([1001ul, 1004ul, 1005ul], info.ModIds);
        Assert.Equal("New", info.ModNames[1004]);
        Assert.False(info.ModListTruncated);
        // A fresh service reads the merged ids back, so the live list was saved.
        Assert.Equal([1001ul, 1004ul, 1005ul], Row(Start(), "127.0.0.1").CachedModIds);
        // 1005 has no known name, so its id string stands in as the name.
        Assert.Equal([(1004ul, "New"), (1005ul, "1005")], svc.GetMissingMods(row));
    }

    [Fact]
    public async Task LiveModList_OutlivesAReloadOfAnOlderListFile()
    {
        // With overflow 0, the reply is a complete list of CF and New.
        var reply = RulesReply(overflow: 0, (1001, "CF"), (1004, "New"));
        using var server = new UdpServer(_ => reply);
        var port = server.Port;
        // The list file still names the server's old pack (CF + Guns).
        Write(_docs, "DZSALauncher/dayz-servers.json", $$"""
            [{"endpoint":{"ip":"127.0.0.1","port":{{port}}},"name":"Local","map":"enoch",
              "mods":[{"steamWorkshopId":1001,"name":"CF"},{"steamWorkshopId":1002,"name":"Guns"}]}]
            """);
        // Start reads the older list file, which still claims CF plus Guns for this server.
        var svc = Start();
        svc.NoteServerJoined("127.0.0.1", port);
        var row = Row(svc, "127.0.0.1");

        await svc.EnsureLiveModListAsync(row).WaitAsync(TimeSpan.FromSeconds(10));
        // As the end of a download does: the list file is read again, then the rows refreshed.
        svc.ReloadServersCache();
        svc.RememberModListsFromCache();

        // The live ids win over the file's 1001 and 1002.
        Assert.Equal([1001ul, 1004ul], svc.ResolveModList(row)!.ModIds);
        // Guns is no longer required, so only New is missing.
        Assert.Equal([(1004ul, "New")], svc.GetMissingMods(row));
    }

    [Fact]
    public void DownloadWatch_FollowsStagingThenWorkshop_AndItsStateSurvivesARestart()
    {
        var svc = Start();
        var gamma = Row(svc, "10.0.0.3");
        // Alpha's pack is complete, so there is nothing to watch.
        Assert.Null(svc.BeginDownloadWatch(Row(svc, "10.0.0.1"), null));
        // Gamma lacks only Map, so the watch follows exactly one mod.
        var tr = svc.BeginDownloadWatch(gamma, null)!;
        var m = Assert.Single(tr.Mods);

        tr.Tick();
        Assert.Equal((ModDlStage.Waiting, (string?)null), (m.Stage, m.FoundIn));
        // The staging path climbs two levels from the Workshop content folder into the downloads
        // tree of the same workshop folder.
        var staging = Path.Combine(_workshop, "..", "..", "downloads", "221100", "1003", "part");
        // The part file holds 5 bytes.
        Write(Path.GetDirectoryName(staging)!, "part", "12345");
        tr.Tick();
        Assert.Equal((ModDlStage.Appeared, "Steam staging", 5L), (m.Stage, m.FoundIn, m.Bytes));
        Assert.True(svc.WorkshopDownloadStagingPresent(1003));
        // Appending grows the file to 8 bytes. The growth resets the stable-tick count to 0 and
        // sets EverGrew.
        File.AppendAllText(staging, "678");
        tr.Tick();
        Assert.Equal((ModDlStage.Growing, true, 0), (m.Stage, m.EverGrew, m.StableTicks));
        Mod(1003, "Map", "map.pbo");
        // The mod now sits complete in the Workshop folder while the staging tree is gone.
        Directory.Delete(Path.Combine(_workshop, "..", "..", "downloads"), true);
        tr.Tick();
        // The first tick finds the Workshop copy, and the second sees it unchanged, which gives
        // StableTicks 1. That is not yet Done.
        tr.Tick();
        Assert.Equal((ModDlStage.NearlyThere, "Workshop", 1), (m.Stage, m.FoundIn, m.StableTicks));
        Assert.True(svc.WorkshopModReadyOnDisk(1003));
        Assert.False(tr.AllDone);
        // Done is set by hand to check how AllDone and Summary respond.
        m.Stage = ModDlStage.Done;
        Assert.True(tr.AllDone);
        Assert.StartsWith("1 of 1 mods done", tr.Summary);

        // The state keeps Gamma's query port from the row alongside the game port given here.
        DownloadWatchState.FromSession(gamma, 2302, joinWhenDone: true, [(1003, "Map")]).Save();
        var back = DownloadWatchState.Load()!;
        Assert.Equal(("10.0.0.3", 27016, 2302, true, "1003 Map"),
            (back.Ip, back.Port, back.GamePort, back.JoinWhenDone, string.Join(",", back.Mods.Select(x => $"{x.Id} {x.Name}"))));
        // After Clear, Load finds nothing and returns null.
        DownloadWatchState.Clear();
        Assert.Null(DownloadWatchState.Load());
    }

    [Fact]
    public void WorkshopState_AcfStalenessAndLocalCopyBehindRemote()
    {
        var svc = Start();
        Mod(50001, "A", "a.pbo");
        Mod(50002, "B", "b.pbo");
        // The ACF goes two levels above the content folder, next to the downloads tree.
        Write(_workshop, "../../appworkshop_221100.acf", """
            "AppWorkshop" { "WorkshopItemsInstalled" {
              "50001" { "size" "100" "timeupdated" "1700000000" "manifest" "5" }
              "50002" { "size" "100" "timeupdated" "1700000000" "manifest" "5" }
            } "WorkshopItemDetails" {
              "50001" { "manifest" "5" "latest_manifest" "5" }
              "50002" { "manifest" "5" "latest_manifest" "6" }
            } }
            """);

        // Manifest and latest_manifest are equal for 50001 but differ for 50002 (5 against 6).
        Assert.False(svc.WorkshopModAcfStale(50001));
        Assert.True(svc.WorkshopModAcfStale(50002));
        // A remote update an hour in the past does not count as newer, while one a day in the
        // future does.
        Assert.False(svc.WorkshopLocalBehindRemote(50001, DateTime.UtcNow.AddHours(-1), null));
        Assert.True(svc.WorkshopLocalBehindRemote(50001, DateTime.UtcNow.AddDays(1), null));
        // Steam's size (ACF 100 bytes) far short of the remote one.
        Assert.True(svc.WorkshopLocalBehindRemote(50001, null, 50_000_000));
        // No downloads tree exists in this test, so nothing is staged.
        Assert.False(svc.WorkshopDownloadStagingPresent(50001));
    }

    [Fact]
    public void BrokenLauncherFilesAndCache_AreWarnings_NotStartupErrors()
    {
        // Each launcher file and the cache are made unparsable.
        File.WriteAllText(_dzsa, "{ broken");
        File.WriteAllText(_xml, "<FavouriteServers>");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_dzsa)!, "dayz-servers.json"), "[ broken");

        var svc = Start();

        // An unreadable cache leaves Cache null rather than empty.
        Assert.Null(svc.Cache);
        Assert.Empty(svc.ActiveState.Servers);
        // There is one warning for each broken file.
        Assert.Equal(3, svc.Paths.Warnings.Count(w => w.Contains("could not be read")));
        // Searching with no cache returns nothing instead of throwing.
        Assert.Empty(svc.SearchServers("a", null, ServerAudienceFilter.All, 5));
    }

    /// <summary>
    /// The version tags decide first. privHive overrides an official-looking name, and officialHive
    /// makes any name official. Without tags, the name decides.
    /// </summary>
    [Theory]
    [InlineData("DayZ DE 1-5 (Hardcore)", null, ServerAudienceFilter.Official, true)]
    [InlineData("DayZ DE 1-5 (Hardcore)", "battleye,privHive,1.26", ServerAudienceFilter.Official, false)]
    [InlineData("Namalsk Survival", "battleye,officialHive", ServerAudienceFilter.Official, true)]
    [InlineData("DayZ Namalsk RP", null, ServerAudienceFilter.Community, true)]
    [InlineData("Anything", null, ServerAudienceFilter.All, true)]
    public void MatchesAudience_OfficialByTagElseByOfficialName(string name, string? version, ServerAudienceFilter filter, bool expected) =>
        Assert.Equal(expected, HygieneService.MatchesAudience(new ServerInfo { Name = name, Version = version }, filter));

    /// <summary>
    /// Loopback counts as local by address or by name, in any case. A LAN address counts only when
    /// the source marks a server folder.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", "", true)]
    [InlineData("::1", "", true)]
    [InlineData("LOCALHOST", "", true)]
    [InlineData("192.168.1.20", "dzsa-latestjoined+server-folder", true)]
    [InlineData("192.168.1.20", "dzsa-latestjoined", false)]
    public void IsLocalServer_LoopbackOrServerFolderRows(string ip, string source, bool expected) =>
        Assert.Equal(expected, HygieneService.IsLocalServer(new ActiveServerEntry { Ip = ip, Source = source }));

    // The folder kinds ServerFolderMods reads are the ones SplitForLaunch sorts: Workshop copies and
    // id-less client folders load with -mod; a linked build goes there only with a signature.
    [Fact]
    public void SplitForLaunch_SeesEveryFolderKindServerFolderModsReads()
    {
        // The server folder is separate from the profile, so it is deleted in finally.
        var server = NewDir("dzh-srv-");
        try
        {
            // @CF has a published id in meta.cpp and no addons, which makes it a Workshop copy.
            Write(server, "@CF/meta.cpp", "publishedid = 1001;\nname = \"CF\";");
            // @Mine has addons but no meta.cpp, making it an id-less client folder.
            Write(server, "@Mine/addons/mine.pbo", "x");
            // Folders under servermods load server-side only.
            Write(server, "servermods/@Admin/addons/admin.pbo", "x");
            // A link to a Workshop folder reads as a local build. This one has no signature in
            // keys, so it stays server-only.
            Directory.CreateSymbolicLink(Path.Combine(server, "@Linked"), Path.Combine(_workshop, "1002"));
            Directory.CreateSymbolicLink(Path.Combine(server, "@Signed"), Path.Combine(_workshop, "9999"));
            // The .bisign file under keys lets the linked @Signed folder load on the client.
            Write(_workshop, "9999/keys/old.bisign", "x");

            var kinds = ServerFolderMods.Read(server).ToDictionary(m => m.FolderName, m => m.Kind);
            ServerLaunch.SplitForLaunch(server, [], out var client, out var serverOnly);

            Assert.Equal(ServerModKind.WorkshopCopy, kinds["@CF"]);
            Assert.Equal(ServerModKind.LocalBuild, kinds["@Linked"]);
            Assert.Equal(["@CF", "@Mine", "@Signed"], client.Order());
            // The servermods entry is written with a backslash, and @Linked comes before it.
            Assert.Equal(["@Linked", @"servermods\@Admin"], serverOnly);
        }
        finally
        {
            Directory.Delete(server, true);
        }
    }

    // An A2S_RULES reply carrying the DayZ mod table (01-escaped) in one rule.
    private static byte[] RulesReply(byte overflow, params (ulong Id, string Name)[] mods) =>
        Rules(("\u0001\u0001", ModTable(overflow, mods)));
}
