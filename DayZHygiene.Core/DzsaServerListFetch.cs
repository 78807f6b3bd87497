using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DayZHygiene.Core;

/// <summary>
/// Downloads the public DayZ server list from DZSALauncher when the app cache is missing or stale.
/// Accepts either a bare JSON array or an object with a "result" array (same shape as dayz-servers.json on disk).
/// </summary>
public static class DzsaServerListFetch
{
    public const string ApiUrl = "https://dayzsalauncher.com/api/v1/launcher/servers/dayz";

    /// <summary>
    /// The list URL actually fetched: <see cref="ApiUrl"/> unless DAYZHYGIENE_SERVER_LIST_URL or a
    /// caller (tests) points it elsewhere, e.g. at a listener on this machine.
    /// </summary>
    public static string ServerListUrl { get; set; } =
        Environment.GetEnvironmentVariable("DAYZHYGIENE_SERVER_LIST_URL") is { Length: > 0 } u ? u : ApiUrl;

    /// <summary>
    /// One shared client for the process; the long timeout allows for the large list body.
    /// </summary>
    static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(3)
    };

    /// <summary>Hygiene-owned refresh cache (under Local AppData), not Documents\DayZ.</summary>
    public static string HygieneCachePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZHygiene", "dayz-servers.json");

    /// <summary>
    /// Prefer the hygiene refresh cache; fall back to DzsaLauncher's documents file if that is all
    /// we have. Never writes to the game's Documents folder.
    /// </summary>
    public static string? ResolveLoadPath(string? dzsaDocumentsCache)
    {
        // The hygiene cache wins whenever it exists, even if older than the launcher's file.
        var hygiene = HygieneCachePath;
        if (File.Exists(hygiene))
            return hygiene;
        if (!string.IsNullOrWhiteSpace(dzsaDocumentsCache) && File.Exists(dzsaDocumentsCache))
            return dzsaDocumentsCache;
        return null;
    }

    public static DateTimeOffset? CacheWriteTimeUtc(string? path = null)
    {
        path ??= HygieneCachePath;
        try
        {
            // Any IO or permission failure is reported as no cache rather than thrown.
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        }
        catch { return null; }
    }

    public static bool NeedsRefresh(TimeSpan maxAge)
    {
        var t = CacheWriteTimeUtc();
        // A missing or unreadable cache always counts as stale.
        if (t == null)
            return true;
        return DateTimeOffset.UtcNow - t.Value > maxAge;
    }

    /// <returns>Success, server count (0 if unknown), and user-facing detail.</returns>
    public static async Task<(bool Ok, int Count, string Message)> DownloadAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ServerListUrl);
            req.Headers.TryAddWithoutValidation("User-Agent", "DayZHygiene/1.3");

            // ResponseHeadersRead lets the status check run before the body is buffered; the body
            // is then parsed straight from the stream.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
                return (false, 0, $"Server list download failed (HTTP {(int)resp.StatusCode}).");

            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

            var root = doc.RootElement;
            // A numeric non-zero "status" marks an API error even when the body is otherwise well
            // formed; a missing or non-numeric status is treated as success.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.Number && status.GetInt32() != 0)
            {
                var err = root.TryGetProperty("error", out var e) ? e.GetString() : null;
                return (false, 0, string.IsNullOrWhiteSpace(err) ? "Server list API returned an error." : err!);
            }

            if (!TryGetServerArray(root, out var servers))
                return (false, 0, "Server list JSON was not in the expected shape.");

            // Counting before writing lets an empty array fail without replacing a good cache.
            var count = 0;
            foreach (var _ in servers.EnumerateArray())
                count++;
            if (count == 0)
                return (false, 0, "Server list was empty.");

            var dir = Path.GetDirectoryName(HygieneCachePath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            // Write to a sibling temp file first so a failed or cancelled write never leaves a
            // truncated cache at the real path; the old cache stays until the new file is
            // complete.
            var tmp = HygieneCachePath + ".tmp";
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536,
                               FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var writer = new Utf8JsonWriter(fs))
            {
                // Only the server array is written, so the cache always holds a bare array even
                // when the API wrapped it in "result".
                servers.WriteTo(writer);
                await writer.FlushAsync(ct).ConfigureAwait(false);
            }

            // File.Move without overwrite throws if the target exists, so the old cache is deleted
            // first; between these two calls no cache file exists.
            if (File.Exists(HygieneCachePath))
                File.Delete(HygieneCachePath);
            File.Move(tmp, HygieneCachePath);

            return (true, count, $"Updated server list ({count:N0} servers).");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return (false, 0, "Could not download the server list.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Accepts a bare array or an object whose "result" is an array; anything else returns false
    /// with a default element.
    /// </summary>
    internal static bool TryGetServerArray(JsonElement root, out JsonElement array)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            array = root;
            return true;
        }

        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("result", out var inner) &&
            inner.ValueKind == JsonValueKind.Array)
        {
            array = inner;
            return true;
        }

        array = default;
        return false;
    }
}
