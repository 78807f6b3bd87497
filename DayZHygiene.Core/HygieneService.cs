using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Presence = DayZHygiene.Core.PackPresence;

namespace DayZHygiene.Core;

/// <summary>
/// The app's one view of the player's world: where the game, the Workshop and the launchers live,
/// the working server list (favourites, joins, owner servers) kept in the app folder, the public
/// server list cache, and what each server's pack looks like against the Workshop folder.
/// </summary>
public sealed class HygieneService
{
    /// <summary>Every row of the working list carries this in <see cref="ActiveServerEntry.From"/>.</summary>
    public const string FromManager = "manager";
    /// <summary>Rows the player may hide in Favourites and Recent; owner servers are kept always.</summary>
    public const string KeepStateNormal = "normal";
    internal const string KeepStateAlways = "always";

    /// <summary>Joins older than this no longer count as recent plays.</summary>
    private static readonly TimeSpan RecentJoinWindow = TimeSpan.FromDays(45);
    private static readonly string[] FavouriteSources = ["bohemia-favourites", "dzsa-favourites-json"];
    /// <summary>Official hive servers are named like "DayZ US 1-23 (Public)".</summary>
    private static readonly Regex OfficialName = new(@"^DayZ\s+[A-Z]{2,3}\s+\d+-\d+", RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions StoreJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        IgnoreReadOnlyProperties = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public ActiveServerState ActiveState { get; } = new();
    public DayzServersCacheIndex? Cache { get; private set; }
    public HygienePaths Paths { get; private set; } = new();
    public PinPolicy Pins { get; private set; } = PinPolicyLoader.LoadDefaults();

    /// <summary>Whether a mod's folder held a .pbo, as found since the last <see cref="DiskWorkshopIds"/> look.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, bool> _readyAtLastLook = new();

    /// <summary>This session's live mod lists, put back over the list file each time it is reloaded.</summary>
    private readonly Dictionary<EndpointKey, ServerInfo> _liveLists = new();

    /// <summary>The app folder (LocalAppData\DayZHygiene), beside the settings file.</summary>
    internal static string AppFolder => Path.GetDirectoryName(HygieneSettings.DefaultPath())!;

    internal static string ActiveStorePath => Path.Combine(AppFolder, "active-servers.json");

    // ---------------------------------------------------------------- start-up and paths

    /// <summary>
    /// Loads pins, finds the paths, loads the server list cache and the working list,
    /// then merges the launchers' favourites and joins into it. On the first run (no saved list)
    /// the launchers' favourites start out Active.
    /// </summary>
    public void Initialize(string? pinsJson, string? dayZClientOverride, string? workshopOverride)
    {
        RediscoverPaths(dayZClientOverride, workshopOverride);
        try
        {
            Pins = PinPolicyLoader.LoadDefaults(pinsJson);
        }
        catch (Exception ex)
        {
            Pins = PinPolicyLoader.LoadDefaults();
            Warn($"pins.json could not be read, built-in pins used ({ex.Message})");
        }

        ReloadServersCache();
        ReloadActiveFromDisk();
        MergeLaunchersIntoActive(markActive: ActiveState.Servers.Count == 0);
        CanonicalizeActiveEndpoints();
    }

    /// <summary>
    /// Finds the DayZ client, the Workshop content and junction folders and the launchers' files.
    /// A non-blank override is used as given (with a warning when the folder is missing).
    /// </summary>
    public void RediscoverPaths(string? dayZClientOverride, string? workshopOverride)
    {
        var warnings = new List<string>();
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        var dzsa = Under(docs, "DZSALauncher").Concat(Under(roaming, "DZSALauncher"))
            .FirstOrDefault(d => File.Exists(Path.Combine(d, "settings.json")));
        if (dzsa == null)
            warnings.Add("DZSA Launcher settings.json not found");
        var bohemia = Under(docs, "DayZ", "DayZ_Favourites.xml").Concat(Under(local, "DayZ", "DayZ_Favourites.xml"))
            .FirstOrDefault(File.Exists);

        var libraries = SteamLibraries().ToList();
        string? client;
        if (!string.IsNullOrWhiteSpace(dayZClientOverride))
        {
            client = dayZClientOverride.Trim();
            if (!Directory.Exists(client))
                warnings.Add("DayZ folder from Settings does not exist: " + client);
        }
        else
        {
            string? fromDzsa = null;
            try
            {
                if (dzsa != null)
                    fromDzsa = DzsaSettingsReader.TryReadDayZPath(Path.Combine(dzsa, "settings.json"));
            }
            catch
            {
                // An unreadable launcher file only loses this hint.
            }

            client = new[] { fromDzsa }
                .Concat(libraries.Select(l => Path.Combine(l, "steamapps", "common", "DayZ")))
                .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d));
            if (client == null)
                warnings.Add("DayZ client folder not found — set it in Settings");
        }

        string? workshop;
        if (!string.IsNullOrWhiteSpace(workshopOverride))
        {
            workshop = workshopOverride.Trim();
            if (!Directory.Exists(workshop))
                warnings.Add("Workshop folder from Settings does not exist: " + workshop);
        }
        else
        {
            // The client's own library comes first: <lib>\steamapps\common\DayZ → <lib>\steamapps\workshop\content\221100.
            var candidates = new List<string>();
            if (client != null && Directory.GetParent(client)?.Parent is { } steamapps)
                candidates.Add(Path.Combine(steamapps.FullName, "workshop", "content", "221100"));
            candidates.AddRange(libraries.Select(l => Path.Combine(l, "steamapps", "workshop", "content", "221100")));
            workshop = candidates.FirstOrDefault(Directory.Exists);
            if (workshop == null)
                warnings.Add("Workshop content folder (221100) not found — set it in Settings");
        }

        var junctions = client == null ? null : Path.Combine(client, "!Workshop");
        Paths = new HygienePaths
        {
            DayZClient = client,
            WorkshopContent = workshop,
            WorkshopJunctions = junctions != null && Directory.Exists(junctions) ? junctions : null,
            DzsaDocuments = dzsa,
            BohemiaFavourites = bohemia,
            Warnings = warnings,
        };
    }

    private void Warn(string warning)
    {
        if (!Paths.Warnings.Contains(warning))
            Paths.Warnings.Add(warning);
    }

    private static IEnumerable<string> Under(string root, params string[] parts) =>
        string.IsNullOrWhiteSpace(root) ? [] : [Path.Combine([root, .. parts])];

    /// <summary>Steam's install folders and the libraries its libraryfolders.vdf lists.</summary>
    private static IEnumerable<string> SteamLibraries()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roots = Under(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam")
            .Concat(Under(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"))
            .Concat(Under(home, ".steam", "steam"))
            .Concat(Under(home, ".local", "share", "Steam"))
            .Where(Directory.Exists);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (seen.Add(root))
                yield return root;
            string text;
            try { text = File.ReadAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf")); }
            catch { continue; }
            foreach (Match m in Regex.Matches(text, @"""path""\s+""([^""]+)"""))
            {
                var lib = m.Groups[1].Value.Replace(@"\\", @"\");
                if (Directory.Exists(lib) && seen.Add(lib))
                    yield return lib;
            }
        }
    }

    // ---------------------------------------------------------------- server list cache

    /// <summary>Loads dayz-servers.json: Hygiene's own copy, else the DZSA launcher's.</summary>
    public void ReloadServersCache()
    {
        var dzsaCopy = Paths.DzsaDocuments == null ? null : Path.Combine(Paths.DzsaDocuments, "dayz-servers.json");
        var path = DzsaServerListFetch.ResolveLoadPath(dzsaCopy);
        if (path == null)
        {
            Cache = null;
            return;
        }

        try
        {
            Cache = DayzServersCacheIndex.Load(path);
            foreach (var live in _liveLists.Values)
                Cache.Upsert(live);
        }
        catch (Exception ex)
        {
            // A broken file keeps the list already loaded.
            Warn("Server list could not be read: " + ex.Message);
        }
    }

    /// <summary>Downloads the public server list, then reloads the cache and the packs it names.</summary>
    public async Task<(bool Ok, int Total, string Message)> RefreshServerListOnlineAsync()
    {
        var (ok, count, message) = await DzsaServerListFetch.DownloadAsync();
        if (ok)
        {
            // The fresh list is newer than the live answers asked before it.
            _liveLists.Clear();
            ReloadServersCache();
            RememberModListsFromCache();
        }

        return (ok, count, message);
    }

    /// <summary>
    /// Copies the cache's known mod lists onto the working list, so a server that later drops out
    /// of the public list still knows its pack. Owner servers keep the pack read from their folder.
    /// </summary>
    public void RememberModListsFromCache()
    {
        if (Cache == null)
            return;
        var changed = false;
        foreach (var e in ActiveState.Servers.Where(s => !s.IsMine))
        {
            var info = Cache.Resolve(e.Ip, e.Port);
            if (info is not { ModListKnown: true } || info.ModIds.Count == 0)
                continue;
            if (e.CachedModIds != null && e.CachedModIds.SequenceEqual(info.ModIds))
                continue;
            e.CachedModIds = new List<ulong>(info.ModIds);
            e.CachedModNames = new Dictionary<ulong, string>(info.ModNames);
            e.CachedModListTruncated = info.ModListTruncated;
            changed = true;
        }

        if (changed)
            SaveActive();
    }

    /// <summary>The query endpoint the cache knows the server by; the endpoint as given otherwise.</summary>
    public (string Ip, int Port) CanonicalEndpoint(string ip, int port)
    {
        ip = ip.Trim();
        var info = Cache?.Resolve(ip, port);
        return info != null ? (info.Endpoint.Ip, info.Endpoint.Port) : (ip, port);
    }

    public IReadOnlyList<ServerInfo> SearchServers(string q, string? mapFilter, ServerAudienceFilter audience, int limit)
    {
        if (Cache == null)
            return [];
        q = q?.Trim() ?? "";
        var map = mapFilter?.Trim() ?? "";
        return Cache.AllServers
            .Where(s => map.Length == 0 || s.Map.Trim().Equals(map, StringComparison.OrdinalIgnoreCase))
            .Where(s => MatchesAudience(s, audience))
            .Where(s => q.Length == 0
                        || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || s.Map.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || $"{s.Endpoint.Ip}:{s.Endpoint.Port}".Contains(q, StringComparison.OrdinalIgnoreCase)
                        || (s.GamePort is { } gp && $"{s.Endpoint.Ip}:{gp}".Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(s => s.Players ?? -1)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }

    public IReadOnlyList<string> ListDistinctMaps() =>
        Cache == null
            ? []
            : Cache.AllServers.Select(s => s.Map.Trim()).Where(m => m.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Official means the official hive: the version's official tag (<see cref="VersionFilterMatcher"/>),
    /// or the official naming ("DayZ US 1-23 …") unless the version says privHive.
    /// </summary>
    public static bool MatchesAudience(ServerInfo info, ServerAudienceFilter filter)
    {
        if (filter == ServerAudienceFilter.All)
            return true;
        var version = info.Version ?? "";
        var official = VersionFilterMatcher.MatchesAudience(version, ServerAudienceFilter.Official)
                       || (!version.Contains("privHive", StringComparison.OrdinalIgnoreCase) && OfficialName.IsMatch(info.Name));
        return filter == ServerAudienceFilter.Official ? official : !official;
    }

    // ---------------------------------------------------------------- the working list

    /// <summary>Reads the saved working list (none yet gives an empty list).</summary>
    public void ReloadActiveFromDisk()
    {
        List<ActiveServerEntry>? list = null;
        try
        {
            if (File.Exists(ActiveStorePath))
                list = JsonSerializer.Deserialize<List<ActiveServerEntry>>(File.ReadAllText(ActiveStorePath), StoreJson);
        }
        catch (Exception ex)
        {
            Warn("Saved server list could not be read: " + ex.Message);
        }

        ActiveState.Servers.Clear();
        ActiveState.Servers.AddRange((list ?? []).Where(e => !string.IsNullOrWhiteSpace(e.Ip) && e.Port > 0));
    }

    public void SaveActive()
    {
        var tmp = ActiveStorePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(ActiveState.Servers, StoreJson));
        File.Move(tmp, ActiveStorePath, overwrite: true);
    }

    /// <summary>
    /// Adds the launchers' favourites and recent joins to the working list and saves it. Known rows
    /// gain the favourite flag, a later join time and a real name; a favourite the launcher marks
    /// active makes the row Active unless the player removed it from Active. Returns the rows added.
    /// </summary>
    public int MergeLaunchersIntoActive(bool markActive)
    {
        var incoming = new List<ActiveServerEntry>();
        if (Paths.DzsaDocuments != null)
        {
            var settings = Path.Combine(Paths.DzsaDocuments, "settings.json");
            try
            {
                if (File.Exists(settings))
                {
                    incoming.AddRange(DzsaSettingsReader.ReadFavouritesJson(settings, markActive));
                    incoming.AddRange(DzsaSettingsReader.ReadLatestJoined(settings));
                }
            }
            catch (Exception ex)
            {
                Warn("DZSA settings.json could not be read: " + ex.Message);
            }
        }

        if (Paths.BohemiaFavourites != null && File.Exists(Paths.BohemiaFavourites))
        {
            try
            {
                incoming.AddRange(BohemiaFavouritesReader.Read(Paths.BohemiaFavourites));
            }
            catch (Exception ex)
            {
                Warn("DayZ_Favourites.xml could not be read: " + ex.Message);
            }
        }

        // Rows saved before the server list was known keep the port they were saved under: they
        // move to their canonical endpoint first, so an incoming row finds them.
        foreach (var s in ActiveState.Servers)
            (s.Ip, s.Port) = CanonicalEndpoint(s.Ip, s.Port);
        var added = 0;
        foreach (var e in incoming)
        {
            (e.Ip, e.Port) = CanonicalEndpoint(e.Ip, e.Port);
            var fav = FavouriteSources.Contains(e.Source);
            var have = FindEntry(e.Ip, e.Port);
            if (have == null)
            {
                e.IsFavorite = fav;
                if (IsPlaceholderName(e) && Cache?.Resolve(e.Ip, e.Port) is { Name.Length: > 0 } info)
                    e.Name = info.Name;
                ActiveState.Servers.Add(e);
                added++;
                continue;
            }

            have.IsFavorite |= fav;
            if (e.IsActive && !have.ActiveDismissed)
                have.IsActive = true;
            if (e.LastJoined > have.LastJoined || have.LastJoined == null)
                have.LastJoined = e.LastJoined ?? have.LastJoined;
            if (IsPlaceholderName(have) && !IsPlaceholderName(e))
                have.Name = e.Name;
        }

        SaveActive();
        return added;
    }

    /// <summary>Moves every row to its canonical endpoint and folds rows that then meet into one.</summary>
    public void CanonicalizeActiveEndpoints()
    {
        var kept = new List<ActiveServerEntry>();
        foreach (var e in ActiveState.Servers)
        {
            (e.Ip, e.Port) = CanonicalEndpoint(e.Ip, e.Port);
            var twin = kept.FirstOrDefault(k => SameEndpoint(k, e.Ip, e.Port));
            if (twin == null)
            {
                kept.Add(e);
                continue;
            }

            twin.IsActive |= e.IsActive;
            twin.IsFavorite |= e.IsFavorite;
            twin.IsMine |= e.IsMine;
            twin.ActiveDismissed &= e.ActiveDismissed;
            if (e.LastJoined > twin.LastJoined || twin.LastJoined == null)
                twin.LastJoined = e.LastJoined ?? twin.LastJoined;
            twin.CachedModIds ??= e.CachedModIds;
            twin.CachedModNames ??= e.CachedModNames;
            if (IsPlaceholderName(twin) && !IsPlaceholderName(e))
                twin.Name = e.Name;
        }

        ActiveState.Servers.Clear();
        ActiveState.Servers.AddRange(kept);
        SaveActive();
    }

    /// <summary>Records a join (adding the server to the working list when it is new) and saves.</summary>
    public void NoteServerJoined(string ip, int port, bool dayZAlreadyOpen = false)
    {
        var (cip, cport) = CanonicalEndpoint(ip, port);
        var e = FindEntry(cip, cport) ?? FindEntry(ip, port);
        if (e == null)
        {
            e = new ActiveServerEntry
            {
                Ip = cip,
                Port = cport,
                Name = Cache?.Resolve(cip, cport)?.Name is { Length: > 0 } n ? n : $"{cip}:{cport}",
                Source = "hygiene-play",
            };
            ActiveState.Servers.Add(e);
        }

        // A join is a fresh choice: a row once removed from Active may come back.
        e.ActiveDismissed = false;
        e.LastJoined = DateTimeOffset.Now;
        SaveActive();
    }

    public bool IsRecentJoin(ActiveServerEntry s) =>
        s.LastJoined is { } t && DateTimeOffset.Now - t <= RecentJoinWindow;

    /// <summary>A server on this machine: loopback, or a row read from a server folder.</summary>
    public static bool IsLocalServer(ActiveServerEntry s) =>
        s.Ip.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(s.Ip, out var a) && IPAddress.IsLoopback(a))
        || s.Source.Contains("server-folder", StringComparison.OrdinalIgnoreCase);

    public static bool LooksFavourited(ActiveServerEntry s) => s.IsFavorite;

    /// <summary>Servers whose mods count as in use: Active ones and the owner's own.</summary>
    public bool InModKeepSet(ActiveServerEntry s) => (s.IsActive && !s.ActiveDismissed) || s.IsMine;

    /// <summary>
    /// Keeps Active, owner and favourite rows and the joins within <paramref name="window"/>; the
    /// rest leave the working list. Returns how many rows are recent plays.
    /// </summary>
    public int ResetToRecentPlays(TimeSpan window)
    {
        MergeLaunchersIntoActive(markActive: false);
        var cutoff = DateTimeOffset.Now - window;
        ActiveState.Servers.RemoveAll(s => !s.IsActive && !s.IsMine && !s.IsFavorite && !(s.LastJoined >= cutoff));
        foreach (var s in ActiveState.Servers.Where(s => s.LastJoined >= cutoff))
            s.ActiveDismissed = false;
        SaveActive();
        return ActiveState.Servers.Count(s => s.LastJoined >= cutoff);
    }

    /// <summary>
    /// Favourites and played servers whose whole pack is on disk become Active, unless the player
    /// removed them from Active.
    /// </summary>
    public void SeedKeepSetFromInstalledPacks()
    {
        var disk = DiskWorkshopIds();
        var changed = false;
        foreach (var e in ActiveState.Servers.Where(s => !s.IsActive && !s.ActiveDismissed && (s.IsFavorite || s.LastJoined != null)))
        {
            var score = ScoreAgainstDisk(e, disk);
            if (score.Total > 0 && GetPackPresence(e, disk) == Presence.Complete)
            {
                e.IsActive = true;
                changed = true;
            }
        }

        if (changed)
            SaveActive();
    }

    /// <summary>
    /// Active rows whose known pack is mostly not on disk (under half) leave Active, so their mods
    /// stop counting as installed packs. Owner and local servers stay, and nothing is demoted
    /// while the Workshop folder is unknown.
    /// </summary>
    public void DemoteIncompleteActive()
    {
        if (!Directory.Exists(Paths.WorkshopContent))
            return;
        var disk = DiskWorkshopIds();
        var changed = false;
        foreach (var e in ActiveState.Servers.Where(s => s.IsActive && !s.IsMine && !IsLocalServer(s)))
        {
            var score = ScoreAgainstDisk(e, disk);
            if (score.ModListKnown && score.Total > 0 && score.Fraction < 0.5)
            {
                e.IsActive = false;
                changed = true;
            }
        }

        if (changed)
            SaveActive();
    }

    /// <summary>Played servers (up to 5, newest first) whose whole pack is on disk become Active.</summary>
    public int SuggestServersFromInstalledMods()
    {
        var disk = DiskWorkshopIds();
        var picks = ActiveState.Servers
            .Where(s => s.LastJoined != null && !s.IsActive && !s.ActiveDismissed)
            .Where(s => ScoreAgainstDisk(s, disk) is { ModListKnown: true, Total: > 0 } sc && sc.Overlap == sc.Total)
            .OrderByDescending(s => s.LastJoined)
            .Take(5)
            .ToList();
        foreach (var s in picks)
            s.IsActive = true;
        if (picks.Count > 0)
            SaveActive();
        return picks.Count;
    }

    /// <summary>
    /// The owner's row for a server on this machine, created when missing (Active too when
    /// <paramref name="addIfMissing"/>). <paramref name="storeChanged"/> says the list needs saving.
    /// </summary>
    public ActiveServerEntry? EnsureOwnerServer(string name, string ip, int port, bool addIfMissing, out bool storeChanged)
    {
        storeChanged = false;
        var e = FindEntry(ip, port);
        if (e == null)
        {
            e = new ActiveServerEntry { Ip = ip, Port = port, Name = name, Source = "server-folder", IsActive = addIfMissing };
            ActiveState.Servers.Add(e);
            storeChanged = true;
        }

        if (!e.IsMine)
        {
            e.IsMine = true;
            storeChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(name) && e.Name != name)
        {
            e.Name = name;
            storeChanged = true;
        }

        return e;
    }

    private ActiveServerEntry? FindEntry(string ip, int port) =>
        ActiveState.Servers.FirstOrDefault(s => SameEndpoint(s, ip, port));

    private static bool SameEndpoint(ActiveServerEntry s, string ip, int port) =>
        s.Port == port && s.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase);

    /// <summary>Readers name rows "ip:port" when the launcher gives no name (with the port as read).</summary>
    private static bool IsPlaceholderName(ActiveServerEntry e) =>
        string.IsNullOrWhiteSpace(e.Name)
        || (e.Name.StartsWith(e.Ip + ":", StringComparison.OrdinalIgnoreCase) && int.TryParse(e.Name[(e.Ip.Length + 1)..], out _));

    // ---------------------------------------------------------------- favourites in both launchers

    /// <summary>
    /// Favourites the servers in Hygiene and, where the files exist, in the DZSA settings.json and
    /// the vanilla DayZ_Favourites.xml.
    /// </summary>
    public FavouriteOpResult AddFavourites(IEnumerable<ActiveServerEntry> entries)
    {
        var added = new List<ActiveServerEntry>();
        var skipped = 0;
        foreach (var x in entries)
        {
            var (ip, port) = CanonicalEndpoint(x.Ip, x.Port);
            var e = FindEntry(ip, port);
            if (e is { IsFavorite: true })
            {
                skipped++;
                continue;
            }

            if (e == null)
            {
                e = new ActiveServerEntry
                {
                    Ip = ip,
                    Port = port,
                    Name = x.Name,
                    Source = x.Source,
                    LastJoined = x.LastJoined,
                    CachedModIds = x.CachedModIds,
                    CachedModNames = x.CachedModNames,
                };
                ActiveState.Servers.Add(e);
            }

            e.IsFavorite = true;
            e.ActiveDismissed = false;
            added.Add(e);
        }

        var errors = new List<string>();
        if (added.Count > 0)
        {
            TryEditLaunchers(errors,
                arr =>
                {
                    foreach (var e in added.Where(e => !arr.Any(r => RowMatches(r, [Key(e.Ip, e.Port)]))))
                        arr.Add(new JsonObject { ["ip"] = e.Ip, ["port"] = e.Port });
                    return added.Count;
                },
                doc =>
                {
                    var parent = doc.Descendants("Server").FirstOrDefault()?.Parent ?? doc.Root!;
                    foreach (var e in added)
                    {
                        var game = Cache?.Resolve(e.Ip, e.Port)?.GamePort ?? e.Port;
                        parent.Add(new XElement("Server",
                            new XAttribute("Name", e.Name),
                            new XAttribute("ConnectionEndPoint", $"{e.Ip}:{game}"),
                            new XAttribute("QueryEndPoint", $"{e.Ip}:{e.Port}")));
                    }

                    return added.Count;
                });
        }

        SaveActive();
        return new FavouriteOpResult
        {
            Ok = errors.Count == 0,
            Error = errors.Count == 0 ? null : string.Join("\n", errors),
            Added = added.Count,
            Skipped = skipped,
        };
    }

    public FavouriteOpResult Unfavourite(ActiveServerEntry entry) => UnfavouriteMany([entry]);

    /// <summary>
    /// Clears the favourite (and Active) in Hygiene, then removes the servers from both launchers'
    /// favourites. Hygiene is cleared even when a launcher file cannot be written.
    /// </summary>
    public FavouriteOpResult UnfavouriteMany(IEnumerable<ActiveServerEntry> entries)
    {
        var keys = new HashSet<(string, int)>();
        foreach (var x in entries)
        {
            keys.Add(Key(x.Ip, x.Port));
            keys.Add(Key(CanonicalEndpoint(x.Ip, x.Port)));
            foreach (var e in new[] { x, FindEntry(x.Ip, x.Port) }.OfType<ActiveServerEntry>())
            {
                e.IsFavorite = false;
                e.IsActive = false;
            }
        }

        var errors = new List<string>();
        var (dzsa, bohemia) = TryEditLaunchers(errors,
            arr =>
            {
                var gone = arr.Where(r => RowMatches(r, keys)).ToList();
                foreach (var r in gone)
                    arr.Remove(r);
                return gone.Count;
            },
            doc =>
            {
                var gone = doc.Descendants("Server").Where(s =>
                    new[] { (string?)s.Attribute("ConnectionEndPoint"), (string?)s.Attribute("QueryEndPoint") }
                        .Select(BohemiaFavouritesReader.ParseHostPort).Any(hp => hp != null && keys.Contains(Key(CanonicalEndpoint(hp.Value.Host, hp.Value.Port)))))
                    .ToList();
                gone.ForEach(s => s.Remove());
                return gone.Count;
            });

        SaveActive();
        return new FavouriteOpResult
        {
            Ok = errors.Count == 0,
            Error = errors.Count == 0 ? null : string.Join("\n", errors),
            DzsaRemoved = dzsa,
            BohemiaRemoved = bohemia,
        };
    }

    private static (string, int) Key(string ip, int port) => (ip.Trim().ToLowerInvariant(), port);
    private static (string, int) Key((string Ip, int Port) ep) => Key(ep.Ip, ep.Port);

    private bool RowMatches(JsonNode? row, IEnumerable<(string, int)> keys)
    {
        var ip = row?["ip"]?.GetValue<string>();
        var port = row?["port"] is JsonValue v && v.TryGetValue<int>(out var p) ? p : 0;
        return ip != null && keys.Contains(Key(CanonicalEndpoint(ip, port)));
    }

    /// <summary>
    /// Runs one edit on the DZSA favourites array and one on the vanilla favourites document and
    /// writes each file that changed. A file that is missing is skipped; a failure is reported.
    /// </summary>
    private (int Dzsa, int Bohemia) TryEditLaunchers(List<string> errors, Func<JsonArray, int> editDzsa, Func<XDocument, int> editBohemia)
    {
        int dzsa = 0, bohemia = 0;
        var settings = Paths.DzsaDocuments == null ? null : Path.Combine(Paths.DzsaDocuments, "settings.json");
        if (settings != null && File.Exists(settings))
        {
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(settings))!.AsObject();
                if (root["favourites"] is not JsonArray arr)
                    root["favourites"] = arr = new JsonArray();
                dzsa = editDzsa(arr);
                if (dzsa > 0)
                    File.WriteAllText(settings, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                dzsa = 0;
                errors.Add("DZSA settings.json: " + ex.Message);
            }
        }

        var xml = Paths.BohemiaFavourites;
        if (xml != null && File.Exists(xml))
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                XDocument doc;
                using (var reader = new StreamReader(xml, Encoding.GetEncoding(1252), detectEncodingFromByteOrderMarks: true))
                    doc = XDocument.Load(reader);
                bohemia = editBohemia(doc);
                if (bohemia > 0)
                {
                    // Written as UTF-8 with a byte order mark, which the reader honours.
                    using var writer = new StreamWriter(xml, false, new UTF8Encoding(true));
                    doc.Save(writer);
                }
            }
            catch (Exception ex)
            {
                bohemia = 0;
                errors.Add("DayZ_Favourites.xml: " + ex.Message);
            }
        }

        return (dzsa, bohemia);
    }

    // ---------------------------------------------------------------- packs against the disk

    /// <summary>
    /// The server's mod list: the owner's folder pack for owner rows, else the cache's known list,
    /// else the pack last remembered for the row (from the cache or a live query).
    /// </summary>
    public ServerInfo? ResolveModList(ActiveServerEntry entry)
    {
        var info = Cache?.Resolve(entry.Ip, entry.Port);
        if (entry.CachedModIds != null && (entry.IsMine || info is not { ModListKnown: true }))
        {
            return new ServerInfo
            {
                Endpoint = info?.Endpoint ?? new EndpointKey(entry.Ip, entry.Port),
                Name = info?.Name ?? entry.Name,
                Map = info?.Map ?? "",
                GamePort = info?.GamePort,
                Players = info?.Players,
                MaxPlayers = info?.MaxPlayers,
                PasswordProtected = info?.PasswordProtected,
                Shard = info?.Shard,
                Version = info?.Version,
                ModIds = entry.CachedModIds,
                ModNames = entry.CachedModNames ?? new Dictionary<ulong, string>(),
                ModListKnown = true,
                ModListTruncated = entry.CachedModListTruncated,
                Source = "hygiene-remembered",
            };
        }

        return info;
    }

    /// <summary>
    /// <see cref="ResolveModList"/> for an endpoint, through its row when it has one; null while its
    /// mod list is unknown (the Selection pane warns about such same-IP maps).
    /// </summary>
    public ServerInfo? TryGetServerMods(string ip, int port) =>
        ResolveModList(FindEntry(ip, port) ?? new ActiveServerEntry { Ip = ip, Port = port }) is { ModListKnown: true } info ? info : null;

    /// <summary>Workshop ids with a folder in the Workshop content folder.</summary>
    public HashSet<ulong> DiskWorkshopIds()
    {
        var ids = new HashSet<ulong>();
        _readyAtLastLook.Clear();
        var ws = Paths.WorkshopContent;
        if (ws == null || !Directory.Exists(ws))
            return ids;
        foreach (var dir in Directory.EnumerateDirectories(ws))
        {
            if (ulong.TryParse(Path.GetFileName(dir), out var id) && id > 0)
                ids.Add(id);
        }

        return ids;
    }

    public ServerDiskScore ScoreAgainstDisk(ActiveServerEntry entry, HashSet<ulong>? disk = null)
    {
        var info = ResolveModList(entry);
        if (info == null)
            return new ServerDiskScore();
        disk ??= DiskWorkshopIds();
        var total = info.ModIds.Count;
        var overlap = info.ModIds.Count(disk.Contains);
        return new ServerDiskScore
        {
            Total = total,
            Overlap = overlap,
            Fraction = total > 0 ? overlap / (double)total : 0,
            ModListKnown = info.ModListKnown,
        };
    }

    /// <summary>A known list with every mod on disk (a known empty list is vanilla, also playable).</summary>
    public static bool IsPlayableScore(ServerDiskScore? score) =>
        score is { ModListKnown: true } && score.Overlap >= score.Total;

    /// <summary>
    /// None: no known list. Partial: mods missing on disk, or a folder with no .pbo yet (the desk
    /// then offers Download / update for folders that look present). CutOff: all listed mods are on
    /// disk but the list itself was cut short. Complete: every mod of a full list is on disk.
    /// </summary>
    public Presence GetPackPresence(ActiveServerEntry entry, HashSet<ulong>? disk = null)
    {
        var info = ResolveModList(entry);
        if (info is not { ModListKnown: true })
            return Presence.None;
        disk ??= DiskWorkshopIds();
        var ws = Paths.WorkshopContent;
        if (info.ModIds.Any(id => !disk.Contains(id) || (ws != null && !_readyAtLastLook.GetOrAdd(id, WorkshopModReadyOnDisk))))
            return Presence.Partial;
        return info.ModListTruncated || entry.CachedModListTruncated ? Presence.CutOff : Presence.Complete;
    }

    /// <summary>The server's mods with no folder in the Workshop (what a download must fetch).</summary>
    public List<(ulong Id, string Name)> GetMissingMods(ActiveServerEntry entry, HashSet<ulong>? disk = null)
    {
        var info = ResolveModList(entry);
        if (info == null)
            return [];
        disk ??= DiskWorkshopIds();
        return info.ModIds.Where(id => !disk.Contains(id)).Select(id => (id, ModName(info, entry, id))).ToList();
    }

    public IReadOnlyList<(ulong Id, string PublishedName)> GetPresentMods(ActiveServerEntry entry)
    {
        var info = ResolveModList(entry);
        if (info == null)
            return [];
        var disk = DiskWorkshopIds();
        return info.ModIds.Where(disk.Contains).Select(id => (id, ModName(info, entry, id))).ToList();
    }

    /// <summary>The server's mods that cannot load yet: no folder, or a folder with no .pbo in it.</summary>
    public IReadOnlyList<(ulong Id, string PublishedName)> GetModsMissingPbo(ActiveServerEntry entry)
    {
        var info = ResolveModList(entry);
        if (info == null)
            return [];
        return info.ModIds.Where(id => !WorkshopModReadyOnDisk(id)).Select(id => (id, ModName(info, entry, id))).ToList();
    }

    /// <summary>
    /// .pbo file names that two or more of the server's mods on disk both ship: one row per mod and
    /// file. The game loads only one of them, so the other mod can kick for a missing PBO.
    /// </summary>
    public IReadOnlyList<(ulong ModId, string ModName, string SharedFile)> GetPackPboConflicts(ActiveServerEntry entry)
    {
        var info = ResolveModList(entry);
        var ws = Paths.WorkshopContent;
        if (info == null || ws == null)
            return [];
        var files = new List<(ulong Id, string File)>();
        foreach (var id in info.ModIds.Distinct())
        {
            var dir = Path.Combine(ws, id.ToString());
            if (!Directory.Exists(dir))
                continue;
            files.AddRange(Pbos(dir).Select(f => (id, Path.GetFileName(f))).DistinctBy(x => x.Item2.ToLowerInvariant()));
        }

        return files.GroupBy(f => f.File, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .SelectMany(g => g.Select(f => (f.Id, ModName(info, entry, f.Id), g.Key)))
            .OrderBy(c => c.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The mods only this server needs: on disk, not pinned, used by no other Active, favourite or
    /// owner server (the Unfav dialog promises other Active and Fav packs stay).
    /// </summary>
    public IReadOnlyList<WorkshopModInfo> GetUniqueModsForKeepServer(ActiveServerEntry entry)
    {
        var pack = ResolveModList(entry)?.ModIds.ToHashSet() ?? [];
        var others = ActiveState.Servers
            .Where(s => !ReferenceEquals(s, entry) && !SameEndpoint(s, entry.Ip, entry.Port) && (InModKeepSet(s) || s.IsFavorite))
            .SelectMany(s => ResolveModList(s)?.ModIds ?? [])
            .ToHashSet();
        return BuildInventory(preloadDetails: true)
            .Where(m => pack.Contains(m.Id) && !others.Contains(m.Id) && !m.IsPinned)
            .ToList();
    }

    /// <summary>Classifies every Workshop mod on disk against the keep set (see <see cref="Classifier"/>).</summary>
    public ClassifyResult Refresh(bool preloadDetails, HashSet<ulong>? protectIds)
    {
        return Classifier.Classify(BuildInventory(preloadDetails), protectIds);
    }

    /// <summary>
    /// The Workshop mods on disk with name (meta.cpp, else a server's name for it), size, update
    /// time (Steam's, else the folder's), pin and the keep-set servers using each.
    /// </summary>
    private List<WorkshopModInfo> BuildInventory(bool preloadDetails)
    {
        var list = new List<WorkshopModInfo>();
        var ws = Paths.WorkshopContent;
        if (ws == null || !Directory.Exists(ws))
            return list;

        var usedBy = new Dictionary<ulong, List<EndpointKey>>();
        var names = new Dictionary<ulong, string>();
        foreach (var s in ActiveState.Servers)
        {
            var info = ResolveModList(s);
            if (info == null)
                continue;
            foreach (var (id, name) in info.ModNames)
                names.TryAdd(id, name);
            if (!InModKeepSet(s))
                continue;
            foreach (var id in info.ModIds.Distinct())
            {
                if (!usedBy.TryGetValue(id, out var eps))
                    usedBy[id] = eps = new List<EndpointKey>();
                eps.Add(new EndpointKey(s.Ip, s.Port));
            }
        }

        var acf = WorkshopSteamAcf.ReadItems(ws);
        foreach (var dir in Directory.EnumerateDirectories(ws))
        {
            if (!ulong.TryParse(Path.GetFileName(dir), out var id) || id == 0)
                continue;
            var name = ServerFolderMods.ReadMetaName(dir) ?? names.GetValueOrDefault(id) ?? id.ToString();
            acf.TryGetValue(id, out var state);
            DateTime? updated = state.UpdatedUtc;
            if (updated == null)
            {
                var t = Directory.GetLastWriteTimeUtc(dir);
                updated = t.Year > 2000 ? t : null;
            }

            list.Add(new WorkshopModInfo
            {
                Id = id,
                Name = name,
                FolderPath = dir,
                SizeBytes = preloadDetails ? ServerFolderMods.TryFolderStats(dir).bytes : state.SizeBytes ?? 0,
                UpdatedUtc = updated,
                UpdatedFromWorkshop = state.UpdatedUtc != null,
                IsPinned = PinPolicyLoader.IsPinned(Pins, id, name, dir),
                UsedBy = usedBy.GetValueOrDefault(id) ?? new List<EndpointKey>(),
            });
        }

        return list;
    }

    private string ModName(ServerInfo info, ActiveServerEntry entry, ulong id)
    {
        if (info.ModNames.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n))
            return n;
        if (entry.CachedModNames?.TryGetValue(id, out n) == true && !string.IsNullOrWhiteSpace(n))
            return n;
        var dir = Paths.WorkshopContent == null ? null : Path.Combine(Paths.WorkshopContent, id.ToString());
        return (dir != null && Directory.Exists(dir) ? ServerFolderMods.ReadMetaName(dir) : null) ?? id.ToString();
    }

    private static IEnumerable<string> Pbos(string dir) =>
        Directory.EnumerateFiles(dir, "*.pbo", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseInsensitive,
            IgnoreInaccessible = true,
        });

    // ---------------------------------------------------------------- live mod lists

    /// <summary>
    /// Asks the server itself for its mods (A2S_RULES) and remembers the answer for the row and in
    /// the cache. A reply cut short keeps the ids the known list adds.
    /// </summary>
    public async Task EnsureLiveModListAsync(ActiveServerEntry entry)
    {
        var info = Cache?.Resolve(entry.Ip, entry.Port);
        var queryPort = info?.Endpoint.Port ?? entry.Port;
        var gamePort = info?.GamePort ?? entry.Port;
        var live = await DayzRulesQuery.QueryModsAsync(entry.Ip, queryPort, gamePort);
        if (live is not { } reply)
            return;

        var ids = reply.Mods.Select(m => m.WorkshopId).Where(id => id > 0).Distinct().ToList();
        var names = new Dictionary<ulong, string>();
        foreach (var m in reply.Mods.Where(m => m.WorkshopId > 0 && !string.IsNullOrWhiteSpace(m.Name)))
            names.TryAdd(m.WorkshopId, m.Name);
        var truncated = reply.Truncated;
        var known = ResolveModList(entry);
        if (truncated && known is { ModListKnown: true })
        {
            var extra = known.ModIds.Where(id => !ids.Contains(id)).ToList();
            ids.AddRange(extra);
            foreach (var (id, n) in known.ModNames)
                names.TryAdd(id, n);
            truncated = extra.Count == 0;
        }

        entry.CachedModIds = ids;
        entry.CachedModNames = names;
        entry.CachedModListTruncated = truncated;
        Cache ??= new DayzServersCacheIndex();
        var answer = new ServerInfo
        {
            Endpoint = info?.Endpoint ?? new EndpointKey(entry.Ip, queryPort),
            Name = info?.Name ?? entry.Name,
            Map = info?.Map ?? "",
            GamePort = info?.GamePort ?? (gamePort != queryPort ? gamePort : null),
            Players = info?.Players,
            MaxPlayers = info?.MaxPlayers,
            PasswordProtected = info?.PasswordProtected,
            Shard = info?.Shard,
            Version = info?.Version,
            ModIds = ids,
            ModNames = names,
            ModListKnown = true,
            ModListTruncated = truncated,
            Source = "live-rules",
        };
        _liveLists[answer.Endpoint] = answer;
        Cache.Upsert(answer);
        if (ActiveState.Servers.Contains(entry))
            SaveActive();
    }

    /// <summary>Re-asks servers whose mod list was cut short (at most 8 a pass); returns how many came back whole.</summary>
    public async Task<int> HealCutOffModListsAsync()
    {
        var cut = ActiveState.Servers
            .Where(s => s.CachedModListTruncated || ResolveModList(s)?.ModListTruncated == true)
            .Take(8)
            .ToList();
        var healed = 0;
        foreach (var s in cut)
        {
            try
            {
                await EnsureLiveModListAsync(s);
            }
            catch
            {
                continue;
            }

            if (ResolveModList(s) is { ModListTruncated: false } && !s.CachedModListTruncated)
                healed++;
        }

        return healed;
    }

    // ---------------------------------------------------------------- Workshop state of one mod

    public bool WorkshopModAcfStale(ulong id) => WorkshopSteamAcf.IsStale(Paths.WorkshopContent, id);

    /// <summary>Steam still holds files for the mod in its downloads or temp staging folder.</summary>
    public bool WorkshopDownloadStagingPresent(ulong id) =>
        Paths.WorkshopContent is { } ws && StagingFolders(ws, id).Any(d => ServerFolderMods.TryFolderStats(d).bytes > 0);

    public bool WorkshopLocalBehindRemote(ulong id, DateTime? remoteUpdatedUtc, long? remoteSizeBytes) =>
        Paths.WorkshopContent is { } ws && WorkshopDownloader.LocalBehindRemote(ws, id, remoteUpdatedUtc, remoteSizeBytes);

    /// <summary>The mod's folder is in the Workshop content folder with at least one .pbo in it.</summary>
    public bool WorkshopModReadyOnDisk(ulong id)
    {
        var ws = Paths.WorkshopContent;
        if (ws == null)
            return false;
        var dir = Path.Combine(ws, id.ToString());
        try
        {
            return Directory.Exists(dir) && Pbos(dir).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary><c>…\workshop\downloads\221100\&lt;id&gt;</c> and <c>…\workshop\temp\221100\&lt;id&gt;</c> beside the content folder.</summary>
    internal static IEnumerable<string> StagingFolders(string workshopContent, ulong id)
    {
        var workshop = Directory.GetParent(Path.TrimEndingDirectorySeparator(workshopContent))?.Parent?.FullName;
        if (workshop == null)
            yield break;
        yield return Path.Combine(workshop, "downloads", "221100", id.ToString());
        yield return Path.Combine(workshop, "temp", "221100", id.ToString());
    }

    // ---------------------------------------------------------------- download watch

    /// <summary>A tracker over the server's missing mods (or the given ones); null when nothing is missing.</summary>
    public ModDownloadTracker? BeginDownloadWatch(ActiveServerEntry entry, IReadOnlyList<(ulong Id, string Name)>? missingOverride)
    {
        var missing = missingOverride ?? GetMissingMods(entry);
        return missing.Count == 0 ? null : new ModDownloadTracker(entry, missing, Paths.WorkshopContent);
    }
}
