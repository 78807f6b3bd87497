namespace DayZHygiene.Core;

/// <summary>Always-keep rules: Workshop ids, name patterns and protected folders.</summary>
public sealed class PinPolicy
{
    public HashSet<ulong> WorkshopIds { get; init; } = new();
    public List<string> NamePatterns { get; set; } = new();
    public List<string> ProtectedPaths { get; set; } = new();
}
