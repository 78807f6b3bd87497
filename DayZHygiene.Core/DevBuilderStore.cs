/*
 * Keeps the Dev Builder settings in a JSON sidecar under LocalApplicationData and moves them
 * between that file and HygieneSettings. ApplyTo copies the file into settings, CaptureFrom writes
 * settings out through Save, and EnsureSidecarFrom creates the file only when none exists yet and
 * the settings hold something worth keeping. Enums are stored as strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DayZHygiene.Core;

/// <summary>Loads standalone from LocalAppData\DayZHygiene\dev-builder.json.</summary>
public static class DevBuilderStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string DefaultPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZHygiene");
        // The folder is created on every call, so even a load creates it.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "dev-builder.json");
    }

    public static DevBuilderState? TryLoad()
    {
        var path = DefaultPath();
        // A missing file and an unreadable or malformed one both return null, so callers cannot
        // tell them apart.
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<DevBuilderState>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(DevBuilderState state)
    {
        // FormatVersion is always reset to 1 and the save time stamped; a null profile list is
        // written as empty, the whole file is replaced, and write errors propagate.
        state.FormatVersion = 1;
        state.UpdatedUtc = DateTimeOffset.UtcNow;
        state.Profiles ??= new List<DevBuilderProfile>();
        File.WriteAllText(DefaultPath(), JsonSerializer.Serialize(state, JsonOptions));
    }

    /// <summary>Apply sidecar onto in-memory settings (profile Load).</summary>
    public static void ApplyTo(HygieneSettings settings)
    {
        var state = TryLoad();
        // With no sidecar the settings are left unchanged.
        if (state is null)
            return;
        settings.ShowDevBuilder = state.ShowDevBuilder;
        settings.DevBuilderProfiles = state.Profiles ?? new List<DevBuilderProfile>();
        settings.DevBuilderSelectedProfileId = state.SelectedProfileId;
    }

    /// <summary>Copy in-memory Dev Builder fields out to the sidecar (profile Save).</summary>
    public static void CaptureFrom(HygieneSettings settings)
    {
        var state = new DevBuilderState
        {
            ShowDevBuilder = settings.ShowDevBuilder,
            Profiles = settings.DevBuilderProfiles?.ToList() ?? new List<DevBuilderProfile>(),
            SelectedProfileId = settings.DevBuilderSelectedProfileId,
        };
        Save(state);
    }

    public static void EnsureSidecarFrom(HygieneSettings settings)
    {
        // An existing sidecar is never overwritten here, and nothing is written while the panel is
        // off and there are no profiles.
        if (TryLoad() is not null)
            return;
        if (!settings.ShowDevBuilder && (settings.DevBuilderProfiles is null || settings.DevBuilderProfiles.Count == 0))
            return;
        CaptureFrom(settings);
    }
}
