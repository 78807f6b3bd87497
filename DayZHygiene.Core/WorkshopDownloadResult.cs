namespace DayZHygiene.Core;

/// <summary>Result of <see cref="WorkshopDownloader.StartDownloadsAsync"/>.</summary>
public sealed class WorkshopDownloadResult
{
    public bool Aborted { get; init; }
    /// <summary>
    /// Defaults to an empty string; both lists start empty.
    /// </summary>
    public string Message { get; init; } = "";
    public int Subscribed { get; init; }
    public int DownloadStarted { get; init; }
    public List<string> Errors { get; init; } = new();
    public List<string> Log { get; init; } = new();
}
