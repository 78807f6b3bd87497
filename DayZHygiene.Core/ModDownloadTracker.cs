using System.Text.Json.Serialization;

namespace DayZHygiene.Core;

/// <summary>
/// One mod of a download watch. Id and Name are what a saved watch keeps; the rest is the live
/// state the tracker and the app's timer move along.
/// </summary>
public sealed class DownloadWatchMod
{
    public ulong Id { get; set; }
    public string Name { get; set; } = "";

    [JsonIgnore] public ModDlStage Stage { get; set; }
    /// <summary>Bytes seen on disk at the last tick (Workshop folder, else Steam's staging folder).</summary>
    [JsonIgnore] public long Bytes { get; set; }
    /// <summary>Where the bytes were seen; null while nothing is on disk.</summary>
    [JsonIgnore] public string? FoundIn { get; set; }
    [JsonIgnore] public bool EverGrew { get; set; }
    /// <summary>Ticks in a row without a change in size.</summary>
    [JsonIgnore] public int StableTicks { get; set; }

    [JsonIgnore]
    public string StageLabel => Stage switch
    {
        ModDlStage.Waiting => "Waiting for Steam",
        ModDlStage.Appeared => "Started",
        ModDlStage.Growing => "Downloading",
        ModDlStage.NearlyThere => "Finishing",
        ModDlStage.Done => "Done",
        _ => Stage.ToString(),
    };
}

/// <summary>
/// Follows the mods of one server's download on disk: each <see cref="Tick"/> measures the
/// Workshop folder and Steam's staging folders of every mod not yet done.
/// </summary>
public sealed class ModDownloadTracker
{
    private readonly string? _workshopContent;

    public ModDownloadTracker(ActiveServerEntry server, IEnumerable<(ulong Id, string Name)> mods, string? workshopContent)
    {
        Server = server;
        _workshopContent = workshopContent;
        Mods = mods.DistinctBy(m => m.Id)
            .Select(m => new DownloadWatchMod { Id = m.Id, Name = string.IsNullOrWhiteSpace(m.Name) ? m.Id.ToString() : m.Name })
            .ToList();
        _logPath = Path.Combine(HygieneService.AppFolder, "download-watch.log");
    }

    public ActiveServerEntry Server { get; }
    public List<DownloadWatchMod> Mods { get; }
    public int Total => Mods.Count;
    public int DoneCount => Mods.Count(m => m.Stage == ModDlStage.Done);
    public bool AllDone => Mods.All(m => m.Stage == ModDlStage.Done);
    /// <summary>The last change a tick saw, for the diagnostics line.</summary>
    public string? LastDiag { get; private set; }
    /// <summary>The helper's download log (written by <see cref="WorkshopDownloader"/>), when it exists.</summary>
    public string? LogPath => File.Exists(_logPath) ? _logPath : null;
    private readonly string _logPath;

    public string Summary
    {
        get
        {
            var bytes = Mods.Sum(m => m.Bytes);
            var size = bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):0.00} GB" : $"{bytes / (1024.0 * 1024):0.0} MB";
            return $"{DoneCount} of {Total} mods done" + (bytes > 0 ? $" · {size} on disk" : "");
        }
    }

    public void Tick()
    {
        foreach (var m in Mods.Where(m => m.Stage != ModDlStage.Done))
        {
            var (bytes, where) = Measure(m.Id);
            if (bytes > m.Bytes)
            {
                // Growth restarts the stability count; the first bytes only mark the mod started.
                m.EverGrew = true;
                m.StableTicks = 0;
                m.Stage = m.Stage == ModDlStage.Waiting ? ModDlStage.Appeared : ModDlStage.Growing;
                LastDiag = $"{DateTime.Now:HH:mm:ss} {m.Name} ({m.Id}): {bytes:N0} bytes in {where}";
            }
            else if (bytes > 0 && bytes == m.Bytes)
            {
                m.StableTicks++;
                // Files settled in the Workshop folder: Steam is only finishing up.
                if (where == "Workshop" && m.Stage is ModDlStage.Appeared or ModDlStage.Growing)
                    m.Stage = ModDlStage.NearlyThere;
            }

            m.Bytes = bytes;
            m.FoundIn = bytes > 0 ? where : null;
        }
    }

    private (long Bytes, string? Where) Measure(ulong id)
    {
        if (string.IsNullOrWhiteSpace(_workshopContent))
            return (0, null);
        var content = Path.Combine(_workshopContent, id.ToString());
        var bytes = ServerFolderMods.TryFolderStats(content).bytes;
        if (bytes > 0)
            return (bytes, "Workshop");
        foreach (var staging in HygieneService.StagingFolders(_workshopContent, id))
        {
            bytes = ServerFolderMods.TryFolderStats(staging).bytes;
            if (bytes > 0)
                return (bytes, "Steam staging");
        }

        return (0, null);
    }
}
