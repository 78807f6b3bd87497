using System.Text.Json;

namespace DayZHygiene.Core;

/// <summary>
/// The running download watch, saved as download-watch.json in the app folder so the watch resumes
/// after a restart.
/// </summary>
public sealed class DownloadWatchState
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public string Ip { get; set; } = "";
    public int Port { get; set; }
    public string? Name { get; set; }
    /// <summary>The port to join on; 0 in older saves, where the caller falls back to Port.</summary>
    public int GamePort { get; set; }
    public bool JoinWhenDone { get; set; }
    public List<DownloadWatchMod> Mods { get; set; } = new();

    private static string FilePath => Path.Combine(HygieneService.AppFolder, "download-watch.json");

    public static DownloadWatchState FromSession(ActiveServerEntry entry, int gamePort, bool joinWhenDone,
        IReadOnlyList<(ulong Id, string Name)> missing) => new()
    {
        Ip = entry.Ip,
        Port = entry.Port,
        Name = entry.Name,
        GamePort = gamePort,
        JoinWhenDone = joinWhenDone,
        Mods = missing.Select(m => new DownloadWatchMod { Id = m.Id, Name = m.Name }).ToList(),
    };

    /// <summary>Null when nothing is saved or the file cannot be read.</summary>
    public static DownloadWatchState? Load()
    {
        try
        {
            var path = FilePath;
            return File.Exists(path)
                ? JsonSerializer.Deserialize<DownloadWatchState>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    public void Save()
    {
        var path = FilePath;
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, JsonOptions));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); }
        catch { /* nothing to clear */ }
    }
}
