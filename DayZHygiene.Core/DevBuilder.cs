/*
 * Builds a short mod stack for offline map editing, checks the local client and Workshop folders,
 * launches the game, picks up editor exports and round-trips profiles as JSON. A DevBuilderProfile
 * is the shared input: LaunchModIds turns it into an ordered, de-duplicated id list, and both
 * CollectWarnings and TryLaunchOffline consume that list, so its order becomes the order of the
 * -mod= argument. Map helpers choose a vanilla world or a map mod, and the export helpers find the
 * newest editor save and copy it elsewhere. The class keeps no state besides its read-only catalog
 * arrays and serializer options.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DayZHygiene.Core;

/// <summary>
/// Dev Builder — assemble mod stacks, map mods, placement builders, and editor handoff.
/// </summary>
public static class DevBuilder
{
    // --- Dev Launch catalog ---

    public static readonly DevBuilderCatalogEntry[] Required =
    [
        new DevBuilderCatalogEntry { Id = CfId, Name = "Community Framework", Tip = "Required framework.", Role = DevBuilderModRole.Required },
        new DevBuilderCatalogEntry { Id = DabsId, Name = "Dabs Framework", Tip = "Required framework.", Role = DevBuilderModRole.Required },
        new DevBuilderCatalogEntry { Id = EditorId, Name = "DayZ Editor", Tip = "Offline map editor.", Role = DevBuilderModRole.Required },
    ];

    /// <summary>
    /// Recommended entries are launched only when their id is in the profile's RecommendedEnabled
    /// set, and their order in this array is the order they take in the launch list.
    /// </summary>
    public static readonly DevBuilderCatalogEntry[] Recommended =
    [
        new DevBuilderCatalogEntry { Id = EditorLoaderId, Name = "DayZ Editor Loader", Tip = "Load .dze edits on the server (mission EditorFiles).", Role = DevBuilderModRole.ServerDeploy },
        new DevBuilderCatalogEntry { Id = BuildLoaderId, Name = "BuildLoader", Tip = "Alternative: load init.c-style exports without editing mission init.c (often -serverMod=).", Role = DevBuilderModRole.ServerDeploy },
        new DevBuilderCatalogEntry { Id = VanillaRoadsId, Name = "VanillaRoadsPartsPack", Tip = "Place vanilla roads on any map in the Editor.", Role = DevBuilderModRole.BuilderSession },
        new DevBuilderCatalogEntry { Id = BetterClutterId, Name = "BetterClutterCutters", Tip = "More grass / clutter cutter sizes for building.", Role = DevBuilderModRole.BuilderSession },
        new DevBuilderCatalogEntry { Id = TerrainIslandsId, Name = "TerrainIslands", Tip = "Extra islands and terrain pieces.", Role = DevBuilderModRole.BuilderSession },
        new DevBuilderCatalogEntry { Id = UgTriggerCreatorId, Name = "Underground Trigger Creator", Tip = "Editor only — export cfgundergroundtriggers.json; do not put on the live server -mod=.", Role = DevBuilderModRole.EditorOnly },
    ];

    /// <summary>
    /// AvailableVanillaMaps repeats these pairs as literals rather than reading this array, so a
    /// change to a key or label has to be made in both places.
    /// </summary>
    public static readonly (string Key, string Label)[] VanillaMaps =
    [
        ("ChernarusPlus", "Chernarus"),
        ("enoch", "Livonia"),
        ("sakhal", "Sakhal (Frostline)"),
        ("nasdara", "Nasdara (Badlands)"),
    ];

    /// <summary>
    /// ChernarusPlus is added with no disk check and the other three only when HasOfficialWorld
    /// finds them, so a blank or wrong client path yields a one-item list.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label)> AvailableVanillaMaps(string dayZClient)
    {
        var list = new List<(string Key, string Label)>
        {
            ("ChernarusPlus", "Chernarus"),
        };
        if (HasOfficialWorld(dayZClient, "enoch")) list.Add(("enoch", "Livonia"));
        if (HasOfficialWorld(dayZClient, "sakhal")) list.Add(("sakhal", "Sakhal (Frostline)"));
        if (HasOfficialWorld(dayZClient, "nasdara")) list.Add(("nasdara", "Nasdara (Badlands)"));
        return list;
    }

    /// <summary>True when loose world folder or DLC world pbo exists on this PC.</summary>
    public static bool HasOfficialWorld(string dayZClient, string worldFolder)
    {
        // A null, blank or missing client path returns false before any directory search.
        if (string.IsNullOrWhiteSpace(dayZClient) || !Directory.Exists(dayZClient))
            return false;
        try
        {
            if (Directory.Exists(Path.Combine(dayZClient, worldFolder)))
                return true;
            // Tries "Addons" and then "addons"; the fallback only matters on a case-sensitive file
            // system.
            var addons = Path.Combine(dayZClient, "Addons");
            if (!Directory.Exists(addons))
                addons = Path.Combine(dayZClient, "addons");
            if (!Directory.Exists(addons))
                return false;
            // Example: worldFolder "enoch" matches any top-level addons file whose name starts
            // with "worlds_enoch", such as "worlds_enoch.pbo".
            var prefix = "worlds_" + worldFolder;
            return Directory.EnumerateFiles(addons, prefix + "*", SearchOption.TopDirectoryOnly).Any();
        }
        catch
        {
            // Any I/O or permission error is treated as the world not being installed.
            return false;
        }
    }

    /// <summary>
    /// The Workshop ids of the Required and Recommended entries; the warning checks compare
    /// against these constants.
    /// </summary>
    public const ulong CfId = 1_559_212_036;
    public const ulong DabsId = 2_545_327_648;
    public const ulong EditorId = 2_250_764_298;
    public const ulong EditorLoaderId = 2_276_010_135;
    public const ulong BuildLoaderId = 2_428_566_326;
    public const ulong VanillaRoadsId = 2_353_800_408;
    public const ulong BetterClutterId = 2_363_104_791;
    public const ulong TerrainIslandsId = 2_393_499_239;
    public const ulong UgTriggerCreatorId = 3_547_799_357;

    /// <summary>
    /// A Workshop item counts as present when a subfolder named by its decimal id exists under the
    /// content folder; id 0, a blank folder or a path exception gives false.
    /// </summary>
    public static bool IsOnDisk(string workshopContent, ulong id)
    {
        if (id == 0 || string.IsNullOrWhiteSpace(workshopContent))
            return false;
        try { return Directory.Exists(Path.Combine(workshopContent, id.ToString())); }
        catch { return false; }
    }

    public static bool LooksLikeTerrainMap(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        // The exclusion words are checked before the map keywords, so "Deerisle Traders" is
        // rejected even though it contains a keyword. "Core" excludes a name unless it also
        // contains "Namalsk", so "Namalsk Core" passes and then matches "Namalsk".
        var n = name.Trim();
        if (n.Contains("Expansion", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Admin", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Trader", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Market", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Airdrop", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Vehicle", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Weapon", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Building", StringComparison.OrdinalIgnoreCase)
            || n.Contains("BaseBuilding", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Asset Pack", StringComparison.OrdinalIgnoreCase)
            || (n.Contains("Core", StringComparison.OrdinalIgnoreCase) && !n.Contains("Namalsk", StringComparison.OrdinalIgnoreCase)))
            return false;
        foreach (var key in new[]
        {
            "Namalsk", "Banov", "Deerisle", "Deer Isle", "Esseker", "Takistan", "Chiemsee", "Rostow", "Valning",
            "Iztek", "Pripyat", "Lux", "Alteria", "OpenWorld", "Arstein", "Arsteinen", "Livoniaplus",
            "Sakhal", "Nasdara", "Chernarusplus",
        })
        {
            // Matching is a case-insensitive substring test, and the first keyword found returns
            // true.
            if (n.Contains(key, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Pick one terrain map Workshop ID from the given mods.
    /// Prefer a map whose title matches the profile/server name; otherwise first terrain-like name.
    /// </summary>
    public static ulong TryPickMapWorkshopId(IEnumerable<(ulong Id, string Name)> namedMods, string? profileOrServerName)
    {
        // Drops zero ids and blank names and trims each name, so all later comparisons use trimmed
        // titles.
        var list = namedMods
            .Where(m => m.Id > 0 && !string.IsNullOrWhiteSpace(m.Name))
            .Select(m => (Id: m.Id, Name: m.Name.Trim()))
            .ToList();
        if (list.Count == 0)
            return 0;

        if (!string.IsNullOrWhiteSpace(profileOrServerName))
        {
            var want = profileOrServerName.Trim();
            foreach (var m in list)
            {
                // First pass: whole-string containment in either direction with no terrain check,
                // so the first mod in input order whose title contains, or is contained in, the
                // profile name wins.
                if (want.Contains(m.Name, StringComparison.OrdinalIgnoreCase)
                    || m.Name.Contains(want, StringComparison.OrdinalIgnoreCase))
                    return m.Id;
            }
            // Second pass splits the name on space, hyphen, underscore, dot and pipe, skips tokens
            // under four characters and requires a terrain-like title. Example: "My Deerisle PvE |
            // Hardcore" keeps only "Deerisle" and "Hardcore".
            foreach (var part in want.Split(new[] { ' ', '-', '_', '.', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Length < 4) continue;
                foreach (var m in list)
                {
                    if (m.Name.Contains(part, StringComparison.OrdinalIgnoreCase) && LooksLikeTerrainMap(m.Name))
                        return m.Id;
                }
            }
        }

        // Fallback: the first terrain-like title in input order; 0 means nothing could be picked.
        foreach (var m in list)
        {
            if (LooksLikeTerrainMap(m.Name))
                return m.Id;
        }
        return 0;
    }

    /// <summary>Which Workshop IDs a profile references (for installed / subscribed checks).</summary>
    public static HashSet<ulong> WorkshopIdsReferenced(IEnumerable<DevBuilderProfile>? profiles, bool includeCatalogTools = true)
    {
        var ids = new HashSet<ulong>();
        // With includeCatalogTools every catalog id is added, even ones no profile enables, and a
        // null profile list still returns those ids.
        if (includeCatalogTools)
        {
            foreach (var t in Required) ids.Add(t.Id);
            foreach (var t in Recommended) ids.Add(t.Id);
        }
        if (profiles is null) return ids;
        foreach (var p in profiles)
        {
            if (p.MapWorkshopId > 0) ids.Add(p.MapWorkshopId);
            foreach (var id in p.ExtraModIds)
                if (id > 0) ids.Add(id);
            // ExtraLaunchIds may be null, hence the empty fallback; ExtraModIds and
            // RecommendedEnabled are enumerated directly and throw if null.
            foreach (var id in p.ExtraLaunchIds ?? Enumerable.Empty<ulong>())
                if (id > 0) ids.Add(id);
            foreach (var id in p.RecommendedEnabled)
                if (id > 0) ids.Add(id);
        }
        return ids;
    }

    /// <summary>Ordered -mod list for Editor Launch (framework → only listed extras; nothing else auto-added).</summary>
    public static List<ulong> LaunchModIds(DevBuilderProfile profile)
    {
        // Order: every Required entry, then the map, then checked Recommended entries in catalog
        // order, then extras in ExtraModIds order.
        var ordered = new List<ulong>();
        var seen = new HashSet<ulong>();
        // Take skips 0 and any id already taken, so an id keeps its first position; a map id equal
        // to a Required id appears only once.
        void Take(ulong id) { if (id != 0 && seen.Add(id)) ordered.Add(id); }

        foreach (var t in Required) Take(t.Id);
        if (profile.MapWorkshopId > 0) Take(profile.MapWorkshopId);

        // RecommendedEnabled ids that are not in the catalog are ignored here, though
        // WorkshopIdsReferenced still reports them.
        var checkedRec = new HashSet<ulong>(profile.RecommendedEnabled);
        foreach (var t in Recommended)
            if (checkedRec.Contains(t.Id)) Take(t.Id);

        // An extra is launched only when it is in both ExtraModIds and ExtraLaunchIds; an id found
        // only in ExtraLaunchIds is never launched.
        var launchExtras = new HashSet<ulong>(profile.ExtraLaunchIds ?? new List<ulong>());
        foreach (var id in profile.ExtraModIds)
            if (launchExtras.Contains(id)) Take(id);

        return ordered;
    }

    public static List<string> CollectWarnings(DevBuilderProfile profile, string workshopContent)
    {
        var warnings = new List<string>();
        var runtime = LaunchModIds(profile);
        // The count of 25 includes the three Required entries and the map.
        if (runtime.Count >= 25)
            warnings.Add("This list looks like a full server pack. Editor loads faster with a short asset list.");

        var enabled = new HashSet<ulong>(profile.RecommendedEnabled);
        if (enabled.Contains(EditorLoaderId) && enabled.Contains(BuildLoaderId))
            warnings.Add("Editor Loader and BuildLoader are both checked. Pick one deploy path for the live server.");
        if (enabled.Contains(UgTriggerCreatorId))
            warnings.Add("Underground Trigger Creator is Editor-only — export cfgundergroundtriggers.json; do not put it on the live server -mod=.");

        var extras = new HashSet<ulong>(profile.ExtraLaunchIds ?? new List<ulong>());
        // These two checks read the raw ExtraLaunchIds set, not the filtered launch list.
        if (LooksLikeBuilderItems(extras) && LooksLikeExpansion(extras))
            warnings.Add("BuilderItems together with Expansion often crashes or hangs the Editor. Prefer one.");

        // Only the Required entries and the map are checked on disk here; TryLaunchOffline checks
        // every id in the launch list.
        foreach (var t in Required)
        {
            if (!IsOnDisk(workshopContent, t.Id))
                warnings.Add(t.Name + " is missing on this PC.");
        }
        if (profile.MapWorkshopId > 0 && !IsOnDisk(workshopContent, profile.MapWorkshopId))
            warnings.Add("Map mod folder is missing on this PC.");
        return warnings;
    }

    private static bool LooksLikeBuilderItems(HashSet<ulong> ids)
        => ids.Contains(3_421_587_525UL) || ids.Contains(1_263_160_951UL);

    private static bool LooksLikeExpansion(HashSet<ulong> ids)
        => ids.Contains(2_116_157_322UL) || ids.Contains(2_792_978_020UL) || ids.Contains(2_572_333_464UL);

    // --- Offline Launch ---

    public static bool TryLaunchOffline(string dayZClientDir, string workshopContent, DevBuilderProfile profile, out string error)
    {
        // Checks run in order: game exe, Workshop folder, every launch folder, then blocking
        // processes. The session shutdown and process start happen only after all of them pass, so
        // a failed check leaves nothing changed.
        error = "";
        var exe = WorkshopDownloader.FindDayZGameExe(dayZClientDir);
        if (exe is null)
        {
            error = "DayZ_x64.exe not found.\n\nSet the DayZ client path in Settings.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(workshopContent) || !Directory.Exists(workshopContent))
        {
            error = "Workshop folder missing.\n\nSet Workshop path in Settings.";
            return false;
        }

        var runtime = LaunchModIds(profile);
        var paths = new List<string>();
        var missing = new List<string>();
        foreach (var id in runtime)
        {
            var dir = Path.Combine(workshopContent, id.ToString());
            if (Directory.Exists(dir)) paths.Add(dir);
            else
            {
                // A missing folder is named from the catalog when its id is known and by its
                // number otherwise; only the first eight are shown.
                var name = Required.FirstOrDefault(r => r.Id == id)?.Name
                    ?? Recommended.FirstOrDefault(r => r.Id == id)?.Name ?? id.ToString();
                missing.Add(name);
            }
        }
        if (missing.Count > 0)
        {
            error = "Missing Workshop folder(s):\n\n" + string.Join("\n", missing.Take(8));
            return false;
        }

        // Names starting with "DayZServer" are filtered out, so a running local server does not
        // block the launch.
        var blocking = ProcessLock.GetBlockingProcesses().Where(n => !n.StartsWith("DayZServer", StringComparison.OrdinalIgnoreCase)).ToList();
        if (blocking.Count > 0)
        {
            error = "Close DayZ / DZSA / DayZ Launcher first:\n" + string.Join("\n", blocking);
            return false;
        }
        WorkshopDownloader.ShutdownSteamSession();

        // Example: folders C:\W\1 and C:\W\2 give "-mod=C:\W\1;C:\W\2", and the quotes keep paths
        // with spaces as one argument. -world= is added only when no map mod is set and a vanilla
        // key exists.
        var modArg = "\"-mod=" + string.Join(";", paths) + "\"";
        var worldArg = profile.MapWorkshopId == 0 && !string.IsNullOrWhiteSpace(profile.MapVanillaKey)
            ? " \"-world=" + profile.MapVanillaKey.Trim() + "\""
            : "";
        var args = modArg + worldArg + " -nosplash -skipintro";
        try
        {
            // Returns true as soon as Process.Start returns, without waiting on the game; a start
            // failure comes back as the exception message.
            Process.Start(new ProcessStartInfo { FileName = exe, Arguments = args, WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // --- Editor export pickup ---

    public static string? FindEditorSaveFolder()
    {
        // The first existing candidate wins, in listed order. If none exists,
        // Documents\DayZ\Editor is created and returned, and if that fails the result is Documents
        // itself, or null when Documents is missing too.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var candidates = new[]
        {
            Path.Combine(docs, "DayZ", "Editor"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ", "Editor"),
            Path.Combine(docs, "DayZ Editor"),
        };
        foreach (var dir in candidates)
            if (Directory.Exists(dir)) return dir;
        var user = Path.Combine(docs, "DayZ", "Editor");
        try { Directory.CreateDirectory(user); return user; }
        catch { return Directory.Exists(docs) ? docs : null; }
    }

    public static string? FindLatestExport(string editorFolder)
    {
        if (string.IsNullOrWhiteSpace(editorFolder) || !Directory.Exists(editorFolder))
            return null;
        try
        {
            // Searches every subfolder and returns the newest .dze, .json or .c file by last-write
            // time in UTC; any I/O error returns null.
            return Directory.EnumerateFiles(editorFolder, "*.*", SearchOption.AllDirectories)
                .Where(f =>
                {
                    var x = Path.GetExtension(f);
                    return x.Equals(".dze", StringComparison.OrdinalIgnoreCase)
                        || x.Equals(".json", StringComparison.OrdinalIgnoreCase)
                        || x.Equals(".c", StringComparison.OrdinalIgnoreCase);
                })
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    public static bool TryCopyLatestExport(string editorFolder, string destFolder, out string error, out string? copiedPath)
    {
        error = "";
        copiedPath = null;
        var newest = FindLatestExport(editorFolder);
        if (newest is null)
        {
            error = "No .dze / .json / .c export found in the Editor folder yet.";
            return false;
        }
        try
        {
            // The destination folder is created if needed and the file name is kept, so an older
            // copy with the same name is overwritten; copiedPath is set only on success.
            Directory.CreateDirectory(destFolder);
            var dest = Path.Combine(destFolder, Path.GetFileName(newest));
            File.Copy(newest, dest, overwrite: true);
            copiedPath = dest;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static string DefaultExportDest(string? linkedServerFolder)
    {
        // The linked server folder is used only when it exists, and neither returned path is
        // created here.
        if (!string.IsNullOrWhiteSpace(linkedServerFolder) && Directory.Exists(linkedServerFolder))
            return Path.Combine(linkedServerFolder, "EditorExports");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DayZHygiene", "EditorExports");
    }

    // --- Import / export profile JSON ---

    private static readonly JsonSerializerOptions ShareJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Uses camelCase names and omits null properties; unlike the store's options it registers no
    /// string enum converter.
    /// </summary>
    public static string ExportProfileJson(DevBuilderProfile profile)
        => JsonSerializer.Serialize(profile, ShareJson);

    public static DevBuilderProfile? ImportProfileJson(string json)
    {
        try
        {
            var p = JsonSerializer.Deserialize<DevBuilderProfile>(json, ShareJson);
            if (p is null) return null;
            // A blank id gets a new 32-character hex GUID and a blank name gets a default; an id
            // that is present is kept as is.
            if (string.IsNullOrWhiteSpace(p.Id)) p.Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(p.Name)) p.Name = "Imported profile";
            // UpdatedUtc is stamped with import time, and malformed JSON returns null rather than
            // throwing.
            p.UpdatedUtc = DateTimeOffset.UtcNow;
            return p;
        }
        catch { return null; }
    }
}
