/*
 * Waits for a local DayZ server to finish starting by watching both its process and the text added
 * to its log files. WaitIdleModeAsync first gathers candidate profile folders from fixed folder
 * names and launch scripts, then records each log's current length. On every poll it rereads
 * everything past those lengths. The IdleMode line ends the wait successfully. The process going
 * away, or fatal Mission-script markers while no process was ever seen, end it with
 * LocalServerStartFailedException. The offsets dictionary is the state shared by the snapshot, the
 * refresh and both scan methods.
 */
using System.Text.RegularExpressions;

namespace DayZHygiene.Core;

/// <summary>
/// Wrapper-independent readiness probe. Polls the game process and watches its script log(s)
/// for the engine's own "IdleMode" phase transition.
/// </summary>
public static class LocalServerReady
{
    /// <summary>
    /// Captures the value in a batch line like set "PROFILES=C:\srv\prof", stopping at the closing
    /// quote so paths with spaces survive.
    /// </summary>
    private static readonly Regex ProfilesSet = new(@"set\s+""PROFILES=([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures an unquoted -profiles= value up to the next space or quote; -profiles="x" does not
    /// match because a quote directly follows the equals sign.
    /// </summary>
    private static readonly Regex ProfilesArg = new(@"-profiles=([^\s""]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches call at the start of any line (Multiline) and captures the target script, either
    /// quoted with spaces or as one unbroken token.
    /// </summary>
    private static readonly Regex CallBat = new(@"^\s*call\s+(""[^""]+""|[^\s]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Text that makes TryReadFatalStartError report a failed start, matched without regard to case
    /// anywhere in new log text.
    /// </summary>
    private static readonly string[] FatalLogMarkers =
    {
        "Can't compile \"Mission\" script module",
        "Mission script has no main function, player connect will stay disabled"
    };

    /// <summary>
    /// Returns once IdleMode appears and throws OperationCanceledException on cancellation. Throws
    /// LocalServerStartFailedException when the start is judged failed. onStatus gets a short
    /// progress string at the start and at each outcome.
    /// </summary>
    public static async Task WaitIdleModeAsync(
        string serverRoot,
        Action<string>? onStatus = null,
        CancellationToken ct = default)
    {
        var roots = ProfileRoots(serverRoot).ToList();
        // Each log's length is captured before waiting so lines left from earlier runs cannot
        // count as IdleMode or as a fatal error. These offsets never move forward (a rewritten log's
        // goes back to 0), so every tick rereads everything written since this snapshot.
        var offsets = SnapshotLogOffsets(roots);
        onStatus?.Invoke("Waiting for server IdleMode…");

        // sawProcess stays true once the process was seen, and goneTicks counts consecutive polls
        // without it, so a single missed check does not end the wait.
        var sawProcess = false;
        var goneTicks = 0;
        var fatalSeen = false;
        var fatalTicks = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Logs created after the snapshot, such as a fresh .RPT, join at offset 0, so their
            // whole content is scanned.
            RefreshOffsets(roots, offsets);

            // IdleMode is checked before failure, so a log showing both still counts as ready.
            if (NewIdleModeSeen(offsets))
            {
                onStatus?.Invoke("Server IdleMode — ready");
                return;
            }

            // Once set, fatalSeen is never cleared. It only changes the exit message or, when no
            // process was ever seen, drives the three-tick countdown.
            if (TryReadFatalStartError(offsets, out _))
                fatalSeen = true;

            if (ProcessLock.IsDayZServerRunning(null))
            {
                sawProcess = true;
                goneTicks = 0;
                if (fatalSeen)
                    fatalTicks++;
            }
            else if (sawProcess)
            {
                goneTicks++;
                // Two consecutive missing polls are needed: running, missing, missing throws on
                // the second missing tick.
                if (goneTicks >= 2)
                {
                    onStatus?.Invoke("Server exited");
                    throw new LocalServerStartFailedException(
                        fatalSeen
                            ? "DayZ Server failed Mission scripts and exited (start aborted)."
                            : "DayZ Server exited before IdleMode (start aborted or crashed).");
                }
            }
            else if (fatalSeen)
            {
                // Covers a server that logs a Mission failure while its process is never detected:
                // three polls with the marker and no process, then fail.
                fatalTicks++;
                if (fatalTicks >= 3)
                {
                    onStatus?.Invoke("Server start failed");
                    throw new LocalServerStartFailedException(
                        "DayZ Server failed to compile Mission scripts (start aborted).");
                }
            }

            // Cancellation during the delay also throws OperationCanceledException.
            await Task.Delay(JoinWhenUpWaiter.PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns existing, absolute, de-duplicated folders in discovery order: profiles, then logs or
    /// else the server folder, then folders named by launch scripts and by the scripts they call.
    /// </summary>
    public static IEnumerable<string> ProfileRoots(string serverRoot)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        void Add(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // Quotes and whitespace are stripped, %VAR% is expanded, and the result is made
                // absolute against the server folder. Only existing folders are kept, de-duplicated
                // without regard to case. Invalid paths are ignored.
                var full = Path.GetFullPath(Path.Combine(serverRoot, Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))));
                // seen.Add returns false for a duplicate, so the first spelling found is kept.
                if (Directory.Exists(full) && seen.Add(full)) list.Add(full);
            }
            catch { }
        }

        Add(Path.Combine(serverRoot, "profiles"));
        Add(Path.Combine(serverRoot, "logs"));
        // Without a logs folder, ServerLaunch's start script sets -profiles to the server folder.
        if (!Directory.Exists(Path.Combine(serverRoot, "logs"))) Add(serverRoot);

        foreach (var script in EnumerateLaunchScripts(serverRoot))
        {
            string text;
            // An unreadable script is skipped rather than ending the search.
            try { text = File.ReadAllText(script); }
            catch { continue; }

            foreach (Match m in ProfilesSet.Matches(text)) Add(m.Groups[1].Value);
            foreach (Match m in ProfilesArg.Matches(text)) Add(m.Groups[1].Value);

            // Only one level of call is followed; call lines inside a called script are not read.
            foreach (Match call in CallBat.Matches(text))
            {
                var target = call.Groups[1].Value.Trim().Trim('"');
                // Relative targets resolve against the calling script's folder: call sub\run2.bat
                // in C:\srv\start.bat reads C:\srv\sub\run2.bat.
                if (!Path.IsPathRooted(target))
                    target = Path.Combine(Path.GetDirectoryName(script) ?? serverRoot, target);
                if (!File.Exists(target)) continue;
                string sub;
                try { sub = File.ReadAllText(target); }
                catch { continue; }
                foreach (Match m in ProfilesSet.Matches(sub)) Add(m.Groups[1].Value);
                foreach (Match m in ProfilesArg.Matches(sub)) Add(m.Groups[1].Value);
            }
        }

        return list;
    }

    /// <summary>
    /// Yields only those of four fixed batch names that exist directly in the server folder, in the
    /// listed order.
    /// </summary>
    private static IEnumerable<string> EnumerateLaunchScripts(string serverRoot)
    {
        string[] names =
        {
            "start.bat",
            "StartServer.bat",
            "run.bat",
            "start-server.bat"
        };
        foreach (var name in names)
        {
            var p = Path.Combine(serverRoot, name);
            if (File.Exists(p)) yield return p;
        }
    }

    /// <summary>
    /// A file whose length cannot be read is left out here, so RefreshOffsets later adds it at 0
    /// and its existing content is scanned.
    /// </summary>
    private static Dictionary<string, long> SnapshotLogOffsets(IReadOnlyList<string> profileRoots)
    {
        var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in EnumerateLogFiles(profileRoots))
        {
            try { map[file] = new FileInfo(file).Length; }
            catch { }
        }
        return map;
    }

    private static void RefreshOffsets(IReadOnlyList<string> profileRoots, Dictionary<string, long> offsets)
    {
        foreach (var file in EnumerateLogFiles(profileRoots))
        {
            if (!offsets.ContainsKey(file))
                offsets[file] = 0;
        }
    }

    private static IEnumerable<string> EnumerateLogFiles(IReadOnlyList<string> profileRoots)
    {
        foreach (var root in profileRoots)
        {
            IEnumerable<string> files;
            // The search is recursive, and a root that cannot be enumerated is skipped.
            try { files = Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories); }
            catch { continue; }
            foreach (var f in files)
            {
                var ext = Path.GetExtension(f);
                // Only .RPT, .log and .adm files, in any case, count as logs.
                if (!ext.Equals(".RPT", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".log", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".adm", StringComparison.OrdinalIgnoreCase)) continue;
                yield return f;
            }
        }
    }

    private static bool NewIdleModeSeen(Dictionary<string, long> offsets)
    {
        // ToList copies the entries, so an offset can be reset to 0 inside the loop without
        // breaking enumeration.
        foreach (var (file, start) in offsets.ToList())
        {
            try
            {
                // FileShare.ReadWrite lets the file open while the server still holds it for
                // writing.
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // A file that shrank below its offset was rewritten: all of it is new.
                var from = fs.Length < start ? offsets[file] = 0 : start;
                // Skipped when nothing is new.
                if (fs.Length <= from) continue;
                fs.Seek(from, SeekOrigin.Begin);
                using var sr = new StreamReader(fs);
                // Each call rereads from the stored offset, so text already scanned is read again
                // on every tick.
                var tail = sr.ReadToEnd();
                if (tail.Contains("[IdleMode] Entering IN", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Reports the first marker found, with message holding the trimmed log line that contains it.
    /// It does not reset shrunk files itself, but it runs after NewIdleModeSeen on each tick, which
    /// has already reset their offsets to 0.
    /// </summary>
    private static bool TryReadFatalStartError(Dictionary<string, long> offsets, out string message)
    {
        foreach (var (file, start) in offsets.ToList())
        {
            try
            {
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs.Length <= start) continue;
                fs.Seek(start, SeekOrigin.Begin);
                using var sr = new StreamReader(fs);
                var tail = sr.ReadToEnd();
                foreach (var marker in FatalLogMarkers)
                {
                    var i = tail.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                    if (i < 0) continue;
                    // A marker at index 500 with the previous newline at 450 gives lineStart 451.
                    // With no later newline, the slice ends at most 160 characters past the
                    // marker.
                    var lineStart = tail.LastIndexOf('\n', i);
                    lineStart = lineStart < 0 ? 0 : lineStart + 1;
                    var lineEnd = tail.IndexOf('\n', i);
                    if (lineEnd < 0) lineEnd = Math.Min(tail.Length, i + 160);
                    var line = tail.Substring(lineStart, lineEnd - lineStart).Trim();
                    // Lines over 180 characters become 177 characters plus an ellipsis.
                    if (line.Length > 180) line = line[..177] + "…";
                    message = "DayZ Server failed to start:\n" + line;
                    return true;
                }
            }
            catch { }
        }
        // The message is empty when no log has a marker past its offset. Unreadable files are
        // skipped.
        message = "";
        return false;
    }
}
