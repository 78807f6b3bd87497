using System.Diagnostics;
using System.Text.Json;
using DayZHygiene.Core;
using static DayZHygiene.Tests.CoreTestEnv;

namespace DayZHygiene.Tests;

// Core's Workshop jobs run the real helper (SteamHostClient → DayZHygiene.SteamHost beside the
// tests) on the Steamworks stand-in. The helper inherits the catalogue through the environment,
// and Core asks for a running process named "steam": a copy of sleep under that name stands in.
[Collection(nameof(CoreProcessWide))]
public sealed class CoreSteamHostTests : IDisposable
{
    private readonly string _dir = NewDir("core-steamhost-");
    private readonly string _catalogue;
    private readonly string _content;
    /// <summary>
    /// Read at construction, before the constructor overwrites the variable, so Dispose can put
    /// back whatever the process had, including no value at all.
    /// </summary>
    private readonly string? _savedCatalogue = Environment.GetEnvironmentVariable("STEAMWORKS_CATALOGUE");
    private readonly Process _steam;

    public CoreSteamHostTests()
    {
        _catalogue = Path.Combine(_dir, "catalogue.json");
        _content = Path.Combine(_dir, "steamapps", "workshop", "content", "221100");
        Write(_dir, $"remote/{Cf}/meta.cpp", "name = \"CF\";");
        Write(_dir, $"remote/{Cf}/addons/cf.pbo", new string('x', 100));
        // This timestamp is the remote update time the download test expects back as
        // RemoteUpdatedUtc, and the relative path is the one _content points at.
        WriteCatalogue(_catalogue, "steamapps/workshop/content/221100", "2024-05-01T10:00:00Z");
        // The helper sees the catalogue only through the environment it inherits, so this is
        // process-wide state; that is why the class runs in the CoreProcessWide collection.
        Environment.SetEnvironmentVariable("STEAMWORKS_CATALOGUE", _catalogue);

        // Core refuses Workshop work unless a process named "steam" is running.
        _steam = StartNamed("steam");
    }

    public void Dispose()
    {
        _steam.Kill();
        _steam.WaitForExit();
        _steam.Dispose();
        // Restoring a null value removes the variable again.
        Environment.SetEnvironmentVariable("STEAMWORKS_CATALOGUE", _savedCatalogue);
        // Cleanup is best effort: a leftover temp folder must not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Download_InstallsThroughTheHelper_AndQueryReportsInstalledState()
    {
        // The id is passed twice but counted once, giving one subscription and one download.
        var result = await WorkshopDownloader.StartDownloadsAsync([Cf, Cf], workshopContentPath: _content);

        Assert.False(result.Aborted, result.Message);
        Assert.Equal((1, 1), (result.Subscribed, result.DownloadStarted));
        Assert.Empty(result.Errors);
        Assert.True(File.Exists(Path.Combine(_content, Cf.ToString(), "addons", "cf.pbo")));
        Assert.Contains("STEAM", File.ReadAllText(Path.Combine(LocalAppData, "DayZHygiene", "download-watch.log")));

        // Dabs is not in the catalogue, so it comes back Missing.
        var states = await WorkshopDownloader.QueryModSteamStateAsync([Cf, Dabs]);

        Assert.Equal(ModSteamFreshness.UpToDate, states[0].Freshness);
        Assert.True(states[0].IsInstalled);
        Assert.Equal("Community Framework", states[0].Title);
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), states[0].RemoteUpdatedUtc);
        Assert.Equal(ModSteamFreshness.Missing, states[1].Freshness);
        Assert.False(states[1].IsInstalled);
    }

    [Fact]
    public async Task Download_OfOnlyFailingIds_KeepsTheHelpersErrors()
    {
        // The helper exits 1 here but still reports ok:true with its error list.
        var host = await SteamHostClient.RunAsync("download", ["999"], 60_000);
        // Ok follows the helper's JSON reply, not its exit code.
        Assert.True(host.Ok);
        Assert.Equal(1, host.ExitCode);

        var result = await WorkshopDownloader.StartDownloadsAsync([999]);

        Assert.False(result.Aborted);
        Assert.Equal(0, result.DownloadStarted);
        Assert.Equal(["999: Workshop item not found"], result.Errors);
        Assert.Contains("999: Workshop item not found", result.Message);
    }

    [Fact]
    public async Task Verify_QueuesModsSteamHasNewer_AndRepairsThem()
    {
        await WorkshopDownloader.StartDownloadsAsync([Cf], workshopContentPath: _content);
        var current = await WorkshopDownloader.VerifyOrUpdateAsync([Cf], forceRepair: false, workshopContentPath: _content);
        Assert.Equal((1, 0, "All 1 mod(s) look current."), (current.AlreadyCurrent, current.Outdated, current.Message));

        // Moving the remote time past the installed copy makes Steam report a newer version.
        WriteCatalogue(_catalogue, "steamapps/workshop/content/221100", "2030-01-01T00:00:00Z");
        var verify = await WorkshopDownloader.VerifyOrUpdateAsync([Cf], forceRepair: false, workshopContentPath: _content);

        Assert.False(verify.Aborted, verify.Message);
        Assert.Equal((1, 0, 1), (verify.Outdated, verify.AlreadyCurrent, verify.DownloadStarted));
        Assert.Equal([Cf], verify.QueuedIds);
        Assert.Equal(ModSteamFreshness.UpToDate, (await WorkshopDownloader.QueryModSteamStateAsync([Cf]))[0].Freshness);
    }

    [Fact]
    public void DirectConnect_PassesModFoldersWithASpaceAsOneArgument()
    {
        // The launch stops the helper first, so it runs with the other process-wide tests.
        Write(_dir, "game/DayZ_x64.exe", "");
        var be = Write(_dir, "game/DayZ_BE.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
        File.SetUnixFileMode(be, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The space in "Steam Library" is the case under test.
        var mod = Path.Combine(_dir, "Steam Library", "5");
        Directory.CreateDirectory(mod);
        Assert.True(WorkshopDownloader.TryLaunchDirectConnect(Path.Combine(_dir, "game"), "1.2.3.4", 2302, out _, Path.GetDirectoryName(mod), [5]));
        // Waits up to 10 s (100 × 100 ms) for the file, then 200 ms more so the script can finish
        // writing every line.
        for (var i = 0; i < 100 && !File.Exists(be + ".args"); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        Assert.Equal(["-exe", "DayZ_x64.exe", "-mod=" + mod, "-connect=1.2.3.4", "-port=2302"], File.ReadAllLines(be + ".args"));
    }

    [Fact]
    public void GameFileVerify_MarksTheGameContentCorrupt()
    {
        Assert.Null(WorkshopDownloader.RequestDayZGameFileVerify());

        using var state = JsonDocument.Parse(File.ReadAllText(_catalogue + ".state.json"));
        Assert.True(state.RootElement.TryGetProperty("contentCorrupt", out var mark) && mark.ValueKind == JsonValueKind.Object);
    }

    [Fact]
    public async Task Delete_UnsubscribesRemovesTheFolderAndItsJunction_AndWritesALog()
    {
        await WorkshopDownloader.StartDownloadsAsync([Cf], workshopContentPath: _content);
        var folder = Path.Combine(_content, Cf.ToString());
        var junctions = Path.Combine(_dir, "junctions");
        Directory.CreateDirectory(junctions);
        // The link's target leaf is the id. (It points at a second copy: off Windows a link whose
        // target is already gone cannot be removed through DirectoryInfo.Delete.)
        Directory.CreateSymbolicLink(Path.Combine(junctions, "@CF"), Directory.CreateDirectory(Path.Combine(_dir, "mirror", Cf.ToString())).FullName);
        // This link's target leaf is not the id, so it must survive the delete.
        Directory.CreateSymbolicLink(Path.Combine(junctions, "@Other"), _dir);
        var progress = new List<DeleteProgress>();

        var result = await WorkshopDeleter.DeleteMarkedAsync(
            [new WorkshopModInfo { Id = Cf, Name = "CF", FolderPath = folder }],
            junctions, trySteamUnsub: true, DeleteDestination.Permanent, progress.Add, shutdownSteamWhenDone: false);

        Assert.False(result.Aborted, result.Message);
        Assert.Equal((1, 1, 1), (result.Unsubscribed, result.Removed, result.JunctionsRemoved));
        Assert.False(Directory.Exists(folder));
        Assert.Equal(["@Other"], Directory.GetFileSystemEntries(junctions).Select(Path.GetFileName));
        Assert.StartsWith(Path.Combine(LocalAppData, "DayZHygiene", "logs", "delete-"), result.LogPath);
        Assert.Contains("Unsub OK", File.ReadAllText(result.LogPath));
        Assert.Equal(["Steam", "Deleting permanently", "Done"], progress.Select(p => p.Phase).Distinct());
        Assert.Equal(1.0, progress[^1].Fraction);
    }

    [Fact]
    public async Task RunningLaunchers_BlockWorkshopWork_ButALocalServerMayStay()
    {
        using var launcher = StartNamed("DZSALauncher");
        var blocked = await WorkshopDownloader.StartDownloadsAsync([Cf]);
        Assert.True(blocked.Aborted);
        Assert.Contains($"DZSALauncher (pid {launcher.Id})", blocked.Message);
        launcher.Kill();
        launcher.WaitForExit();

        using var server = StartNamed("DayZServer");
        Assert.True(ProcessLock.IsDayZServerRunning());
        Assert.Contains($"DayZServer (pid {server.Id})", WorkshopDownloader.EnsureSteamReadyForWorkshop());
        Assert.Null(WorkshopDownloader.EnsureSteamReadyForWorkshop(allowDedicatedServer: true));
        server.Kill();
        server.WaitForExit();
    }

    // A long sleep under the given process name.
    private Process StartNamed(string name)
    {
        var exe = Path.Combine(_dir, name);
        // The copy's file name becomes the process name that Core looks for.
        File.Copy("/bin/sleep", exe, overwrite: true);
        // 600 s outlasts any test, so each caller kills the process itself.
        return Process.Start(exe, "600");
    }

    [Fact]
    public async Task HostRun_ThatHangs_IsKilledOnTimeout_AndOnCancel()
    {
        // A catalogue that is a FIFO with no writer blocks the helper while it reads it.
        var fifo = Path.Combine(_dir, "hang.json");
        // Waiting for mkfifo makes sure the FIFO exists before the helper opens it.
        Process.Start("mkfifo", fifo).WaitForExit();
        Environment.SetEnvironmentVariable("STEAMWORKS_CATALOGUE", fifo);

        var timedOut = await SteamHostClient.RunAsync("ready", null, 1500);

        Assert.False(timedOut.Ok);
        // A timeout yields exit code -1 and an empty JSON object as data.
        Assert.Equal((-1, "SteamHost ready timed out after 1500 ms.", "{}"), (timedOut.ExitCode, timedOut.Error, timedOut.DataJson));
        // This cancels after 500 ms, long before the 60 s timeout, so the exception comes from the
        // token.
        using var cts = new CancellationTokenSource(500);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SteamHostClient.RunAsync("ready", null, 60_000, cts.Token));
        // Other test runs on the machine may have helpers of their own; only ours must be gone
        // (given time to exit on a loaded machine: unkilled, it would block on the FIFO for good).
        for (var i = 0; i < 100 && Process.GetProcessesByName(SteamHostClient.HostProcessName).Any(p => ReadsCatalogue(p, fifo)); i++)
            await Task.Delay(100);
        Assert.DoesNotContain(Process.GetProcessesByName(SteamHostClient.HostProcessName), p => ReadsCatalogue(p, fifo));
    }

    private static bool ReadsCatalogue(Process p, string catalogue)
    {
        // /proc environ is NUL-separated, and the trailing NUL makes the match exact, so a longer
        // path with the same prefix does not count. The read fails for processes that have exited
        // or that belong to another user.
        try { return File.ReadAllText($"/proc/{p.Id}/environ").Contains("STEAMWORKS_CATALOGUE=" + catalogue + "\0"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    [Fact]
    public async Task HostErrors_ComeBackAsNotOk_WithTheHelpersMessage()
    {
        var host = await SteamHostClient.RunAsync("query", null, 60_000);

        Assert.False(host.Ok);
        Assert.Equal("query needs workshop ids", host.Error);
        Assert.Equal("{}", host.DataJson);
        // Without the catalogue the helper cannot start Steam; the query falls back to Unknown.
        Environment.SetEnvironmentVariable("STEAMWORKS_CATALOGUE", null);
        var states = await WorkshopDownloader.QueryModSteamStateAsync([Cf]);
        // Unknown comes with every flag false and no remote time.
        Assert.Equal(new ModSteamState(Cf, ModSteamFreshness.Unknown, false, false, false, null), Assert.Single(states));
    }
}
