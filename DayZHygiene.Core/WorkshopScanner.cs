namespace DayZHygiene.Core;

/// <summary>Names and links for Workshop items in the DayZ Workshop content folder (221100).</summary>
public static class WorkshopScanner
{
    /// <summary>
    /// The display name from the item's meta.cpp (<c>&lt;content&gt;\&lt;id&gt;\meta.cpp</c>); null
    /// when the folder, the file or its name line is missing.
    /// </summary>
    public static string? TryResolveName(string? workshopContent, ulong id)
    {
        if (string.IsNullOrWhiteSpace(workshopContent) || id == 0)
            return null;
        var folder = Path.Combine(workshopContent, id.ToString());
        if (!Directory.Exists(folder))
            return null;
        var name = ServerFolderMods.ReadMetaName(folder);
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>The item's page in the Steam Workshop.</summary>
    public static string SteamWorkshopUrl(ulong id) =>
        $"https://steamcommunity.com/sharedfiles/filedetails/?id={id}";
}
