namespace DayZHygiene.Core;

/// <summary>
/// Detects that the local DayZ client loaded the world after Play by watching the client <c>script_*.log</c> under
/// the local DayZ profile folder.
/// </summary>
public static class DayZClientJoinWatch
{
    public static string ProfilesDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ");

    /// <summary>Newest client script_*.log path, or null if none exist yet.</summary>
    public static string? FindLatestScriptLog()
    {
        var dir = ProfilesDirectory();
        if (!Directory.Exists(dir))
        {
            return null;
        }

        try
        {
            // Newest by last write time. Any I/O or permission error is treated the same as
            // finding no log.
            return new DirectoryInfo(dir)
                .EnumerateFiles("script_*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => f.FullName)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The byte length is captured before Play, so only text appended afterwards is scanned; a
    /// missing or unreadable log gives 0.
    /// </summary>
    public static long CaptureScriptLogWatermark(out string? logPath)
    {
        logPath = FindLatestScriptLog();
        if (logPath is null)
        {
            return 0;
        }

        try
        {
            return new FileInfo(logPath).Length;
        }
        catch
        {
            return 0;
        }
    }

    private static readonly string[] ReadyMarkers =
    {
        "[MissionGameplay] OnMissionStart - Client",
        "[MissionGameplay] OnInit - Client",
    };

    /// <summary>
    /// True when a world-loaded marker appears in the newest script log.
    /// If <paramref name="watermarkPath"/> matches the newest log, reads from the captured offset; if the log rolled
    /// to a new file, scans that file from the start.
    /// </summary>
    public static bool HasJoinedWorld(string? watermarkPath, long watermark)
    {
        var path = FindLatestScriptLog();
        if (path is null)
        {
            return false;
        }

        var start = 0L;
        if (watermarkPath is not null && string.Equals(path, watermarkPath, StringComparison.OrdinalIgnoreCase))
        {
            // The offset is reused only when it refers to the same file. A new log file is scanned
            // from the beginning.
            start = Math.Max(0L, watermark);
        }

        try
        {
            // Shared read, write and delete access lets the file be read while the running client
            // still has it open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // If the file shrank below the watermark it was truncated or replaced, so the scan
            // restarts from the beginning.
            if (start > fs.Length)
            {
                start = 0;
            }

            fs.Seek(start, SeekOrigin.Begin);
            // The seek may land mid-line, which can only lose a partial first line. Markers are
            // matched without regard to case.
            using var reader = new StreamReader(fs);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                foreach (var m in ReadyMarkers)
                {
                    if (line.Contains(m, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }
}
