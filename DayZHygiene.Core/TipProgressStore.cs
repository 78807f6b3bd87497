using System.Text.Json;

namespace DayZHygiene.Core;

/// <summary>Where the tip lounge stood: the shown tip's position and text.</summary>
public sealed class TipProgress
{
    public int Index { get; set; }
    /// <summary>The text of the tip at <see cref="Index"/>, so the place survives edits of the tip file.</summary>
    public string? Text { get; set; }
}

/// <summary>Keeps the tip lounge's place across runs in LocalAppData\DayZHygiene\tip-progress.json.</summary>
public static class TipProgressStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static string DefaultPath() =>
        Path.Combine(HygieneService.AppFolder, "tip-progress.json");

    /// <summary>Null when nothing was saved yet or the file is unreadable.</summary>
    public static TipProgress? Load()
    {
        try
        {
            var path = DefaultPath();
            return File.Exists(path)
                ? JsonSerializer.Deserialize<TipProgress>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(TipProgress p) =>
        File.WriteAllText(DefaultPath(), JsonSerializer.Serialize(p, JsonOptions));

    public static TipProgress Capture(IReadOnlyList<DayZTip> tips, int index) => new()
    {
        Index = index,
        Text = index >= 0 && index < tips.Count ? tips[index].Text : null,
    };

    /// <summary>
    /// The saved tip is looked up by its text first, so added or removed tips do not shift the
    /// place; failing that the saved index is kept when it is still in range, else the lounge starts
    /// at 0.
    /// </summary>
    public static (IReadOnlyList<DayZTip>, int) Resolve(IReadOnlyList<DayZTip> tips, TipProgress? progress)
    {
        if (progress == null || tips.Count == 0)
            return (tips, 0);

        if (!string.IsNullOrEmpty(progress.Text))
        {
            for (int i = 0; i < tips.Count; i++)
                if (string.Equals(tips[i].Text, progress.Text, StringComparison.Ordinal))
                    return (tips, i);
        }

        return (tips, progress.Index >= 0 && progress.Index < tips.Count ? progress.Index : 0);
    }
}
