/*
 * Holds the user's saved range preferences and the personal bests kept per string key. Its setters
 * normalise their input, so readers always see a non-null bests dictionary, a non-blank trimmed
 * theme id and an unlocked level of at least 1. PersonalBest records one best result and can copy
 * itself.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvnoZa.Range;

public sealed class RangeSettings
{
    private Dictionary<string, PersonalBest> _bests = new();
    private string _themeId = "warehouse";
    private int _unlocked = 1;

    public bool Mute { get; set; }

    public bool Collapsed { get; set; }

    public Dictionary<string, PersonalBest> Bests
    {
        get => _bests;
        // Assigning null stores a new empty dictionary, so Bests is never null.
        set => _bests = value ?? new Dictionary<string, PersonalBest>();
    }

    public string ThemeId
    {
        get => _themeId;
        set
        {
            // Null or whitespace falls back to "warehouse"; anything else is trimmed, so "  dock "
            // becomes "dock".
            _themeId = string.IsNullOrWhiteSpace(value) ? "warehouse" : value.Trim();
            // Any assignment sets the flag, even a blank one that falls back to the default.
            ThemeIdSpecified = true;
        }
    }

    // Set once a backdrop has been assigned, so settings without one can be told apart.
    [JsonIgnore]
    public bool ThemeIdSpecified { get; private set; }

    public Difficulty Difficulty { get; set; } = Difficulty.Medium;

    public int Level { get; set; }

    public int UnlockedLevel
    {
        get => _unlocked;
        // Values below 1 are raised to 1, so 0 or -3 become 1.
        set => _unlocked = Math.Max(1, value);
    }

    public bool AutoFullscreen { get; set; } = true;

    // User's pick from the option sound library.
    public string FireSoundId { get; set; } = SoundOptions.DefaultFire;

    public string ReloadSoundId { get; set; } = SoundOptions.DefaultReload;
}

public sealed class PersonalBest
{
    public int Score { get; set; }

    public double Accuracy { get; set; }

    public int BestStreak { get; set; }

    public int Headshots { get; set; }

    public DateTimeOffset AchievedUtc { get; set; }

    /// <summary>
    /// The copy is shallow, but every member is a value type, so the clone shares nothing with the
    /// original.
    /// </summary>
    public PersonalBest Clone() => (PersonalBest)MemberwiseClone();
}
