using System.Diagnostics;

namespace DayZHygiene.Core;

/// <summary>Outcome of a Windows Defender command-line scan.</summary>
public sealed class DefenderScanResult
{
    /// <summary>False when Defender could not be started or did not finish a scan.</summary>
    public bool Ran { get; init; }
    public bool ThreatsFound { get; init; }
    public int ExitCode { get; init; }
    public string Message { get; init; } = "";
    /// <summary>The last lines Defender printed, for the details under the message.</summary>
    public string? LogTail { get; init; }
}

/// <summary>
/// Runs Windows Defender's command-line scanner (MpCmdRun.exe) on Workshop folders. Exit code 0
/// means no threats and 2 means threats were found; any other code is a scan that did not complete.
/// </summary>
public static class WorkshopDefenderScan
{
    private const int ExitThreats = 2;
    private const int LogTailLines = 12;

    /// <summary>Scan one folder (the whole Workshop root), letting Defender act on what it finds.</summary>
    public static Task<DefenderScanResult> ScanFolderAsync(string folder) =>
        ScanFoldersAsync(new[] { folder }, CancellationToken.None, disableRemediation: false);

    /// <summary>
    /// Scan the folders of the given Workshop ids under <paramref name="workshopContent"/>, one
    /// Defender run per folder. With <paramref name="disableRemediation"/> Defender only reports,
    /// so the caller decides what to delete.
    /// </summary>
    public static Task<DefenderScanResult> ScanModFoldersAsync(
        string workshopContent, IEnumerable<ulong> ids, CancellationToken ct, bool disableRemediation)
    {
        var folders = ids.Distinct()
            .Select(id => Path.Combine(workshopContent, id.ToString()))
            .Where(Directory.Exists)
            .ToList();
        return ScanFoldersAsync(folders, ct, disableRemediation);
    }

    private static async Task<DefenderScanResult> ScanFoldersAsync(
        IReadOnlyList<string> folders, CancellationToken ct, bool disableRemediation)
    {
        if (!OperatingSystem.IsWindows())
            return NotRun("Windows Defender runs only on Windows; the scan did not run.");

        var exe = FindMpCmdRun();
        if (exe == null)
            return NotRun("Windows Defender's command-line scanner (MpCmdRun.exe) was not found; the scan did not run.");

        if (folders.Count == 0 || folders.Any(f => !Directory.Exists(f)))
            return NotRun("No folder to scan; the scan did not run.");

        var tail = new List<string>();
        bool threats = false;
        foreach (var folder in folders)
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "-Scan", "-ScanType", "3", "-File", folder })
                psi.ArgumentList.Add(a);
            if (disableRemediation)
                psi.ArgumentList.Add("-DisableRemediation");

            int code;
            try
            {
                using var p = Process.Start(psi)!;
                var outTask = p.StandardOutput.ReadToEndAsync(ct);
                var errTask = p.StandardError.ReadToEndAsync(ct);
                try
                {
                    await p.WaitForExitAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    try { p.Kill(entireProcessTree: true); } catch { /* already gone */ }
                    throw;
                }

                tail.AddRange(((await outTask.ConfigureAwait(false)) + "\n" + (await errTask.ConfigureAwait(false)))
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                code = p.ExitCode;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return NotRun("Windows Defender could not be started: " + ex.Message);
            }

            if (code == ExitThreats)
            {
                threats = true;
                continue;
            }

            if (code != 0)
                return new DefenderScanResult
                {
                    Ran = false,
                    ExitCode = code,
                    Message = $"Windows Defender did not complete the scan (exit {code}).\n{folder}",
                    LogTail = Tail(tail),
                };
        }

        return new DefenderScanResult
        {
            Ran = true,
            ThreatsFound = threats,
            ExitCode = threats ? ExitThreats : 0,
            Message = threats
                ? $"Windows Defender found threats in {FolderCount(folders.Count)}."
                : $"Windows Defender found no threats in {FolderCount(folders.Count)}.",
            LogTail = Tail(tail),
        };
    }

    private static string FolderCount(int n) => n == 1 ? "1 folder" : $"{n} folders";

    private static string? Tail(List<string> lines) =>
        lines.Count == 0 ? null : string.Join("\n", lines.Skip(Math.Max(0, lines.Count - LogTailLines)));

    private static DefenderScanResult NotRun(string message) => new() { Ran = false, Message = message };

    /// <summary>
    /// The newest platform copy under ProgramData wins (Defender updates itself there), then the
    /// copy under Program Files.
    /// </summary>
    private static string? FindMpCmdRun()
    {
        try
        {
            var platform = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows Defender", "Platform");
            if (Directory.Exists(platform))
            {
                var newest = Directory.EnumerateDirectories(platform)
                    .Select(d => Path.Combine(d, "MpCmdRun.exe"))
                    .Where(File.Exists)
                    .OrderByDescending(f => Version.TryParse(Path.GetFileName(Path.GetDirectoryName(f))!.Split('-')[0], out var v) ? v : new Version())
                    .FirstOrDefault();
                if (newest != null)
                    return newest;
            }

            var programFiles = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Windows Defender", "MpCmdRun.exe");
            return File.Exists(programFiles) ? programFiles : null;
        }
        catch
        {
            return null;
        }
    }
}
