// Stand-in for the Steam client API: the local "Steam" behind SteamClient, SteamUGC, SteamApps and
// Item. It reads a Workshop catalogue (JSON named by STEAMWORKS_CATALOGUE), keeps subscriptions,
// installed copies and the corrupt mark in <catalogue>.state.json beside it, copies an item's
// contentDir into <installDir>/<id> on download, and completes every result only inside RunCallbacks.
using System.Globalization;
using System.Text.Json;
using Steamworks.Ugc;

namespace Steamworks;

internal sealed class LocalSteam
{
    private const string CatalogueVariable = "STEAMWORKS_CATALOGUE";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    internal static LocalSteam? Current { get; private set; }

    private readonly string _installDir;
    private readonly string _statePath;
    private readonly Dictionary<ulong, (string Title, DateTime Updated, string? ContentDir)> _items = new();
    private readonly StateFile _state;
    private readonly Queue<Action> _callbacks = new();
    private readonly HashSet<ulong> _pending = new();
    private readonly HashSet<ulong> _downloading = new();

    private LocalSteam(string cataloguePath, uint appId)
    {
        CatalogueFile catalogue;
        try
        {
            catalogue = JsonSerializer.Deserialize<CatalogueFile>(File.ReadAllText(cataloguePath), Json)
                ?? throw new InvalidDataException("the catalogue is empty");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException($"workshop catalogue {cataloguePath} is unreadable: {ex.Message}", ex);
        }

        if (catalogue.AppId != appId)
            throw new InvalidOperationException($"app {appId} is not owned here (catalogue is for app {catalogue.AppId})");

        var root = Path.GetDirectoryName(cataloguePath)!;
        _installDir = Path.GetFullPath(catalogue.InstallDir ?? Path.Combine("workshop", "content", appId.ToString()), root);
        foreach (var item in catalogue.Items ?? [])
        {
            if (item.Id == 0)
                throw new InvalidDataException($"workshop catalogue {cataloguePath} has an item with id 0");
            if (_items.ContainsKey(item.Id))
                throw new InvalidDataException($"workshop catalogue {cataloguePath} lists item {item.Id} twice");

            // A time without an offset is taken as UTC.
            var updated = string.IsNullOrWhiteSpace(item.Updated)
                ? default
                : DateTime.Parse(item.Updated, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            var contentDir = item.ContentDir == null ? null : Path.GetFullPath(item.ContentDir, root);
            _items[item.Id] = (item.Title ?? "", updated, contentDir);
        }

        _statePath = cataloguePath + ".state.json";
        try
        {
            _state = File.Exists(_statePath)
                ? JsonSerializer.Deserialize<StateFile>(File.ReadAllText(_statePath), Json) ?? new StateFile()
                : new StateFile();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"workshop state {_statePath} is unreadable: {ex.Message}", ex);
        }
    }

    internal static void Start(uint appId)
    {
        if (Current != null)
            throw new InvalidOperationException("SteamClient is already initialised");

        var path = Environment.GetEnvironmentVariable(CatalogueVariable);
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException($"Steam is not running (no workshop catalogue: {CatalogueVariable} is not set)");
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
            throw new FileNotFoundException($"Steam is not running (workshop catalogue not found: {path})", path);

        Current = new LocalSteam(path, appId);
    }

    internal static void Stop()
    {
        var steam = Current;
        if (steam == null)
            return;
        try
        {
            while (steam._callbacks.Count > 0)
                steam.RunCallbacks();
        }
        finally
        {
            Current = null;
        }
    }

    internal static LocalSteam Get()
        => Current ?? throw new InvalidOperationException("SteamClient is not initialised");

    // Runs the callbacks queued before this call, in order; those they queue run on the next call.
    internal void RunCallbacks()
    {
        for (var n = _callbacks.Count; n > 0 && _callbacks.Count > 0; n--)
            _callbacks.Dequeue()();
    }

    internal Task<T> Queue<T>(Func<LocalSteam, T> call)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _callbacks.Enqueue(() =>
        {
            try
            {
                tcs.SetResult(call(this));
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    internal Item? Find(ulong id)
        => _items.TryGetValue(id, out var item) ? new Item(id, item.Title, item.Updated) : null;

    internal bool Subscribe(ulong id)
    {
        if (!_state.Subscribed.Contains(id))
        {
            _state.Subscribed.Add(id);
            Save();
        }
        return true;
    }

    internal bool Unsubscribe(ulong id)
    {
        if (!_state.Subscribed.Remove(id))
            return false;
        Save();
        return true;
    }

    // Queues a copy of the item's contentDir; false when the item is unknown or has no content.
    internal bool Download(ulong id)
    {
        if (!_items.TryGetValue(id, out var item) || item.ContentDir == null || !Directory.Exists(item.ContentDir))
            return false;
        if (!_pending.Add(id) || _downloading.Contains(id))
            return true;

        _callbacks.Enqueue(() =>
        {
            _pending.Remove(id);
            _downloading.Add(id);
            _callbacks.Enqueue(() =>
            {
                try
                {
                    var target = InstallPath(id);
                    if (Directory.Exists(target))
                        Directory.Delete(target, true);
                    var size = CopyTree(item.ContentDir, target);
                    _state.Installed[id] = new InstallRecord { Updated = item.Updated, SizeBytes = size };
                    Save();
                }
                finally
                {
                    _downloading.Remove(id);
                }
            });
        });
        return true;
    }

    internal void MarkContentCorrupt(bool missingFilesOnly)
    {
        _state.ContentCorrupt = new CorruptMark { MissingFilesOnly = missingFilesOnly, MarkedUtc = DateTime.UtcNow };
        Save();
    }

    // Needs both the install record and the folder, so a folder deleted by hand reads as not installed.
    internal bool IsInstalled(ulong id)
        => _state.Installed.ContainsKey(id) && Directory.Exists(InstallPath(id));

    internal bool IsDownloading(ulong id) => _downloading.Contains(id);

    internal bool IsDownloadPending(ulong id) => _pending.Contains(id);

    internal bool NeedsUpdate(ulong id)
    {
        if (IsInstalled(id))
            return _items.TryGetValue(id, out var item) && _state.Installed[id].Updated < item.Updated;
        return _state.Subscribed.Contains(id);
    }

    internal long SizeBytes(ulong id)
        => IsInstalled(id) && !NeedsUpdate(id) ? _state.Installed[id].SizeBytes : 0;

    private string InstallPath(ulong id) => Path.Combine(_installDir, id.ToString(CultureInfo.InvariantCulture));

    private static long CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        long size = 0;
        foreach (var file in Directory.EnumerateFiles(from))
        {
            var dest = Path.Combine(to, Path.GetFileName(file));
            File.Copy(file, dest);
            size += new FileInfo(dest).Length;
        }
        foreach (var dir in Directory.EnumerateDirectories(from))
            size += CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        return size;
    }

    // Written to a temp file first, then moved into place.
    private void Save()
    {
        var tmp = _statePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_state, Json));
        File.Move(tmp, _statePath, overwrite: true);
    }

    private sealed class CatalogueFile
    {
        public uint AppId { get; set; }
        public string? InstallDir { get; set; }
        public List<CatalogueItem>? Items { get; set; }
    }

    private sealed class CatalogueItem
    {
        public ulong Id { get; set; }
        public string? Title { get; set; }
        public string? Updated { get; set; }
        public string? ContentDir { get; set; }
    }

    private sealed class StateFile
    {
        public List<ulong> Subscribed { get; set; } = new();
        public Dictionary<ulong, InstallRecord> Installed { get; set; } = new();
        public CorruptMark? ContentCorrupt { get; set; }
    }

    private sealed class InstallRecord
    {
        public DateTime Updated { get; set; }
        public long SizeBytes { get; set; }
    }

    private sealed class CorruptMark
    {
        public bool MissingFilesOnly { get; set; }
        public DateTime MarkedUtc { get; set; }
    }
}
