/*
 * Inspects a DayZ dedicated server folder for its @ mod directories and keeps Steam workshop
 * copies there in step with the workshop content folder. Read is the hub: it collects top-level @
 * folders as client mods, then servermods\@ folders and -serverMod= launch arguments as
 * server-side mods, and classifies each through ReadOne from its meta.cpp and link status. The
 * workshop-id queries, seeding, staging, pending check and deletion each call Read afresh, so they
 * reflect the disk at call time; the class holds no state between calls. Other helpers pull
 * hostname, mission, query port and game port from serverDZ.cfg and launch files, returning null
 * or a default when nothing usable is found. Most file-system errors are swallowed and treated as
 * missing data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DayZHygiene.Core;

/// <summary>On-disk @ mod folders inside a dedicated server install (client and server-side).</summary>
public static class ServerFolderMods
{
    /// <summary>
    /// Sums the sizes of every file under path, recursively, and reads the folder's own last-write
    /// time; a blank or missing path gives (0, null).
    /// </summary>
    public static (long bytes, DateTime? lastWriteUtc) TryFolderStats(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return (0, null);
        long bytes = 0;
        try
        {
            // A failure partway through enumeration keeps the bytes counted so far rather than
            // resetting to zero.
            foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try { bytes += new FileInfo(f).Length; }
                catch { /* skip */ }
            }
        }
        catch { /* skip */ }
        DateTime? lastWrite = null;
        try
        {
            var dt = Directory.GetLastWriteTimeUtc(path);
            // Timestamps in the year 2000 or earlier are reported as null, not as a date.
            if (dt.Year > 2000) lastWrite = dt;
        }
        catch { /* skip */ }
        return (bytes, lastWrite);
    }

    /// <summary>
    /// Builds the full mod list for one server root; returns an empty list for a blank or missing
    /// root. Server-side entries are gathered in a dictionary first so that the same folder reached
    /// both by the servermods scan and by a launch argument yields one entry.
    /// </summary>
    public static IReadOnlyList<ServerFolderMod> Read(string serverRoot)
    {
        var list = new List<ServerFolderMod>();
        if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot))
            return list;

        // Passed on to TryAddServerMod, which uses it to build a root-relative serverMod argument
        // when no argument text is supplied.
        var rootFull = Path.GetFullPath(serverRoot);

        // 1) Top-level @ folders (vanilla layout + client mods).
        foreach (var dir in Directory.EnumerateDirectories(serverRoot))
        {
            var name = Path.GetFileName(dir);
            if (string.IsNullOrEmpty(name) || !name.StartsWith('@')) continue;
            // Top-level folders get clientSlot true, so ReadOne classifies them as WorkshopCopy or
            // LocalBuild, never ServerSide.
            list.Add(ReadOne(dir, name, ServerModKind.LocalBuild, clientSlot: true));
        }

        // 2) serverMod=@… entries (typically under servermods\).
        var serverSideByPath = new Dictionary<string, ServerFolderMod>(StringComparer.OrdinalIgnoreCase);
        var servermodsDir = Path.Combine(serverRoot, "servermods");
        if (Directory.Exists(servermodsDir))
        {
            foreach (var dir in Directory.EnumerateDirectories(servermodsDir))
            {
                var name = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(name) || !name.StartsWith('@')) continue;
                var rel = Path.Combine("servermods", name);
                // The servermods scan runs before the launch files, so its "servermods\@X" hint is
                // the one kept when a launch argument later names the same folder.
                TryAddServerMod(dir, rel, ref rootFull, list, serverSideByPath);
            }
        }

        // Launch arguments may point anywhere, including outside servermods; a relative one such
        // as "servermods/@B" is resolved against serverRoot, while the raw text becomes the stored
        // argument with '/' turned into '\'.
        foreach (var file in EnumerateLaunchFiles(serverRoot))
        {
            foreach (var raw in ReadServerModArgs(file))
            {
                var resolved = raw;
                if (!Path.IsPathRooted(resolved))
                    resolved = Path.Combine(serverRoot, resolved.Replace('/', Path.DirectorySeparatorChar));
                TryAddServerMod(resolved, raw.Replace('/', '\\'), ref rootFull, list, serverSideByPath);
            }
        }

        list.AddRange(serverSideByPath.Values);
        // false sorts before true, so the order is: client entries other than LocalBuild (such as
        // WorkshopCopy) first, then LocalBuild, then ServerSide, each group by display name
        // ignoring case.
        return list
            .OrderBy(m => m.Kind == ServerModKind.ServerSide)
            .ThenBy(m => m.Kind == ServerModKind.LocalBuild)
            .ThenBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Published IDs of Steam @ mods loaded via serverMod= (servermods folder).</summary>
    public static HashSet<ulong> ServerSideWorkshopIds(IEnumerable<string> serverRoots)
    {
        // Ids from every root are merged; the HashSet drops duplicates and PublishedId 0 (no id in
        // meta.cpp) is skipped.
        var ids = new HashSet<ulong>();
        foreach (var root in serverRoots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            foreach (var m in Read(root))
            {
                if (m.Kind == ServerModKind.ServerSide && m.PublishedId > 0)
                    ids.Add(m.PublishedId);
            }
        }
        return ids;
    }

    /// <summary>Steam-based client-facing @ mods on disk (client or client+server), excluding pure server-side folders.</summary>
    public static HashSet<ulong> ClientFacingWorkshopIds(IEnumerable<string> serverRoots)
    {
        // Same walk as ServerSideWorkshopIds with the kind test inverted, so WorkshopCopy and
        // LocalBuild entries with an id are counted.
        var ids = new HashSet<ulong>();
        foreach (var root in serverRoots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            foreach (var m in Read(root))
            {
                if (m.Kind != ServerModKind.ServerSide && m.PublishedId > 0)
                    ids.Add(m.PublishedId);
            }
        }
        return ids;
    }

    /// <summary>
    /// Gathers link status, published id and display name for one @ folder. fallbackKind is used
    /// only for client folders whose meta.cpp yields no id.
    /// </summary>
    private static ServerFolderMod ReadOne(string dir, string name, ServerModKind fallbackKind, bool clientSlot)
    {
        string? linkTarget = null;
        bool isReparse = false;
        try
        {
            var di = new DirectoryInfo(dir);
            isReparse = (di.Attributes & FileAttributes.ReparsePoint) != 0;
            linkTarget = di.LinkTarget;
            // LinkTarget can be empty for some reparse points, so the final target is resolved as
            // a second attempt.
            if (string.IsNullOrWhiteSpace(linkTarget))
            {
                try { linkTarget = di.ResolveLinkTarget(true)?.FullName; }
                catch { /* best effort */ }
            }
        }
        catch { /* best effort */ }

        var pid = ReadPublishedId(dir);
        // A linked folder whose own tree has no meta.cpp id falls back to the id in the link
        // target.
        if (pid == 0 && isReparse && linkTarget is { Length: > 0 } && Directory.Exists(linkTarget))
            pid = ReadPublishedId(linkTarget);

        var display = ReadMetaName(dir);
        if (string.IsNullOrWhiteSpace(display) && pid > 0 && linkTarget is { Length: > 0 })
            display = ReadMetaName(linkTarget);
        // Last fallback is the folder name without its leading '@', so "@Trader" shows as
        // "Trader".
        if (string.IsNullOrWhiteSpace(display))
            display = name.TrimStart('@');
        ServerModKind kind;
        // Example: a client folder with id 123 that is a junction becomes LocalBuild, a plain copy
        // with id 123 becomes WorkshopCopy, and a client folder without an id takes fallbackKind.
        if (!clientSlot)
            kind = ServerModKind.ServerSide;
        else if (pid > 0)
            kind = isReparse ? ServerModKind.LocalBuild : ServerModKind.WorkshopCopy;
        else
            kind = fallbackKind;

        return new ServerFolderMod
        {
            FolderName = name,
            DisplayName = display,
            Path = dir,
            LinkTarget = string.IsNullOrWhiteSpace(linkTarget) ? null : linkTarget,
            PublishedId = pid,
            Kind = kind
        };
    }

    /// <summary>
    /// Yields each entry of every -serverMod= argument in the file, in line order; an unreadable
    /// file yields nothing.
    /// </summary>
    private static IEnumerable<string> ReadServerModArgs(string launchFile)
    {
        IEnumerable<string> lines;
        try { lines = File.ReadLines(launchFile); }
        catch { yield break; }

        foreach (var line in lines)
        {
            // The value runs up to the first whitespace or quote, then splits on ';': for
            // `-serverMod=@A;servermods/@B"` it yields "@A" and "servermods/@B". Only the first
            // match on each line is read.
            var m = Regex.Match(line, @"-serverMod=([^\s""]+)", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            foreach (var part in m.Groups[1].Value.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Length == 0) continue;
                yield return part;
            }
        }
    }

    /// <summary>hostname="…" from serverDZ.cfg (what browsers show as SERVER NAME).</summary>
    public static string? ReadHostname(string serverRoot)
    {
        // Reads the first hostname = "..." entry; an empty value or "EXAMPLE NAME" in any case is
        // treated as unset and gives null.
        var cfg = Path.Combine(serverRoot, "serverDZ.cfg");
        if (!File.Exists(cfg)) return null;
        try
        {
            var m = Regex.Match(File.ReadAllText(cfg), @"hostname\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            var value = m.Groups[1].Value.Trim();
            if (value.Length == 0 || value.Equals("EXAMPLE NAME", StringComparison.OrdinalIgnoreCase)) return null;
            return value;
        }
        catch { return null; }
    }

    /// <summary>
    /// Mission template in serverDZ.cfg reduced to a display name.
    /// "dayzOffline.chernarusplus" → "chernarusplus".
    /// </summary>
    public static string? ReadMissionMap(string serverRoot)
    {
        var cfg = Path.Combine(serverRoot, "serverDZ.cfg");
        if (!File.Exists(cfg)) return null;
        try
        {
            var m = Regex.Match(File.ReadAllText(cfg), @"template\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            var value = m.Groups[1].Value.Trim();
            if (value.Length == 0) return null;
            var dot = value.LastIndexOf('.');
            // A value ending in a dot, such as "abc.", has nothing after the dot and is returned
            // whole.
            return dot >= 0 && dot < value.Length - 1 ? value[(dot + 1)..] : value;
        }
        catch { return null; }
    }

    /// <summary>Friendly map label: known maps by name, others shortened.</summary>
    public static string PrettyMapLabel(string map)
    {
        // Null and whitespace-only input both give an empty label.
        var m = (map ?? "").Trim();
        if (m.Length == 0) return "";

        // The (needle, label) pairs from DevBuilder.VanillaMaps are tried first, in their own
        // order, and the first needle contained in the name wins.
        foreach (var vanilla in DevBuilder.VanillaMaps)
        {
            var (needle, label) = vanilla;
            if (m.Equals(needle, StringComparison.OrdinalIgnoreCase)
                || m.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return label;
        }

        // Fixed substring checks follow; "enoch" and "livonia" both map to "Livonia".
        if (m.Contains("chernarus", StringComparison.OrdinalIgnoreCase)) return "Chernarus";
        if (m.Contains("enoch", StringComparison.OrdinalIgnoreCase) || m.Contains("livonia", StringComparison.OrdinalIgnoreCase)) return "Livonia";
        if (m.Contains("sakhal", StringComparison.OrdinalIgnoreCase)) return "Sakhal";
        if (m.Contains("nasdara", StringComparison.OrdinalIgnoreCase)) return "Nasdara";
        if (m.Contains("deerisle", StringComparison.OrdinalIgnoreCase)) return "Deerisle";
        if (m.Contains("namalsk", StringComparison.OrdinalIgnoreCase)) return "Namalsk";
        if (m.Contains("esseker", StringComparison.OrdinalIgnoreCase)) return "Esseker";
        if (m.Contains("arstein", StringComparison.OrdinalIgnoreCase)) return "Arstein";

        // Other maps keep their name, shortened when long.
        return m.Length <= 24 ? m : m[..21] + "…";
    }

    /// <summary>True if this folder looks like a DayZ dedicated server.</summary>
    public static bool IsServerInstall(string serverRoot)
        => File.Exists(Path.Combine(serverRoot, "DayZServer_x64.exe"))
           || File.Exists(Path.Combine(serverRoot, "DayZServer.exe"));

    /// <summary>Game port from server batch (-port=), or null if not found in any launch file.</summary>
    public static int? TryReadGamePort(string serverRoot)
    {
        // Files are searched in EnumerateLaunchFiles order and the first in-range -port value
        // wins. An out-of-range value such as -port=70000, or a digit run too long for int, is
        // skipped and the search goes on.
        foreach (var file in EnumerateLaunchFiles(serverRoot))
        {
            try
            {
                foreach (var line in File.ReadLines(file))
                {
                    var m = Regex.Match(line, @"-port=(\d+)", RegexOptions.IgnoreCase);
                    if (m.Success && int.TryParse(m.Groups[1].Value, out var port)
                        && port is >= 1 and <= 65535)
                        return port;
                }
            }
            catch { /* skip */ }
        }
        return null;
    }

    /// <summary>
    /// Falls back to 2302 when no launch file gives a usable -port.
    /// </summary>
    public static int ReadGamePort(string serverRoot) => TryReadGamePort(serverRoot) ?? 2302;

    /// <summary>Steam query port from serverDZ.cfg (steamQueryPort).</summary>
    public static int? TryReadSteamQueryPort(string serverRoot)
    {
        var cfg = Path.Combine(serverRoot, "serverDZ.cfg");
        if (!File.Exists(cfg)) return null;
        try
        {
            // The entry must end with ';', so "steamQueryPort = 27020;" matches but a line without
            // the semicolon does not.
            var m = Regex.Match(File.ReadAllText(cfg), @"steamQueryPort\s*=\s*(\d+)\s*;",
                RegexOptions.IgnoreCase);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var port)
                && port is >= 1 and <= 65535)
                return port;
        }
        catch { /* skip */ }
        return null;
    }

    /// <summary>
    /// Falls back to 27016 when serverDZ.cfg has no usable steamQueryPort.
    /// </summary>
    public static int ReadSteamQueryPort(string serverRoot) => TryReadSteamQueryPort(serverRoot) ?? 27016;

    /// <summary>
    /// First-use seeding: when the server folder is not a DayZ dedicated server install and
    /// does not lie inside the workshop content folder, copy each wanted workshop mod that is
    /// missing there, named after its meta.cpp. Never touches a real server install.
    /// </summary>
    public static List<ulong> SeedMissingWorkshopCopies(
        string serverRoot, string workshopContent, IEnumerable<ulong> publishedIds)
    {
        var seeded = new List<ulong>();
        if (IsServerInstall(serverRoot) || !Directory.Exists(serverRoot) || !Directory.Exists(workshopContent))
            return seeded;
        var rootFull = Path.GetFullPath(serverRoot);
        var contentFull = Path.GetFullPath(workshopContent);
        // The appended separator keeps a sibling folder such as "content2" from counting as inside
        // "content"; a root equal to or under the workshop folder is left alone.
        var isDefaultLayout = rootFull.Equals(contentFull, StringComparison.OrdinalIgnoreCase)
            || rootFull.StartsWith(contentFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        if (isDefaultLayout) return seeded;

        var wanted = publishedIds.Where(id => id != 0).ToHashSet();
        if (wanted.Count == 0) return seeded;
        // Ids already present in any Read entry, of any kind, are not copied again.
        var present = Read(serverRoot).Where(m => m.PublishedId != 0)
            .Select(m => m.PublishedId).ToHashSet();

        foreach (var id in wanted)
        {
            if (present.Contains(id)) continue;
            var source = Path.Combine(workshopContent, id.ToString());
            // A workshop folder with no meta.cpp anywhere in it is treated as not downloaded and
            // skipped.
            if (FindMeta(source) == null) continue; // not downloaded
            var dest = Path.Combine(serverRoot, FolderNameForWorkshop(source, id, serverRoot));
            try
            {
                CopyOver(source, dest);
                seeded.Add(id);
                // A failed copy leaves the id out of the result so a later call can try again;
                // CopyOver may still have written part of the folder.
                present.Add(id);
            }
            catch { /* locked, relaunch normally */ }
        }
        return seeded;
    }

    /// <summary>
    /// Copy workshop builds over older Steam mod copies in the server folder.
    /// </summary>
    public static List<ulong> StageWorkshopCopies(string serverRoot, string workshopContent, IEnumerable<ulong> publishedIds)
    {
        // Only Read entries of kind WorkshopCopy whose id is wanted are refreshed; linked
        // LocalBuild folders and server-side mods are never overwritten here.
        var wanted = publishedIds.ToHashSet();
        var staged = new List<ulong>();
        if (wanted.Count == 0 || !Directory.Exists(workshopContent)) return staged;

        foreach (var mod in Read(serverRoot))
        {
            if (mod.Kind != ServerModKind.WorkshopCopy || !wanted.Contains(mod.PublishedId)) continue;
            var source = Path.Combine(workshopContent, mod.PublishedId.ToString());
            if (!Directory.Exists(source) || !WorkshopCopyIsNewer(source, mod.Path)) continue;
            try
            {
                CopyOver(source, mod.Path);
                staged.Add(mod.PublishedId);
            }
            catch { /* locked, retry next launch */ }
        }
        return staged;
    }

    /// <summary>True when this Steam mod in the server folder is older than its workshop build.</summary>
    public static bool WorkshopCopyPending(string serverRoot, string workshopContent, ulong publishedId)
    {
        if (publishedId == 0 || !Directory.Exists(workshopContent)) return false;
        // Uses the first WorkshopCopy entry with this id; linked or server-side folders with the
        // same id are not considered.
        var mod = Read(serverRoot).FirstOrDefault(m => m.Kind == ServerModKind.WorkshopCopy && m.PublishedId == publishedId);
        if (mod == null) return false;
        var source = Path.Combine(workshopContent, publishedId.ToString());
        return Directory.Exists(source) && WorkshopCopyIsNewer(source, mod.Path);
    }

    /// <summary>
    /// Remove client-facing mod folders (NOT server-side @ mods) that match the workshop id, or whose
    /// folder/meta name matches <paramref name="hintName"/>; also removes @ folders named after the hint.
    /// </summary>
    /// <returns>True if any directory was removed or reparse link unlinked.</returns>
    public static bool TryDeleteWorkshopCopy(string serverRoot, ulong publishedId, string? hintName = null)
    {
        if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot)) return false;
        var deleted = false;

        // The list is materialized before deleting so the loop does not depend on a Read
        // enumeration while folders are being removed.
        foreach (var mod in Read(serverRoot).Where(m => m.Kind != ServerModKind.ServerSide).ToList())
        {
            bool matchesId = publishedId > 0 && mod.PublishedId == publishedId;
            bool matchesName = NamesMatchMod(mod, hintName);
            if (!matchesId && !matchesName) continue;
            if (TryDeleteClientModFolder(mod.Path)) deleted = true;
        }

        // The hint also removes top-level folders that Read may not have classified by name, such
        // as "@Pumpkin Kit" or its compacted form "@PumpkinKit".
        if (!string.IsNullOrWhiteSpace(hintName))
        {
            foreach (var folder in CandidateFolderNames(hintName))
            {
                var path = Path.Combine(serverRoot, folder);
                if (!Directory.Exists(path)) continue;
                if (TryDeleteClientModFolder(path)) deleted = true;
            }
        }

        return deleted;
    }

    /// <summary>
    /// Matches when the hint, trimmed and without a leading '@', equals the folder name without '@'
    /// or the display name, ignoring case; a blank hint never matches.
    /// </summary>
    private static bool NamesMatchMod(ServerFolderMod mod, string? hintName)
    {
        if (string.IsNullOrWhiteSpace(hintName)) return false;
        var hint = hintName.Trim().TrimStart('@');
        if (hint.Length == 0) return false;
        var folder = mod.FolderName.TrimStart('@');
        return folder.Equals(hint, StringComparison.OrdinalIgnoreCase)
               || mod.DisplayName.Equals(hint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Yields "@" + hint, and a second name with all whitespace removed only when that differs from
    /// the hint.
    /// </summary>
    private static IEnumerable<string> CandidateFolderNames(string hintName)
    {
        var hint = hintName.Trim().TrimStart('@');
        if (hint.Length == 0) yield break;
        yield return "@" + hint;
        var compact = new string(hint.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!compact.Equals(hint, StringComparison.OrdinalIgnoreCase))
            yield return "@" + compact;
    }

    /// <summary>Remove a client @ mod folder or junction (a junction's target is left in place).</summary>
    public static bool TryDeleteClientModFolder(string path)
    {
        // Returns false for a missing path and for any failure during deletion.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        try
        {
            var info = new DirectoryInfo(path);
            // A junction or symlink is removed with a non-recursive Delete so only the link goes;
            // other folders are deleted with their whole tree.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                info.Delete();
                return true;
            }
            Directory.Delete(path, true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// True when the workshop meta.cpp is newer, or when any top-level .pbo in the source addons
    /// folder is missing from the destination or newer than its copy. Extra .pbo files present only
    /// in the destination do not count.
    /// </summary>
    private static bool WorkshopCopyIsNewer(string source, string dest)
    {
        // A newer meta.cpp counts too.
        if (FileIsNewer(Path.Combine(source, "meta.cpp"), Path.Combine(dest, "meta.cpp")))
            return true;
        var sourceAddons = FindAddonsDir(source);
        if (sourceAddons == null) return false;
        var destAddons = FindAddonsDir(dest);
        foreach (var pbo in Directory.EnumerateFiles(sourceAddons, "*.pbo", SearchOption.TopDirectoryOnly))
        {
            var target = destAddons == null ? null : Path.Combine(destAddons, Path.GetFileName(pbo));
            if (target == null || !File.Exists(target)) return true;
            // Two seconds of slack: a source written at 10:00:03 against a copy at 10:00:02 is not
            // newer, one at 10:00:05 is.
            if (File.GetLastWriteTimeUtc(pbo) > File.GetLastWriteTimeUtc(target).AddSeconds(2)) return true;
        }
        return false;
    }

    /// <summary>
    /// A missing source is never newer; a missing destination always counts as older.
    /// </summary>
    private static bool FileIsNewer(string source, string dest)
    {
        if (!File.Exists(source)) return false;
        if (!File.Exists(dest)) return true;
        return File.GetLastWriteTimeUtc(source) > File.GetLastWriteTimeUtc(dest).AddSeconds(2);
    }

    private static string? FindAddonsDir(string modRoot)
    {
        // "addons" is tried before "Addons", so on a case-insensitive file system the first name
        // always matches.
        foreach (var cand in new[] { "addons", "Addons" })
        {
            var dir = Path.Combine(modRoot, cand);
            if (Directory.Exists(dir)) return dir;
        }
        return null;
    }

    /// <summary>
    /// Lazily yields *.bat, *.ps1 and *.cfg files in the root (so serverDZ.cfg is included), then
    /// *.ps1 files in server_manager. A pattern that fails to enumerate is skipped without stopping
    /// the rest.
    /// </summary>
    private static IEnumerable<string> EnumerateLaunchFiles(string serverRoot)
    {
        if (!Directory.Exists(serverRoot)) yield break;

        // Batch, script and cfg files in the server root.
        foreach (var pattern in new[] { "*.bat", "*.ps1", "*.cfg" })
        {
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(serverRoot, pattern, SearchOption.TopDirectoryOnly); }
            catch { continue; }
            foreach (var f in files) yield return f;
        }

        var managerDir = Path.Combine(serverRoot, "server_manager");
        if (!Directory.Exists(managerDir)) yield break;

        IEnumerable<string> scripts;
        try { scripts = Directory.EnumerateFiles(managerDir, "*.ps1", SearchOption.TopDirectoryOnly); }
        catch { yield break; }

        foreach (var f in scripts) yield return f;
    }

    /// <summary>
    /// Returns the first publishedid value in meta.cpp, or 0 when there is no meta.cpp, no match, a
    /// read error or a number too large for ulong.
    /// </summary>
    private static ulong ReadPublishedId(string modFolder)
    {
        var meta = FindMeta(modFolder);
        if (meta == null) return 0;
        try
        {
            var m = Regex.Match(File.ReadAllText(meta), @"publishedid\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            return m.Success && ulong.TryParse(m.Groups[1].Value, out var id) ? id : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns the first name = "..." value in meta.cpp, trimmed, or null when none is found or
    /// reading fails.
    /// </summary>
    internal static string? ReadMetaName(string modFolder)
    {
        var meta = FindMeta(modFolder);
        if (meta == null) return null;
        try
        {
            var m = Regex.Match(File.ReadAllText(meta), @"name\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>Name a new workshop copy after its meta.cpp display name (e.g. @PumpkinCarvingKit), not the numeric id.</summary>
    private static string FolderNameForWorkshop(string workshopModDir, ulong id, string serverRoot)
    {
        // Falls back to the numeric id when the meta name is missing or sanitizes to nothing.
        var name = SanitizeModFolderName(ReadMetaName(workshopModDir));
        if (string.IsNullOrWhiteSpace(name)) name = id.ToString();
        var first = "@" + name;
        if (!Directory.Exists(Path.Combine(serverRoot, first))) return first;
        // If "@Name" already exists the id is appended, so a second "@Foo" becomes "@Foo_123".
        return "@" + name + "_" + id;
    }

    private static string SanitizeModFolderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray())
            .Trim()
            .TrimEnd('.')
            .Trim();
        if (cleaned.StartsWith('@')) cleaned = cleaned[1..].Trim();
        if (cleaned.Length > 80) cleaned = cleaned[..80].Trim();
        return cleaned is "." or ".." ? "" : cleaned;
    }

    private static string? FindMeta(string modFolder)
    {
        var root = Path.Combine(modFolder, "meta.cpp");
        if (File.Exists(root)) return root;
        // With no meta.cpp at the top, the first one found anywhere below is used; errors give
        // null.
        try { return Directory.EnumerateFiles(modFolder, "meta.cpp", SearchOption.AllDirectories).FirstOrDefault(); }
        catch { return null; }
    }

    /// <summary>
    /// Merges source into dest, overwriting same-named files; files that exist only in dest are
    /// left in place.
    /// </summary>
    private static void CopyOver(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
        foreach (var sub in Directory.EnumerateDirectories(source))
        {
            var di = new DirectoryInfo(sub);
            // Linked subfolders in the source are skipped entirely, so their contents are not
            // copied.
            if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue; // junction, do not recurse
            CopyOver(sub, Path.Combine(dest, Path.GetFileName(sub)));
        }
    }

    /// <summary>
    /// Adds one server-side entry unless the path is missing, lacks a leading '@', is already a
    /// client entry, or is already recorded. The key is the full path, compared ignoring case.
    /// </summary>
    private static void TryAddServerMod(
        string path,
        string argHint,
        ref string rootFull,
        List<ServerFolderMod> list,
        Dictionary<string, ServerFolderMod> serverSideByPath)
    {
        try { path = Path.GetFullPath(path); }
        catch { return; }
        if (!Directory.Exists(path)) return;
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrEmpty(name) || !name.StartsWith('@')) return;

        var fullPath = path;
        if (list.Any(m => m.Path.Equals(fullPath, StringComparison.OrdinalIgnoreCase) && m.Kind != ServerModKind.ServerSide))
            return;

        var key = path;
        if (serverSideByPath.ContainsKey(key)) return;

        var arg = argHint;
        if (string.IsNullOrWhiteSpace(arg))
        {
            var rel = Path.GetRelativePath(rootFull, path);
            // With no hint, the argument is the path relative to the root, or the full path when
            // it lies outside, for example "..\other\@X" becomes the absolute path.
            arg = rel.StartsWith("..", StringComparison.Ordinal) ? path : rel;
        }

        var mod = ReadOne(path, name, ServerModKind.ServerSide, clientSlot: false);
        mod.ServerModArg = arg.Replace('/', '\\');
        serverSideByPath[key] = mod;
    }
}
