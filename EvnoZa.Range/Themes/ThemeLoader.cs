using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvnoZa.Range.Themes;

/// <summary>A theme pack with its images loaded.</summary>
public sealed class LoadedTheme
{
    public ThemePack Pack { get; init; } = new();
    // The WPF-typed members carry no initialisers, so a LoadedTheme can be built without the WPF runtime.
#pragma warning disable CS8618
    public ImageSource Background { get; init; }
    public IReadOnlyDictionary<string, BitmapSource> Covers { get; init; }
#pragma warning restore CS8618
    public IReadOnlyList<TargetVariant> Hostiles { get; init; } = [];
    public IReadOnlyList<TargetVariant> Friendlies { get; init; } = [];
    /// <summary>The folder of WAV sounds (missing = silence).</summary>
    public string SfxDir { get; init; } = "";
}

public static class ThemeLoader
{
    /// <summary>The shared sound folder beside the themes: data/range/sfx.</summary>
    public static string SfxRoot => Path.Combine(Path.GetDirectoryName(ThemeCatalog.DefaultRoot)!, "sfx");

    /// <summary>
    /// Loads an installed pack; an unknown id loads the default pack instead, so the caller reads the
    /// id actually loaded from Pack.Id. Throws when no pack can be read.
    /// </summary>
    public static LoadedTheme Load(string themeId)
    {
        var themes = ThemeCatalog.Available(null);
        if (themes.Count == 0) throw new DirectoryNotFoundException($"no theme packs in {ThemeCatalog.DefaultRoot}");
        string id = ThemeCatalog.Resolve(themeId, themes);
        var pack = ThemePack.Read(Path.Combine(themes.First(t => t.Id == id).Dir, ThemePack.FileName));
        return new LoadedTheme
        {
            Pack = pack,
            Background = LoadBitmap(pack.PathOf(pack.Background)),
            Covers = pack.Covers.ToDictionary(c => c.Id, c => (BitmapSource)LoadBitmap(pack.PathOf(c.Image))),
            Hostiles = pack.Hostiles,
            Friendlies = pack.Friendlies,
            SfxDir = SfxRoot,
        };
    }

    /// <summary>Reads the whole file at once and freezes it, so the bitmap is shareable and the file isn't locked.</summary>
    public static BitmapImage LoadBitmap(string absolutePath)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(absolutePath, UriKind.Absolute);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
