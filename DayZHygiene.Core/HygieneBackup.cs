using System.Text.Json;
using System.Text.Json.Nodes;

namespace DayZHygiene.Core;

/// <summary>
/// One-file backup of the app's own state: settings (with the Dev Builder sidecar), the
/// Active/working server list and tip progress. Workshop mods are not part of it.
/// The backup is JSON: <c>{"format":"DayZHygiene-backup","version":1,"createdUtc":…,"files":{"settings.json":{…},…}}</c>.
/// </summary>
public static class HygieneBackup
{
    private const string Format = "DayZHygiene-backup";
    private const int Version = 1;

    /// <summary>The files a backup carries, by name inside the backup and path on this PC.</summary>
    private static IEnumerable<(string Name, string Path)> Files()
    {
        yield return ("settings.json", HygieneSettings.DefaultPath());
        yield return ("dev-builder.json", DevBuilderStore.DefaultPath());
        yield return ("active-servers.json", HygieneService.ActiveStorePath);
        yield return ("tip-progress.json", TipProgressStore.DefaultPath());
    }

    /// <summary>Writes what is on disk now; files that do not exist yet or are not valid JSON are left out.</summary>
    public static void ExportToFile(string path)
    {
        var files = new JsonObject();
        foreach (var (name, file) in Files())
        {
            if (!File.Exists(file))
                continue;
            try
            {
                files[name] = JsonNode.Parse(File.ReadAllText(file));
            }
            catch (JsonException)
            {
                // A damaged file is not worth carrying to another PC.
            }
        }

        var root = new JsonObject
        {
            ["format"] = Format,
            ["version"] = Version,
            ["createdUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["files"] = files,
        };
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Replaces this PC's copies of the files the backup holds. The game and Workshop path
    /// overrides are cleared, so the folders are detected again on this drive. Throws
    /// <see cref="InvalidDataException"/> for a file that is not a Hygiene backup.
    /// </summary>
    public static void ImportFromFile(string path)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(path));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("This file is not a Hygiene backup (not JSON).", ex);
        }

        if (root is not JsonObject obj ||
            obj["format"]?.GetValueKind() != JsonValueKind.String ||
            obj["format"]!.GetValue<string>() != Format ||
            obj["files"] is not JsonObject files)
            throw new InvalidDataException("This file is not a Hygiene backup.");

        // Only the known names are written, so a crafted backup cannot place files elsewhere.
        foreach (var (name, file) in Files())
        {
            if (files[name] is not { } node)
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, file, overwrite: true);
        }

        if (files["settings.json"] is not null)
        {
            var s = HygieneSettings.Load();
            s.DayZClientOverride = null;
            s.WorkshopOverride = null;
            s.Save();
        }
    }
}
