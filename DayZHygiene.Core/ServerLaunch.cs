/*
 * Generates a batch file in the DayZ server folder that runs the server executable with config,
 * mod, BattlEye, profile and port arguments, and returns or starts a cmd.exe process that runs it.
 * Mod folders from ServerFolderMods.Read are ordered by ModFolderOrder and then split by
 * SplitForLaunch into client mods for -mod and server-only mods for -serverMod. ClientModPaths and
 * ServerOnlyNames return the two halves of that split, and ReadStartCmdClientMods parses the
 * client list back out of the generated file. RewriteStartCmd regenerates the file without
 * starting anything.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
namespace DayZHygiene.Core;

/// <summary>Build the DayZ dedicated server launch through a generated batch file.</summary>
public static class ServerLaunch
{
    private const ulong CommunityFrameworkId = 1559212036;
    private const string HygieneStartCmd = ".hygiene-start.cmd";
    /// <summary>
    /// Checked in this order, and the first path that exists is returned.
    /// </summary>
    private static readonly string[] StartScripts =
    [
        "start.bat",
        "StartServer.bat",
        "start-server.bat",
        "run.bat",
        Path.Combine("LocalServer", "start-server.bat"),
        Path.Combine("LocalServer", "start.bat")
    ];

    public static string? FindExecutable(string serverRoot)
    {
        // The x64 binary is preferred when both exist, and null means neither exists.
        foreach (var name in new[] { "DayZServer_x64.exe", "DayZServer.exe" })
        {
            var p = Path.Combine(serverRoot, name);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    public static string? FindStartScript(string serverRoot)
    {
        foreach (var name in StartScripts)
        {
            var p = Path.Combine(serverRoot, name);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    public static ProcessStartInfo CreateStartInfo(string serverRoot, int port, IReadOnlyList<ulong> modOrder)
    {
        var exe = FindExecutable(serverRoot)
                  ?? throw new FileNotFoundException("DayZServer_x64.exe is not in this folder.", serverRoot);

        var args = new List<string>();
        var cfg = Path.Combine(serverRoot, "serverDZ.cfg");
        // The config argument is added only when serverDZ.cfg exists, so the server otherwise
        // falls back to its own default.
        if (File.Exists(cfg)) args.Add($"-config={cfg}");

        SplitForLaunch(serverRoot, modOrder, out var clientMods, out var serverMods);
        if (clientMods.Count > 0)
            args.Add($"-mod={string.Join(";", clientMods)}");
        if (serverMods.Count > 0)
            args.Add($"-serverMod={string.Join(";", serverMods)}");

        var be = Path.Combine(serverRoot, "battleye");
        if (Directory.Exists(be)) args.Add($"-bepath={be}");

        // Profiles and logs go to the logs subfolder when it exists, otherwise to the server root
        // itself.
        var profiles = Directory.Exists(Path.Combine(serverRoot, "logs"))
            ? Path.Combine(serverRoot, "logs")
            : serverRoot;
        args.Add($"-profiles={profiles}");
        args.Add($"-port={port}");
        args.Add("-freezecheck");
        args.Add("-adminlog");
        args.Add("-dologs");

        // The file is overwritten on every call, so it always matches the latest mod order and
        // port.
        var cmdPath = Path.Combine(serverRoot, HygieneStartCmd);
        var exeName = Path.GetFileName(exe);
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // The script is UTF-8, so paths and folder names outside ASCII reach the server as they are.
        sb.AppendLine("chcp 65001 >nul");
        // Switching to the script's own folder lets the bare executable name on the launch line
        // resolve inside the server root.
        sb.AppendLine("cd /d \"%~dp0\"");
        sb.AppendLine("echo.");
        sb.AppendLine("echo Leave this window open until the server finishes loading.");
        sb.AppendLine("echo Close it to stop the server.");
        sb.AppendLine("echo.");
        // The executable name is always quoted, and each argument goes through QuoteBatArg.
        sb.Append('"').Append(exeName).Append('"');
        foreach (var arg in args)
            sb.Append(' ').Append(QuoteBatArg(arg));
        sb.AppendLine();
        sb.AppendLine("echo.");
        sb.AppendLine("echo Server exited. Code=%ERRORLEVEL%");
        sb.AppendLine("pause");
        // UTF8Encoding(false) writes no byte order mark, which would otherwise sit in front of
        // "@echo off" on the first line.
        File.WriteAllText(cmdPath, sb.ToString(), new UTF8Encoding(false));

        // cmd /c runs the script in a visible console, and the script's final pause keeps that
        // window open after the server exits.
        return new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{cmdPath}\"",
            WorkingDirectory = serverRoot,
            UseShellExecute = false,
            CreateNoWindow = false,
            WindowStyle = ProcessWindowStyle.Normal
        };
    }

    public static Process? Start(string serverRoot, int port, IReadOnlyList<ulong> modOrder)
        => Process.Start(CreateStartInfo(serverRoot, port, modOrder));

    /// <summary>
    /// Empty gives "", a value with no space or batch metacharacter is kept as is, and anything
    /// else is wrapped in quotes with inner quotes doubled, so "-profiles=C:\My Server" becomes
    /// "\"-profiles=C:\My Server\"".
    /// </summary>
    private static string QuoteBatArg(string value)
    {
        if (string.IsNullOrEmpty(value)) return "\"\"";
        if (value.IndexOfAny([' ', '"', '&', '^', '%', '!', '<', '>', '|']) < 0)
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Client-side folders only (for loader symlinks and sync). Empty when the launch is
    /// server-only.
    /// </summary>
    public static List<string> ClientModPaths(string serverRoot, IReadOnlyList<ulong> modOrder)
    {
        SplitForLaunch(serverRoot, modOrder, out var clientMods, out _);
        return clientMods.Select(name => Path.Combine(serverRoot, name)).ToList();
    }

    public static List<string> ServerOnlyNames(string serverRoot, IReadOnlyList<ulong> modOrder)
    {
        SplitForLaunch(serverRoot, modOrder, out _, out var serverOnly);
        return serverOnly;
    }

    /// <summary>
    /// Partition server folders:
    /// • Workshop and no-publishedfileid folders, and any folder with a .bisign → -mod
    /// • Everything else in the folder order → -serverMod
    /// • Server-side entries → -serverMod (their ServerModArg, or the folder name)
    /// </summary>
    public static void SplitForLaunch(string serverRoot, IReadOnlyList<ulong> modOrder, out List<string> clientMods, out List<string> serverOnly)
    {
        clientMods = [];
        serverOnly = [];
        var folders = ServerFolderMods.Read(serverRoot);
        // Server-side entries are left out of ordering and appended after the folder loop.
        var dirMods = folders.Where(m => m.Kind != ServerModKind.ServerSide).ToList();

        // Folder names are matched case-insensitively, and when two entries share a name the first
        // one wins.
        var byFolder = dirMods
            .GroupBy(m => m.FolderName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var name in ModFolderOrder(dirMods, modOrder))
        {
            if (!byFolder.TryGetValue(name, out var mod)) continue;
            // A WorkshopCopy is always a client mod, and so is a LocalBuild with PublishedId 0.
            // Any other folder is a client mod only if a .bisign is found, so an unsigned
            // LocalBuild with id 42 goes to -serverMod.
            if (mod.Kind is ServerModKind.WorkshopCopy || mod is { Kind: ServerModKind.LocalBuild, PublishedId: 0 }
                || HasClientSignature(mod))
                clientMods.Add(name);
            else
                serverOnly.Add(name);
        }

        // Each entry contributes its ServerModArg, or its folder name when that is blank, and is
        // skipped if the same name (ignoring case) is already in the server-only list.
        foreach (var mod in folders.Where(m => m.Kind == ServerModKind.ServerSide))
        {
            var arg = string.IsNullOrWhiteSpace(mod.ServerModArg) ? mod.FolderName : mod.ServerModArg;
            if (!serverOnly.Contains(arg, StringComparer.OrdinalIgnoreCase))
                serverOnly.Add(arg);
        }
    }

    /// <summary>
    /// Real signature folders: .bisign on the junction or under its Workshop target. Junctions to
    /// stripped stubs are ReparsePoint dirs with no own .bisign and no enumerable target signs.
    /// </summary>
    public static bool HasClientSignature(ServerFolderMod mod)
        => HasClientSignature(mod.Path) || (!string.IsNullOrWhiteSpace(mod.LinkTarget)
           && HasClientSignature(mod.LinkTarget));

    public static bool HasClientSignature(string modFolder)
    {
        // The first pass searches the folder tree itself, and errors such as access denied are
        // swallowed so that the link check still runs.
        try
        {
            if (Directory.EnumerateFiles(modFolder, "*.bisign", SearchOption.AllDirectories).Any())
                return true;
        }
        catch { /* unreadable */ }

        try
        {
            var info = new DirectoryInfo(modFolder);
            // A plain folder with no .bisign found by the first pass counts as unsigned.
            if (!info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;

            var target = info.LinkTarget;
            // When LinkTarget is blank, ResolveLinkTarget(true) follows the chain of links to the
            // final target.
            if (string.IsNullOrWhiteSpace(target))
                target = info.ResolveLinkTarget(true)?.FullName;
            if (string.IsNullOrWhiteSpace(target) || !Directory.Exists(target)) return false;

            return Directory.EnumerateFiles(target, "*.bisign", SearchOption.AllDirectories).Any();
        }
        catch
        {
            // Any failure while inspecting or following the link counts as unsigned.
            return false;
        }
    }

    /// <summary>
    /// @CF first, then workshop UGC in modOrder, then local (publishedfileid=0) alphabetically.
    /// </summary>
    public static List<string> ModFolderOrder(string serverRoot, IReadOnlyList<ulong> modOrder)
        => ModFolderOrder(
            ServerFolderMods.Read(serverRoot).Where(m => m.Kind != ServerModKind.ServerSide).ToList(),
            modOrder);

    public static List<string> ModFolderOrder(IReadOnlyList<ServerFolderMod> mods, IReadOnlyList<ulong> modOrder)
    {
        // The used set keeps each folder at most once, for example when @CF also appears in
        // modOrder.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();

        void Take(ServerFolderMod mod)
        {
            if (used.Add(mod.FolderName)) names.Add(mod.FolderName);
        }

        // A framework folder, recognised by its published id or by the name @CF, always comes
        // first.
        foreach (var mod in mods.Where(IsFramework)) Take(mod);

        // With a non-empty modOrder, a folder with a nonzero id that is not in the list is left
        // out. For @CF, @A(111), @B(222) and @Local(0) with order [222], the result is @CF, @B,
        // @Local. With an empty order it is @CF, @A, @B, @Local.
        if (modOrder != null && modOrder.Count > 0)
        {
            foreach (var id in modOrder)
            {
                // Only the first folder with a given id is taken, so a second copy of that id is
                // dropped.
                var mod = mods.FirstOrDefault(m => m.PublishedId == id);
                if (mod != null) Take(mod);
            }
            foreach (var mod in mods.Where(m => m.PublishedId == 0).OrderBy(m => m.FolderName, StringComparer.OrdinalIgnoreCase))
                Take(mod);
            return names;
        }

        foreach (var mod in mods.OrderBy(m => m.FolderName, StringComparer.OrdinalIgnoreCase)) Take(mod);
        return names;
    }

    public static void RewriteStartCmd(string serverRoot, int port, IReadOnlyList<ulong> modOrder)
    {
        // This returns silently on a missing folder or executable, whereas CreateStartInfo throws.
        if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot)) return;
        if (FindExecutable(serverRoot) == null) return;
        // CreateStartInfo writes the .hygiene-start.cmd batch file.
        CreateStartInfo(serverRoot, port, modOrder);
    }

    /// <summary>Client mod list from .hygiene-start.cmd.</summary>
    public static HashSet<string> ReadStartCmdClientMods(string serverRoot)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(serverRoot)) return set;
        var path = Path.Combine(serverRoot, HygieneStartCmd);
        if (!File.Exists(path)) return set;

        // Read or parse errors are swallowed, so the caller gets whatever was collected, which may
        // be an empty set.
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                // Only "-mod=" matches. "-serverMod=" has an "r" before "Mod=", so server-only
                // mods are never read back. A quoted argument is read up to its closing quote
                // (folder names may hold spaces); an unquoted one stops at the first space.
                var m = Regex.Match(line, @"""-mod=([^""]+)|-mod=([^\s""]+)", RegexOptions.IgnoreCase);
                // Only the first -mod= match on each line is read.
                if (!m.Success) continue;
                // Only one of the two groups matches, so concatenating them yields that list.
                // "@CF;@My Mod" becomes "@CF" and "@My Mod" after trimming.
                foreach (var name in (m.Groups[1].Value + m.Groups[2].Value).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // The leading @ is removed, so entries like "CF" do not match folder names
                    // that keep their @.
                    if (name.Length > 0) set.Add(name.TrimStart('@'));
                }
            }
        }
        catch
        {
            // ignore
        }

        return set;
    }

    /// <summary>
    /// A folder counts as the framework if either its published id or its folder name matches,
    /// ignoring case.
    /// </summary>
    private static bool IsFramework(ServerFolderMod mod)
        => mod.PublishedId == CommunityFrameworkId
           || mod.FolderName.Equals("@CF", StringComparison.OrdinalIgnoreCase);
}
