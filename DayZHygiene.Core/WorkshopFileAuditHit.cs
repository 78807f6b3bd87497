using System.Security.Cryptography;
using System.Text.Json;

namespace DayZHygiene.Core;

/// <summary>One suspicious file or folder under a drawer mod.</summary>
public sealed class WorkshopFileAuditHit
{
    public required string RelativePath { get; init; }
    public required string ModFolderName { get; init; }
    public ulong? WorkshopId { get; init; }
    public required string Reason { get; init; }
    /// <summary>
    /// Defaults to true unless the creator sets it.
    /// </summary>
    public bool IsHard { get; init; } = true;
}
