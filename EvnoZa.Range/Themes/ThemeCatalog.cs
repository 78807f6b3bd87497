using System.IO;

namespace EvnoZa.Range.Themes;

/// <summary>An installed theme pack.</summary>
public sealed record ThemeInfo(string Id, string Name, string Dir);

/// <summary>The theme packs installed under data/range/themes next to the app.</summary>
public static class ThemeCatalog
{
    public const string DefaultId = "warehouse";

    public static string DefaultRoot => Path.Combine(AppContext.BaseDirectory, "data", "range", "themes");

    /// <summary>
    /// Every sub-folder of the root (null = the default root) holding a readable theme.json, by id.
    /// A missing root or a broken pack is skipped, not thrown.
    /// </summary>
    public static IReadOnlyList<ThemeInfo> Available(string? root)
    {
        root ??= DefaultRoot;
        var list = new List<ThemeInfo>();
        if (!Directory.Exists(root)) return list;
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            var json = Path.Combine(dir, ThemePack.FileName);
            if (!File.Exists(json)) continue;
            try
            {
                var p = ThemePack.Read(json);
                list.Add(new ThemeInfo(p.Id, string.IsNullOrWhiteSpace(p.Name) ? p.Id : p.Name!, p.Dir));
            }
            catch (Exception) { }
        }
        return list.OrderBy(t => t.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The installed id matching <paramref name="id"/> ignoring case; an unknown id falls back to the
    /// default pack, or the first installed one when that is missing too.
    /// </summary>
    public static string Resolve(string id, IReadOnlyList<ThemeInfo> themes)
    {
        var hit = themes.FirstOrDefault(t => string.Equals(t.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase))
               ?? themes.FirstOrDefault(t => string.Equals(t.Id, DefaultId, StringComparison.OrdinalIgnoreCase))
               ?? themes.FirstOrDefault();
        return hit?.Id ?? DefaultId;
    }
}
