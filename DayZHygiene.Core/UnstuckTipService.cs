/*
 * Shares unstuck tips with a remote worker and fetches the workshop ids the community has already
 * shared, for a loadout flow to use. ShareAsync posts one request as camel-case JSON and reports
 * only whether the post succeeded. GetTipWorkshopIdsAsync checks three sources in turn: a
 * process-wide memory copy, a JSON file under local app data, then a live fetch. A successful
 * fetch refreshes both caches. Any failure falls back to whatever memory copy exists, or to an
 * empty list, so callers never see an exception.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DayZHygiene.Core
{
    // ── Community unstuck-tip board ──
    //
    //   ShareAsync             → POST the tip workshop id(s) to /api/unstuck-tip.
    //   GetTipWorkshopIdsAsync → GET known tip ids from /api/unstuck-tips (memory + disk cache, CacheTtl).
    public static class UnstuckTipService
    {
        /// <summary>
        /// A timeout shows up as an exception inside the callers' try blocks, so it yields false or
        /// the fallback list rather than propagating.
        /// </summary>
        private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(12);
        /// <summary>
        /// Freshness window for both the memory copy and the disk file; anything older is
        /// refetched.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(8);
        /// <summary>
        /// One client is shared by every call, so the 12-second timeout applies to each request.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = HttpTimeout };

        /// <summary>
        /// Writes property names in camel case, omits null properties on output, and matches names
        /// on input ignoring case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public const string DefaultWorkerBase = "https://tips-worker.example";

        /// <summary>
        /// The worker actually called: <see cref="DefaultWorkerBase"/> unless DAYZHYGIENE_TIPS_WORKER
        /// or a caller (tests) points it elsewhere, e.g. at a listener on this machine.
        /// </summary>
        public static string WorkerBase { get; set; } =
            Environment.GetEnvironmentVariable("DAYZHYGIENE_TIPS_WORKER") is { Length: > 0 } w ? w : DefaultWorkerBase;
        /// <summary>
        /// Last good id list and when it was taken; null until the first disk hit or successful
        /// fetch.
        /// </summary>
        private static IReadOnlyList<ulong>? _memoryIds;
        private static DateTimeOffset _memoryAt = DateTimeOffset.MinValue;

        /// <summary>
        /// Recomputed on each access, so it always follows the current user's local app data
        /// folder.
        /// </summary>
        private static string CachePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZHygiene", "unstuck-tips-cache.json");

        // ── Tip share ──
        public static async Task<bool> ShareAsync(UnstuckTipShareRequest request, CancellationToken ct = default)
        {
            // Rejects a request with no ids or a blank landing IP before any network call.
            if (request.WorkshopIds.Count == 0 || string.IsNullOrWhiteSpace(request.LandingIp)) return false;
            try
            {
                var json = JsonSerializer.Serialize(request, JsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var res = await Http.PostAsync(WorkerBase + "/api/unstuck-tip", content, ct).ConfigureAwait(false);
                return res.IsSuccessStatusCode;
            }
            catch
            {
                // Cancellation, timeouts and network errors are all reported as false.
                return false;
            }
        }

        // ── Community tip ids ──
        public static async Task<IReadOnlyList<ulong>> GetTipWorkshopIdsAsync(CancellationToken ct = default)
        {
            // Short in-process hit for back-to-back loadouts in one session.
            var now = DateTimeOffset.UtcNow;
            // Within the TTL this returns without any I/O, even if the disk file changed since.
            if (_memoryIds != null && now - _memoryAt < CacheTtl) return _memoryIds;

            // Disk hit only if younger than CacheTtl; otherwise fetch live below.
            if (TryReadDiskCache() is { } cached)
            {
                // The memory timestamp is set to now rather than to the file's savedAt, so a disk
                // hit stays in memory for a full TTL after it is read.
                _memoryIds = cached;
                _memoryAt = now;
                return cached;
            }

            try
            {
                using var res = await Http.GetAsync(WorkerBase + "/api/unstuck-tips", ct).ConfigureAwait(false);
                // A failed status keeps any stale memory copy rather than clearing it.
                if (!res.IsSuccessStatusCode) return _memoryIds ?? Array.Empty<ulong>();

                await using var stream = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
                var root = doc.RootElement;
                // The response must carry "ok": true; a non-boolean "ok" throws inside GetBoolean
                // and lands in the catch fallback.
                if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return _memoryIds ?? Array.Empty<ulong>();

                var list = new List<ulong>();
                if (root.TryGetProperty("tips", out var tips) && tips.ValueKind == JsonValueKind.Array)
                {
                    foreach (var tip in tips.EnumerateArray())
                    {
                        if (!tip.TryGetProperty("id", out var idEl)) continue;
                        // Ids may arrive as strings or numbers: "id":"123" gives 123, while
                        // "id":-5 or "id":"abc" stays 0 and is skipped.
                        var id = 0UL;
                        if (idEl.ValueKind == JsonValueKind.String && ulong.TryParse(idEl.GetString(), out var parsed))
                            id = parsed;
                        else if (idEl.ValueKind == JsonValueKind.Number && idEl.TryGetUInt64(out var fromNum))
                            id = fromNum;
                        if (id > 0) list.Add(id);
                    }
                }

                // Duplicate ids are dropped, so [5,5,7] becomes [5,7] before it is cached.
                var distinct = list.Distinct().ToList();
                // The disk write happens before the memory update, and a failed write is ignored,
                // so memory still refreshes.
                WriteDiskCache(distinct);
                _memoryIds = distinct;
                // Uses a fresh timestamp because the awaits above may have taken up to the HTTP
                // timeout.
                _memoryAt = DateTimeOffset.UtcNow;
                return distinct;
            }
            catch
            {
                return _memoryIds ?? Array.Empty<ulong>();
            }
        }

        // ── Disk cache (survives process restart; fresh for CacheTtl) ──
        private static IReadOnlyList<ulong>? TryReadDiskCache()
        {
            try
            {
                // Null means "no usable cache" and sends the caller to a live fetch. A missing
                // file, missing fields, an unparsable date, stale data, or any parse exception all
                // produce null.
                if (!File.Exists(CachePath)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(CachePath));
                if (!doc.RootElement.TryGetProperty("savedAt", out var at) ||
                    !doc.RootElement.TryGetProperty("ids", out var ids))
                    return null;
                // savedAt is written as a DateTimeOffset by WriteDiskCache, so it round-trips
                // through its string form here.
                if (!DateTimeOffset.TryParse(at.GetString(), out var savedAt))
                    return null;
                if (DateTimeOffset.UtcNow - savedAt > CacheTtl)
                    return null;

                var list = new List<ulong>();
                // A non-array "ids" throws here and is turned into null by the catch.
                foreach (var el in ids.EnumerateArray())
                {
                    // Same string-or-number id rules as the live fetch, with zero and negative
                    // values skipped.
                    if (el.ValueKind == JsonValueKind.String && ulong.TryParse(el.GetString(), out var id) && id > 0)
                        list.Add(id);
                    else if (el.ValueKind == JsonValueKind.Number && el.TryGetUInt64(out var id2) && id2 > 0)
                        list.Add(id2);
                }
                return list;
            }
            catch
            {
                return null;
            }
        }

        private static void WriteDiskCache(IReadOnlyList<ulong> ids)
        {
            try
            {
                var dir = Path.GetDirectoryName(CachePath);
                // Creates the app folder on first write. Errors from this or the file write are
                // swallowed below.
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                var payload = new
                {
                    savedAt = DateTimeOffset.UtcNow,
                    ids = ids
                };
                // Overwrites the whole file each time, with ids stored as numbers next to a UTC
                // savedAt.
                File.WriteAllText(CachePath, JsonSerializer.Serialize(payload, JsonOptions));
            }
            catch
            {
                // disk cache is optional
            }
        }
    }
}
