using System.Text.Json;
using System.Text.Json.Serialization;

namespace DayZHygiene.Core;

/// <summary>
/// The app's settings, kept as JSON in LocalAppData\DayZHygiene\settings.json. The Dev Builder
/// fields also live in the dev-builder.json sidecar (see <see cref="DevBuilderStore"/>), which
/// wins on load.
/// </summary>
public sealed partial class HygieneSettings
{
    public const string DefaultUpdateFeedUrl = "https://downloads.example/";
    public const string SuggestTipPath = "/api/tip";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string DefaultPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZHygiene");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "settings.json");
    }

    // --- Paths ---
    public string? DayZClientOverride { get; set; }
    public string? WorkshopOverride { get; set; }
    public string? PlayerName { get; set; }

    // --- Cleanup ---
    /// <summary>Ids the player removed on purpose; auto-download skips them until allowed again.</summary>
    public HashSet<ulong> BlockedRedownloadIds { get; set; } = new();
    public bool ShowAlwaysKeep { get; set; }
    public bool ScanModsAfterDownload { get; set; }
    public bool PlayerAutoUpdateMods { get; set; }

    // --- Owner ---
    public bool OwnerDesk { get; set; }
    public bool OwnerAutoUpdateMods { get; set; }
    public bool OwnerStartThenPlay { get; set; }
    public string? OwnerDiscordWebhook { get; set; }
    public Dictionary<string, string>? OwnerServerFolders { get; set; }
    public Dictionary<string, string>? OwnerAlertSignatures { get; set; }

    // --- Server list ---
    public ServerAudienceFilter ServerAudience { get; set; }
    public string? SelectedMapFilter { get; set; }
    public List<string>? FavouriteMaps { get; set; }
    public bool FindGroupSameIp { get; set; }
    public bool GroupClusterServers { get; set; }
    public bool FindFilterOnline { get; set; }
    public bool FindFilterNotFull { get; set; }
    public bool FindFilterNoPassword { get; set; }
    public bool FindFilterNotEmpty { get; set; }
    public int FindFilterMinPlayers { get; set; }
    public int FindFilterMaxPlayers { get; set; }

    // --- Shell ---
    public bool CloseToTray { get; set; }
    public bool JoinWhenUpToast { get; set; } = true;
    public bool WaitGameEnabled { get; set; } = true;
    public bool WaitGameAutoFullscreen { get; set; }
    public bool WaitGameCollapsed { get; set; }
    // The Range wait game's own state, mapped to and from its RangeSettings by the app's host.
    public Dictionary<string, WaitGameRangeBest>? WaitGameRangeBests { get; set; }
    public WaitGameDifficulty WaitGameRangeDifficulty { get; set; } = WaitGameDifficulty.Medium;
    public int WaitGameRangeLevel { get; set; }
    public int WaitGameRangeUnlockedLevel { get; set; } = 1;
    public string? WaitGameRangeThemeId { get; set; }
    public bool WaitGameRangeMute { get; set; }
    public string? WaitGameRangeFireSoundId { get; set; }
    public string? WaitGameRangeReloadSoundId { get; set; }
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool? WindowMaximized { get; set; }
    public double? RightWorkspaceWidth { get; set; }
    public double? ServerListServerColWidth { get; set; }
    public double? ServerListPlayersColWidth { get; set; }
    public double? ServerListPingColWidth { get; set; }
    public double? ModListIdColWidth { get; set; }
    public double? ModListKindColWidth { get; set; }
    public double? ModListSizeColWidth { get; set; }
    public double? ModListUpdateColWidth { get; set; }

    // --- Links ---
    public string? SupportUrl { get; set; }
    public List<PartnerEntry>? PartnerEntries { get; set; }
    /// <summary>Overrides the update feed; null uses <see cref="DefaultUpdateFeedUrl"/>.</summary>
    public string? UpdateFeedUrl { get; set; }

    // --- Dev Builder (mirrored in the sidecar) ---
    public bool ShowDevBuilder { get; set; }
    public List<DevBuilderProfile>? DevBuilderProfiles { get; set; }
    public string? DevBuilderSelectedProfileId { get; set; }

    /// <summary>
    /// Reads the settings file; a missing or unreadable file gives defaults. The Dev Builder
    /// sidecar is then applied (and first created from older settings that still carry it).
    /// </summary>
    public static HygieneSettings Load()
    {
        HygieneSettings? s = null;
        try
        {
            var path = DefaultPath();
            if (File.Exists(path))
                s = JsonSerializer.Deserialize<HygieneSettings>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            s = null;
        }

        s ??= new HygieneSettings();
        s.BlockedRedownloadIds ??= new();
        try
        {
            DevBuilderStore.EnsureSidecarFrom(s);
            DevBuilderStore.ApplyTo(s);
        }
        catch
        {
            // The sidecar is optional; settings still load without it.
        }

        return s;
    }

    /// <summary>Writes the settings file through a temp file, so a crash never leaves half a file.</summary>
    public void Save()
    {
        var path = DefaultPath();
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Saves the settings and the Dev Builder sidecar.</summary>
    public void SaveIncludingDevBuilder()
    {
        Save();
        DevBuilderStore.CaptureFrom(this);
    }

    /// <summary>Blocks the ids and saves at once: callers never save after it, and a block must outlive a restart.</summary>
    public void BlockWorkshopRedownload(IEnumerable<ulong> ids)
    {
        var changed = false;
        foreach (var id in ids)
            if (id > 0)
                changed |= BlockedRedownloadIds.Add(id);
        if (changed)
            Save();
    }

    public void AllowWorkshopRedownload(IEnumerable<ulong> ids)
    {
        var changed = false;
        foreach (var id in ids)
            changed |= BlockedRedownloadIds.Remove(id);
        if (changed)
            Save();
    }

    public bool IsWorkshopRedownloadBlocked(ulong id) => BlockedRedownloadIds.Contains(id);

    public string ResolveUpdateFeedUrl() =>
        string.IsNullOrWhiteSpace(UpdateFeedUrl) ? DefaultUpdateFeedUrl : UpdateFeedUrl.Trim();

    public string ResolveSuggestTipUrl() =>
        UnstuckTipService.WorkerBase.TrimEnd('/') + SuggestTipPath;

    public string? ResolvedPlayerName() => SanitizePlayerName(PlayerName);

    /// <summary>
    /// The in-game name passed as -name=: trimmed, without quotes or control characters, at most
    /// 32 characters. Blank gives null (the game then uses its own profile name).
    /// </summary>
    public static string? SanitizePlayerName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var clean = new string(raw.Where(c => !char.IsControl(c) && c != '"').ToArray()).Trim();
        if (clean.Length > 32)
            clean = clean[..32].TrimEnd();
        return clean.Length == 0 ? null : clean;
    }
}

/// <summary>A partner link shown in the footer strip.</summary>
public sealed class PartnerEntry
{
    public string? Name { get; set; }
    public string? Url { get; set; }
    public string? Label { get; set; }
}
