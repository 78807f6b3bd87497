namespace DayZHygiene.Core;

/// <summary>Per-mod state as reported by Steam.</summary>
public enum ModSteamFreshness
{
    /// <summary>
    /// Also the default value of the enum, so uninitialised states read as Unknown.
    /// </summary>
    Unknown,    // we couldn't query (no SteamWorks, Steam closed, ...)
    Missing,    // subscribed but item not installed on disk
    UpToDate,   // installed and current
    Outdated,   // installed but Steam says an update is available
    Updating,   // Steam is currently downloading it
    Downloaded, // on disk, not yet compared with Steam
    Updated,    // updated during this session
    NotInDataset,            // a server lists it but it is not in the Workshop folder
    WorkshopOnDiskNotCopied, // owner: Workshop has it, the server folder copy is missing
    ServerFolderOutdated,    // owner: the server folder copy is older than the Workshop one
    CheckFailed              // the Steam compare could not run
}

/// <summary>
/// The default value has Id 0 and Unknown freshness, which callers see for ids the helper did not
/// report.
/// </summary>
public readonly record struct ModSteamState(
    ulong Id,
    ModSteamFreshness Freshness,
    bool IsInstalled,
    bool NeedsUpdate,
    bool IsDownloading,
    string? Title,
    DateTime? RemoteUpdatedUtc = null,
    long? RemoteSizeBytes = null);
