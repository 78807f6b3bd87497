/*
 * Finds and stops DayZ client and server processes by process name, and records delete sessions in
 * log files. Client checks scan fixed name lists through Process.GetProcessesByName and dispose
 * each Process they look at. Server lookups can be limited to an install folder: TryGetProcessPath
 * reads each process's image path, through MainModule first and then a Win32 fallback, and the
 * folder is matched against a normalised root. HygieneLog writes timestamped log files under the
 * user's local application data folder. DeleteResult holds the outcome of a delete run.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DayZHygiene.Core;

/// <summary>
/// Init-only outcome of a delete run: whether it was aborted, a message, the three counts, the
/// errors collected and the path of its log file.
/// </summary>
public sealed class DeleteResult
{
    public bool Aborted { get; init; }
    public string Message { get; init; } = "";
    public int Unsubscribed { get; init; }
    public int Removed { get; init; }
    public int JunctionsRemoved { get; init; }
    public List<string> Errors { get; init; } = new();
    public string LogPath { get; init; }
}

public static class ProcessLock
{
    /// <summary>
    /// Broader than the client list: it also includes the server and launcher names, so any of them
    /// shows up in GetBlockingProcesses.
    /// </summary>
    private static readonly string[] BlockedProcessNames =
    {
        "DayZ_x64", "DayZDiag_x64", "DayZ",
        "DayZ_BE",
        "DayZServer", "DayZServer_x64",
        "DZSALauncher", "DayZLauncher"
    };

    /// <summary>DayZ game client / battleeye wrapper only — not Publisher or the game panel.</summary>
    private static readonly string[] DayZClientProcessNames =
    {
        "DayZ_x64", "DayZDiag_x64", "DayZ", "DayZ_BE"
    };

    /// <summary>
    /// These Win32 imports are used only by TryGetProcessPath when MainModule cannot give a path.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process, int flags, StringBuilder exeName, ref int size);

    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION, the narrow access right that QueryFullProcessImageName
    /// needs.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>Distinct list of blocking processes currently alive, e.g. "DayZ_x64 (pid 1234)".</summary>
    public static List<string> GetBlockingProcesses()
    {
        var hits = new List<string>();
        foreach (string name in BlockedProcessNames)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    // Each entry reads like "DayZ_x64 (pid 1234)"; the Process is disposed once
                    // its name and id have been read.
                    hits.Add($"{p.ProcessName} (pid {p.Id})");
                    p.Dispose();
                }
            }
            catch { }
        }
        // Distinct guards the result against repeated entries.
        return hits.Distinct().ToList();
    }

    public static bool IsDayZClientRunning()
    {
        foreach (string name in DayZClientProcessNames)
        {
            try
            {
                var procs = Process.GetProcessesByName(name);
                bool any = procs.Length > 0;
                // All handles are disposed before the early return, so none leak when a match is
                // found.
                foreach (var p in procs) p.Dispose();
                if (any) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Uses the same root-matching rule as EnumerateDayZServerProcesses; the Process objects in
    /// that list are not disposed here.
    /// </summary>
    public static bool IsDayZServerRunning(string serverRoot = null) =>
        EnumerateDayZServerProcesses(serverRoot).Count > 0;

    /// <summary>
    /// DayZServer processes; when <paramref name="serverRoot"/> is given, only those
    /// started from that install folder or below it.
    /// </summary>
    public static List<Process> EnumerateDayZServerProcesses(string serverRoot = null)
    {
        string root = "";
        if (!string.IsNullOrWhiteSpace(serverRoot))
        {
            // The root is normalised to a full path with no trailing separator, for example
            // "C:\Servers\DayZ\" becomes "C:\Servers\DayZ". If GetFullPath throws, the trimmed raw
            // text is used instead.
            try { root = Path.GetFullPath(serverRoot).TrimEnd('\\', '/'); }
            catch { root = serverRoot.Trim().TrimEnd('\\', '/'); }
        }

        var found = new List<Process>();
        foreach (string name in new[] { "DayZServer_x64", "DayZServer" })
        {
            Process[] procs;
            try { procs = Process.GetProcessesByName(name); }
            catch { continue; }

            foreach (var p in procs)
            {
                bool keep = true;
                try
                {
                    if (root.Length == 0)
                    {
                        // No root given: every server process counts.
                        keep = true;
                    }
                    else
                    {
                        string exe = TryGetProcessPath(p);
                        // A server whose image path can't be read is left out and disposed.
                        if (string.IsNullOrWhiteSpace(exe))
                        {
                            p.Dispose();
                            continue;
                        }
                        string dir = Path.GetDirectoryName(Path.GetFullPath(exe)) ?? "";
                        // The separator is appended before StartsWith so that root C:\Servers\DayZ
                        // matches C:\Servers\DayZ and C:\Servers\DayZ\bin but not
                        // C:\Servers\DayZ2.
                        keep = dir.Equals(root, StringComparison.OrdinalIgnoreCase)
                               || dir.StartsWith(root + Path.DirectorySeparatorChar,
                                   StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch
                {
                    // Any failure while checking the path leaves the process out.
                    keep = false;
                }

                // Processes that are kept are returned undisposed, so the caller owns them and
                // must dispose them; all the others are disposed here.
                if (keep)
                    found.Add(p);
                else
                    p.Dispose();
            }
        }

        return found;
    }

    /// <summary>
    /// Stop server processes started from <paramref name="serverRoot"/>
    /// (dedicated server install path).
    /// </summary>
    public static int StopDayZServer(string serverRoot)
    {
        // Unlike EnumerateDayZServerProcesses, a blank root stops nothing and returns 0.
        if (string.IsNullOrWhiteSpace(serverRoot))
            return 0;

        string root;
        // A root that cannot be turned into a full path also returns 0 without touching any
        // process.
        try { root = Path.GetFullPath(serverRoot).TrimEnd('\\', '/'); }
        catch { return 0; }

        int stopped = 0;
        foreach (string name in new[] { "DayZServer_x64", "DayZServer" })
        {
            Process[] procs;
            try { procs = Process.GetProcessesByName(name); }
            catch { continue; }

            foreach (var p in procs)
            {
                try
                {
                    string exe = TryGetProcessPath(p);
                    // A process whose path is unreadable is skipped; the finally block still
                    // disposes it.
                    if (string.IsNullOrWhiteSpace(exe))
                        continue;
                    string dir = Path.GetDirectoryName(Path.GetFullPath(exe)) ?? "";
                    if (!dir.Equals(root, StringComparison.OrdinalIgnoreCase)
                        && !dir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The whole process tree is killed, and the count goes up only if Kill does
                    // not throw.
                    p.Kill(entireProcessTree: true);
                    stopped++;
                }
                catch
                {
                    // Access denied / exited.
                }
                finally
                {
                    p.Dispose();
                }
            }
        }

        return stopped;
    }

    /// <summary>
    /// Returns the process's executable path, or null when both lookups fail.
    /// </summary>
    private static string TryGetProcessPath(Process process)
    {
        // MainModule needs ReadProcessMemory (admin) and often fails; QueryFullProcessImageName works for same-user processes.
        try
        {
            string path = process.MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(path))
                return path;
        }
        catch { }

        IntPtr h = IntPtr.Zero;
        try
        {
            h = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
            if (h == IntPtr.Zero)
                return null;

            // The buffer holds up to 1024 characters; size goes in as the capacity and comes back
            // as the number of characters written.
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            if (!QueryFullProcessImageName(h, 0, sb, ref size) || size <= 0)
                return null;

            return sb.ToString();
        }
        catch
        {
            return null;
        }
        finally
        {
            // The handle is closed on every path once OpenProcess has returned one, including the
            // failure returns above.
            if (h != IntPtr.Zero)
                CloseHandle(h);
        }
    }

    /// <summary>Game window / low-level process only (not EmptyGame, not Publisher).</summary>
    public static bool IsDayZGameProcessRunning()
    {
        // Same as the client list but without DayZ_BE.
        foreach (string name in new[] { "DayZ_x64", "DayZDiag_x64", "DayZ" })
        {
            try
            {
                var procs = Process.GetProcessesByName(name);
                bool any = procs.Length > 0;
                foreach (var p in procs) p.Dispose();
                if (any) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>True when DayZ_x64 has a top-level window (game is on screen, not EmptyGame).</summary>
    public static bool IsDayZGameWindowReady()
    {
        foreach (string name in new[] { "DayZ_x64", "DayZDiag_x64", "DayZ" })
        {
            try
            {
                var ready = false;
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // A zero handle means no main window yet, so the process is still loading.
                        // The rest are still looked at, so each one is disposed.
                        if (p.MainWindowHandle != IntPtr.Zero)
                            ready = true;
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
                // Each process of this name has been looked at and disposed before the result is
                // returned.
                if (ready) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>Terminate every known DayZ game client process. Returns number killed.</summary>
    public static int ClearDayZClientProcesses()
    {
        int n = 0;
        foreach (string name in DayZClientProcessNames)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    // n counts only the Kill calls that succeeded; a process that exits first or
                    // denies access is not counted.
                    try { p.Kill(entireProcessTree: true); n++; }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
        }
        return n;
    }
}

/// <summary>
/// Writes log files to %LocalAppData%\DayZHygiene\logs.
/// </summary>
public static class HygieneLog
{
    public static string LogDirectory()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZHygiene", "logs");
        // CreateDirectory does nothing when the folder already exists, so calling this every time
        // is harmless.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string WriteSession(string title, IEnumerable<string> lines)
    {
        // The name has one-second resolution, for example delete-20240101-120000.log.
        string path = Path.Combine(LogDirectory(),
            $"delete-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        var sb = new StringBuilder();
        sb.AppendLine(title);
        // The "O" round-trip format records the local time together with its UTC offset.
        sb.AppendLine(DateTime.Now.ToString("O"));
        sb.AppendLine(new string('-', 40));
        foreach (var line in lines)
            sb.AppendLine(line);
        File.WriteAllText(path, sb.ToString());
        return path;
    }
}
