namespace DayZHygiene.Core;

/// <summary>One Workshop mod folder on disk, with its tag and the servers that use it.</summary>
public sealed partial class WorkshopModInfo
{
    public ulong Id { get; init; }
    public string Name { get; init; } = "";
    public string FolderPath { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime? UpdatedUtc { get; init; }
    /// <summary>True when <see cref="UpdatedUtc"/> is the Workshop's time rather than the folder's.</summary>
    public bool UpdatedFromWorkshop { get; init; }
    public ModTag Tag { get; init; }
    public bool IsPinned { get; init; }
    /// <summary>Active servers whose pack lists this mod.</summary>
    public List<EndpointKey> UsedBy { get; init; } = new();
}
