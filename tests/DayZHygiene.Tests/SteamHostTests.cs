/*
 * Runs the helper executable once per call through Host. Host sets or removes STEAMWORKS_CATALOGUE
 * in the child's environment and returns the exit code with the single JSON line the child
 * printed. The constructor builds a remote copy of CF and a catalogue file that points downloads
 * at the workshop folder. State carries over between runs, as the catalogue's ".state.json" file
 * shows, so tests download first and then query or unsubscribe in later runs. Argument errors and
 * a missing catalogue are checked for their exact messages and exit codes.
 */
using System.Diagnostics;
using System.Text.Json;
using static DayZHygiene.Tests.CoreTestEnv;

namespace DayZHygiene.Tests;

// Runs the built helper (DayZHygiene.SteamHost) as the app does, on the Steamworks stand-in with a
// catalogue made in a temp folder; the catalogue is passed only to the child's environment.
public sealed class SteamHostTests : IDisposable
{
    /// <summary>
    /// The remote size is the sum of meta.cpp and cf.pbo. The text `name = "CF";` is 12 bytes, and
    /// the .pbo is 100 zero bytes, for 112 in all.
    /// </summary>
    private const long CfSize = 12 + 100;

    /// <summary>
    /// Each test gets its own unique temp folder, which Dispose removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("steamhost-").FullName;
    private readonly string _catalogue;
    private readonly string _workshop;

    public SteamHostTests()
    {
        _catalogue = Path.Combine(_dir, "catalogue.json");
        // This folder is not created here. Downloads create it, and the force test creates it by
        // hand.
        _workshop = Path.Combine(_dir, "workshop");
        // The remote item folder is named after CF's id and holds what a download copies.
        var remote = Path.Combine(_dir, "remote", Cf.ToString());
        Directory.CreateDirectory(Path.Combine(remote, "addons"));
        File.WriteAllText(Path.Combine(remote, "meta.cpp"), "name = \"CF\";");
        File.WriteAllBytes(Path.Combine(remote, "addons", "cf.pbo"), new byte[100]);
        // The query test rewrites the catalogue later with a newer remote time.
        WriteCatalogue(_catalogue, "workshop", "2024-05-01T10:00:00Z");
    }

    public void Dispose()
    {
        // An IOException from a file the child still holds open is ignored.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void Ready_InitialisesSteam()
    {
        var (code, json) = Host(_catalogue, "ready");

        Assert.Equal(0, code);
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.True(json.GetProperty("payload").GetProperty("ready").GetBoolean());
    }

    [Fact]
    public void Query_GivesOneStateRowPerId_WithFreshness()
    {
        // The download runs first so that CF is installed before the query.
        Host(_catalogue, "download", Cf.ToString());

        // Ids can come as a comma list plus separate arguments.
        var (code, json) = Host(_catalogue, "query", $"{Cf},{Dabs}", "999");

        Assert.Equal(0, code);
        var rows = json.GetProperty("payload").GetProperty("states").EnumerateArray().ToArray();
        // There is one row per id, in the order the ids were given.
        Assert.Equal([Cf, Dabs, 999UL], rows.Select(r => r.GetProperty("id").GetUInt64()));
        // CF is installed, Dabs is in the catalogue but not downloaded, and 999 is unknown.
        Assert.Equal(["UpToDate", "Missing", "Unknown"], rows.Select(r => r.GetProperty("freshness").GetString()));
        Assert.Equal([true, false, false], rows.Select(r => r.GetProperty("enabled").GetBoolean()));
        Assert.Equal("Community Framework", rows[0].GetProperty("title").GetString());
        // The time is printed in round-trip "O" form, with seven fractional digits.
        Assert.Equal("2024-05-01T10:00:00.0000000Z", rows[0].GetProperty("remoteUpdatedUtc").GetString());
        // The catalogue reports CfSize, 112 bytes.
        Assert.Equal(CfSize, rows[0].GetProperty("remoteSizeBytes").GetInt64());
        // An unknown id gives a JSON null title, not a missing property.
        Assert.Equal(JsonValueKind.Null, rows[2].GetProperty("title").ValueKind);

        // A newer remote time makes the installed copy Outdated; a deleted folder makes it Missing.
        WriteCatalogue(_catalogue, "workshop", "2025-01-01T00:00:00Z");
        var outdated = Host(_catalogue, "query", Cf.ToString()).Json.GetProperty("payload").GetProperty("states")[0];
        Assert.Equal("Outdated", outdated.GetProperty("freshness").GetString());
        Assert.True(outdated.GetProperty("needsUpdate").GetBoolean());

        Directory.Delete(Path.Combine(_workshop, Cf.ToString()), true);
        var missing = Host(_catalogue, "query", Cf.ToString()).Json.GetProperty("payload").GetProperty("states")[0];
        Assert.Equal("Missing", missing.GetProperty("freshness").GetString());
    }

    [Fact]
    public void Download_SubscribesAndStarts_AndReportsUnknownIds()
    {
        // The run exits 0 because one item started. The unknown id only adds an error.
        var (code, json) = Host(_catalogue, "download", $"{Cf},999");

        Assert.Equal(0, code);
        var payload = json.GetProperty("payload");
        Assert.Equal(1, payload.GetProperty("subscribed").GetInt32());
        Assert.Equal(1, payload.GetProperty("downloadStarted").GetInt32());
        Assert.Equal(["999: Workshop item not found"], Strings(payload.GetProperty("errors")));
        Assert.Equal([$"Sub OK {Cf} (Community Framework)", $"DL started {Cf}"], Strings(payload.GetProperty("log")));
        // The download copies the remote folder's files into the workshop folder.
        Assert.True(File.Exists(Path.Combine(_workshop, Cf.ToString(), "addons", "cf.pbo")));
    }

    [Fact]
    public void Download_ForceWithWorkshop_ClearsTheItemFolderFirst()
    {
        var itemDir = Path.Combine(_workshop, Cf.ToString());
        Directory.CreateDirectory(itemDir);
        // This leftover file must be gone after a forced download.
        File.WriteAllText(Path.Combine(itemDir, "stale.txt"), "old");

        // --force and --workshop come before the ids.
        var (code, json) = Host(_catalogue, "download", "--force", "--workshop", _workshop, Cf.ToString());

        Assert.Equal(0, code);
        // The item folder is cleared between subscribing and starting the download.
        Assert.Equal([$"Sub OK {Cf} (Community Framework)", $"Cleared {itemDir}", $"DL started {Cf}"],
            Strings(json.GetProperty("payload").GetProperty("log")));
        Assert.False(File.Exists(Path.Combine(itemDir, "stale.txt")));
        Assert.True(File.Exists(Path.Combine(itemDir, "meta.cpp")));
    }

    /// <summary>
    /// Dabs subscribes but never starts downloading, and 999 is not found. Either way nothing
    /// starts, so the exit code is 1.
    /// </summary>
    [Theory]
    [InlineData(Dabs, 1, "2545327648: Subscribe OK but download did not start")]
    [InlineData(999UL, 0, "999: Workshop item not found")]
    public void Download_NothingStarted_ExitsOneWithTheError(ulong id, int subscribed, string error)
    {
        var (code, json) = Host(_catalogue, "download", id.ToString());

        Assert.Equal(1, code);
        var payload = json.GetProperty("payload");
        Assert.Equal(subscribed, payload.GetProperty("subscribed").GetInt32());
        Assert.Equal(0, payload.GetProperty("downloadStarted").GetInt32());
        Assert.Equal([error], Strings(payload.GetProperty("errors")));
    }

    [Fact]
    public void Unsub_RemovesSubscriptions_AndFailsWhenNoneRemoved()
    {
        Host(_catalogue, "download", Cf.ToString());

        // The run exits 0 because CF was removed. The unknown id is only logged as a skip.
        var (code, json) = Host(_catalogue, "unsub", $"{Cf},999");
        Assert.Equal(0, code);
        var payload = json.GetProperty("payload");
        Assert.Equal(1, payload.GetProperty("unsubscribed").GetInt32());
        Assert.Empty(Strings(payload.GetProperty("errors")));
        Assert.Equal([$"Unsub OK {Cf}", "Unsub skip 999: not found"], Strings(payload.GetProperty("log")));

        // No longer subscribed: both tries return false.
        (code, json) = Host(_catalogue, "unsub", Cf.ToString());
        // When nothing is removed, the exit code is 1.
        Assert.Equal(1, code);
        Assert.Equal(0, json.GetProperty("payload").GetProperty("unsubscribed").GetInt32());
        Assert.Equal([$"{Cf}: Unsubscribe returned false"], Strings(json.GetProperty("payload").GetProperty("errors")));

        // Only unknown ids: nothing unsubscribed and no error either.
        (code, json) = Host(_catalogue, "unsub", "999");
        // An unknown id is never reported as an error, even when it makes the run fail.
        Assert.Equal(1, code);
        Assert.Empty(Strings(json.GetProperty("payload").GetProperty("errors")));
    }

    [Fact]
    public void MarkCorrupt_MarksContentForVerify()
    {
        var (code, json) = Host(_catalogue, "mark-corrupt");

        Assert.Equal(0, code);
        Assert.True(json.GetProperty("payload").GetProperty("marked").GetBoolean());
        // The helper keeps its Steam state in a file beside the catalogue.
        using var state = JsonDocument.Parse(File.ReadAllText(_catalogue + ".state.json"));
        Assert.False(state.RootElement.GetProperty("contentCorrupt").GetProperty("missingFilesOnly").GetBoolean());
    }

    /// <summary>
    /// No arguments prints the usage with exit code 2, and every other bad call exits 1. The ids 0
    /// and abc are both rejected, and the unknown command is echoed in lower case.
    /// </summary>
    [Theory]
    [InlineData("", 2, "usage: ready | query <ids> | download [--force] <ids> | unsub <ids> | mark-corrupt")]
    [InlineData("query", 1, "query needs workshop ids")]
    [InlineData("download --force --workshop", 1, "download needs workshop ids")]
    [InlineData("unsub 0,abc", 1, "unsub needs workshop ids")]
    [InlineData("Frob", 1, "unknown command: frob")]
    public void BadArguments_FailBeforeInit(string args, int exitCode, string error)
    {
        // RemoveEmptyEntries turns the empty string into no arguments at all.
        var (code, json) = Host(_catalogue, args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(exitCode, code);
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.Equal(error, json.GetProperty("error").GetString());
    }

    [Theory]
    [InlineData("ready")]
    [InlineData("query 1")]
    [InlineData("download 1")]
    [InlineData("unsub 1")]
    [InlineData("mark-corrupt")]
    public void NoCatalogue_InitFails(string args)
    {
        // With the variable removed, every command fails at Steam init, even with valid arguments.
        var (code, json) = Host(null, args.Split(' '));

        Assert.Equal(1, code);
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.Equal("Steam API init failed: Steam is not running (no workshop catalogue: STEAMWORKS_CATALOGUE is not set)",
            json.GetProperty("error").GetString());
    }

    /// <summary>
    /// Null array entries become empty strings.
    /// </summary>
    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString() ?? "").ToArray();

    // Starts the apphost beside the test assembly; expects exactly one JSON line on stdout.
    private static (int Code, JsonElement Json) Host(string? catalogue, params string[] args)
    {
        // The helper is built next to the test assembly, and only Windows adds .exe.
        var exe = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "DayZHygiene.SteamHost.exe" : "DayZHygiene.SteamHost");
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // ArgumentList passes each argument on its own, so no quoting is needed.
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        // The child inherits the parent's environment, so an inherited catalogue variable has to
        // be removed explicitly.
        if (catalogue == null)
            psi.Environment.Remove("STEAMWORKS_CATALOGUE");
        else
            psi.Environment["STEAMWORKS_CATALOGUE"] = catalogue;

        using var p = Process.Start(psi)!;
        // Both pipes are drained asynchronously before waiting. Otherwise a full pipe could block
        // the child and make WaitForExit time out.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(60_000))
        {
            // The child's process tree is killed before the test is failed, so no process is left
            // running.
            p.Kill(entireProcessTree: true);
            Assert.Fail($"helper did not exit: {string.Join(' ', args)}");
        }

        // TrimEntries also strips the "\r" of Windows line ends.
        var lines = stdout.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Both streams are shown when the line count is wrong.
        Assert.True(lines.Length == 1, $"expected one line, got: {stdout.Result} / {stderr.Result}");
        using var doc = JsonDocument.Parse(lines[0]);
        // Clone detaches the element from the document, which is disposed when this method
        // returns.
        return (p.ExitCode, doc.RootElement.Clone());
    }
}
