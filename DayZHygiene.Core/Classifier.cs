namespace DayZHygiene.Core;

/// <summary>Counts of a classified inventory.</summary>
public sealed partial class ClassifyResult
{
    public IReadOnlyList<WorkshopModInfo> Mods { get; init; } = Array.Empty<WorkshopModInfo>();
    public int PinnedCount { get; init; }
    public int SharedCount { get; init; }
    public int UniqueCount { get; init; }
    public int UnusedCount { get; init; }
    public long UnusedBytes { get; init; }
}

/// <summary>
/// Tags each Workshop mod on disk: Pinned (always keep), Shared (used by several active servers),
/// Unique (used by one) or Unused. The ids last tagged Pinned are kept for the delete guard.
/// </summary>
public static class Classifier
{
    private static readonly object Gate = new();
    private static HashSet<ulong> _pinnedIds = new();

    public static ClassifyResult Classify(List<WorkshopModInfo> inventory, HashSet<ulong>? keepWorkshopIds)
    {
        var mods = new List<WorkshopModInfo>(inventory.Count);
        foreach (var m in inventory)
        {
            // A pinned flag wins; a mod in the keep set counts as used even when no active server
            // lists it.
            var tag = m.IsPinned || m.Tag == ModTag.Pinned ? ModTag.Pinned
                : m.UsedBy.Count > 1 ? ModTag.Shared
                : m.UsedBy.Count == 1 || keepWorkshopIds?.Contains(m.Id) == true ? ModTag.Unique
                : ModTag.Unused;
            mods.Add(new WorkshopModInfo
            {
                Id = m.Id,
                Name = m.Name,
                FolderPath = m.FolderPath,
                SizeBytes = m.SizeBytes,
                UpdatedUtc = m.UpdatedUtc,
                UpdatedFromWorkshop = m.UpdatedFromWorkshop,
                IsPinned = m.IsPinned,
                UsedBy = m.UsedBy,
                Tag = tag,
            });
        }

        lock (Gate)
            _pinnedIds = mods.Where(m => m.Tag == ModTag.Pinned).Select(m => m.Id).ToHashSet();

        return new ClassifyResult
        {
            Mods = mods,
            PinnedCount = mods.Count(m => m.Tag == ModTag.Pinned),
            SharedCount = mods.Count(m => m.Tag == ModTag.Shared),
            UniqueCount = mods.Count(m => m.Tag == ModTag.Unique),
            UnusedCount = mods.Count(m => m.Tag == ModTag.Unused),
            UnusedBytes = mods.Where(m => m.Tag == ModTag.Unused).Sum(m => m.SizeBytes),
        };
    }

    /// <summary>True when any selected mod was tagged Pinned by the last classification.</summary>
    public static bool SelectionIntersectsPins(IReadOnlyList<WorkshopModInfo> selected, out List<WorkshopModInfo> tagged)
    {
        lock (Gate)
            tagged = selected.Where(m => _pinnedIds.Contains(m.Id)).ToList();
        return tagged.Count > 0;
    }
}
