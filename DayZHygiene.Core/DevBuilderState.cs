/*
 * Serialized shape of the dev-builder sidecar: format number, panel flag, selected profile id,
 * profile list and last save time.
 */
namespace DayZHygiene.Core;

/// <summary>Hub state under LocalAppData\DayZHygiene\dev-builder.json.</summary>
public sealed class DevBuilderState
{
    public int FormatVersion { get; set; } = 1;
    public bool ShowDevBuilder { get; set; }
    public string? SelectedProfileId { get; set; }
    public List<DevBuilderProfile> Profiles { get; set; } = new();
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
