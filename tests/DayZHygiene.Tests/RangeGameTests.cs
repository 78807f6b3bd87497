/*
 * Exercises the game session, level catalogue, personal-best book, theme catalogue and sound
 * player together, mostly through Started, which builds a seeded session, configures it and begins
 * a round. Time advances only through Tick, so the clock, spawning, reloads and shot spacing are
 * traced step by step without real waiting. Each test instance owns a temporary folder, made when
 * the field initialises and deleted in Dispose, for generated WAV files. Started and Wav are
 * internal because the rules tests reuse them.
 */
using System.Text.Json;
using EvnoZa.Range;
using EvnoZa.Range.Audio;
using EvnoZa.Range.Game;
using EvnoZa.Range.Themes;
using Shot = EvnoZa.Range.Game.GameSession.ShotResult;

namespace DayZHygiene.Tests;

// One test per job of the Range game, through its WPF-free parts as the panel joins them, on the
// data shipped to the output folder (data/range).
public sealed class RangeGameTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("range-").FullName;

    public void Dispose()
    {
        // A file still held open raises IOException here; swallowing it keeps teardown from
        // failing a test that passed, while other exceptions still surface.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Seed 7 makes the session's random choices repeat from run to run. With no weapon given it
    /// takes the first built-in weapon, which these tests treat as the 9mm with a 15-round magazine
    /// (one shot leaves 14).
    /// </summary>
    internal static GameSession Started(Difficulty d = Difficulty.Medium, WeaponDef? w = null, int level = 1)
    {
        var s = new GameSession(7);
        // Default LevelModifiers leave the difficulty preset unchanged, as the rules tests check.
        s.Configure(d, level, new LevelModifiers(), w ?? LevelCatalog.BuiltInWeapons[0]);
        s.Start();
        return s;
    }

    [Fact]
    public void Round_StartsAndRunsOutOnTheClock()
    {
        var s = Started();
        Assert.True(s.Running);
        Assert.Equal(45, s.TimeLeft);
        // After 0.31 s with no live targets the session asks for a spawn. Once NotifySpawned
        // reports one, it does not ask again straight away.
        s.Tick(0.31);
        Assert.True(s.WantSpawn(0));
        s.NotifySpawned();
        Assert.False(s.WantSpawn(0));

        // Steps of 0.05 s run until the round ends. The 2000-step cap covers 100 s, far past the
        // 45 s clock, so a broken clock fails the asserts instead of hanging the test.
        for (int i = 0; i < 2000 && !s.RoundOver; i++) s.Tick(0.05);

        Assert.True(s.RoundOver);
        Assert.False(s.Running);
        Assert.Equal(0, s.TimeLeft);
        Assert.True(s.CountsForBest);
        // After the round, Fire returns Miss without counting a shot.
        Assert.Equal(Shot.Miss, s.Fire(true, false));
        Assert.Equal(0, s.Stats.ShotsFired);
        var ev = s.ToScoreEvent();
        Assert.Equal(("Medium", "9mm", 1), (ev.Difficulty, ev.WeaponId, ev.Level));
    }

    [Fact]
    public void Round_StoppedEarly_IsAbandonedAndDoesNotCount()
    {
        var s = Started();
        // Stopping with time still left marks the round abandoned, and an abandoned round is kept
        // out of personal bests.
        s.Tick(1);
        s.Stop();
        Assert.True(s.Abandoned);
        Assert.False(s.CountsForBest);
    }

    [Fact]
    public void Shoot_Hostile_ScoresTierHeadshotAndStreak()
    {
        var s = Started();
        Assert.Equal(Shot.HostileHit, s.Fire(true, false));
        // 275 × 1.5 × 1.05 is 433.125, which comes back as the whole number 433 and is added to
        // Score.
        Assert.Equal(433, s.RegisterHostileHit("far", headshot: true));   // 275 × 1.5 × 1.05
        Assert.Equal(14, s.Ammo);
        Assert.Equal((433, 1, 1, 1), (s.Stats.Score, s.Stats.Hits, s.Stats.Headshots, s.Stats.Streak));
        Assert.Equal(1.0, s.Stats.Accuracy);
    }

    [Fact]
    public void Shoot_Friendly_Takes150AndBreaksTheStreak()
    {
        var s = Started();
        s.Fire(true, false);
        s.RegisterHostileHit("near");            // 105
        // The tick clears the pistol's minimum shot interval, so the next Fire is not refused as
        // Cycling.
        s.Tick(0.2);
        // The friendly hit costs 150, but 105 − 150 = −45 leaves Score at 0, so the score does not
        // go below zero. The friendly shot also counts as a miss and resets the streak.
        Assert.Equal(Shot.FriendlyHit, s.Fire(false, true));
        Assert.Equal((0, 0, 1, 1), (s.Stats.Score, s.Stats.Streak, s.Stats.FriendlyHits, s.Stats.Misses));
    }

    [Fact]
    public void Shoot_Miss_CountsAndBreaksTheStreak()
    {
        var s = Started();
        s.Fire(true, false);
        s.RegisterHostileHit("mid");
        s.Tick(0.2);
        Assert.Equal(Shot.Miss, s.Fire(false, false));
        Assert.Equal((0, 1, 2), (s.Stats.Streak, s.Stats.Misses, s.Stats.ShotsFired));
        // One hit out of two shots fired gives an accuracy of 0.5.
        Assert.Equal(0.5, s.Stats.Accuracy);
    }

    [Fact]
    public void DryFire_ThenReload_RefillsAfterReloadSeconds()
    {
        // A two-round magazine, a one-second reload and 0.1 s shot spacing keep the timing easy to
        // trace. Each 0.15 s tick clears the spacing before the next shot.
        var s = Started(w: new WeaponDef { MagSize = 2, ReloadSeconds = 1, MinShotInterval = 0.1 });
        s.Fire(false, false); s.Tick(0.15);
        s.Fire(false, false); s.Tick(0.15);
        // With the magazine empty, Fire returns DryFire and does not add to ShotsFired.
        Assert.Equal(Shot.DryFire, s.Fire(true, false));
        Assert.Equal(2, s.Stats.ShotsFired);

        int started = 0;
        s.ReloadStarted += () => started++;
        Assert.True(s.TryReload());
        Assert.Equal(1, started);
        Assert.Equal(Shot.Reloading, s.Fire(true, false));
        // Half a second into the one-second reload, progress reads 0.5. The next 0.6 s carries it
        // past 1.0, which ends the reload and refills to MagSize.
        s.Tick(0.5);
        Assert.Equal(0.5, s.ReloadProgress, 3);
        s.Tick(0.6);
        Assert.False(s.Reloading);
        Assert.Equal(2, s.Ammo);
        Assert.False(s.TryReload());             // a full magazine never reloads
    }

    [Fact]
    public void Pause_FreezesClockShotsAndReload()
    {
        var s = Started();
        s.Tick(1);
        s.Fire(false, false);
        s.TogglePause();
        double left = s.TimeLeft;
        // A five-second tick while paused leaves TimeLeft untouched, so pause freezes the clock.
        s.Tick(5);
        Assert.Equal(left, s.TimeLeft);
        // While paused, Fire returns Miss without counting a shot, and TryReload is refused.
        Assert.Equal(Shot.Miss, s.Fire(true, false));
        Assert.Equal(1, s.Stats.ShotsFired);
        Assert.False(s.TryReload());
        s.TogglePause();
        s.Tick(1);
        // After resuming, one second comes off the clock again. Precision 6 allows for
        // floating-point drift in the subtraction.
        Assert.Equal(left - 1, s.TimeLeft, 6);
        s.Stop();
        s.SetPaused(true);
        Assert.False(s.Paused);                   // no pause outside a round
    }

    [Theory]
    [InlineData(Difficulty.Easy, 60, 2)]
    [InlineData(Difficulty.Medium, 45, 2)]
    [InlineData(Difficulty.Hard, 35, 3)]
    public void Difficulty_SetsRoundLengthAndTargets(Difficulty d, double seconds, int maxAlive)
    {
        var s = Started(d);
        Assert.Equal(seconds, s.TimeLeft);
        // Hard allows three live targets at once, while Easy and Medium allow two.
        Assert.Equal(maxAlive, s.Config.MaxAlive);
        Assert.Equal(d.ToString(), s.Stats.Difficulty);
    }

    [Fact]
    public void Difficulty_ChangedMidRound_KeepsTheMagazine()
    {
        var s = Started();
        s.Fire(false, false);
        // Changing difficulty mid-round swaps the preset but leaves the 14 rounds in the magazine.
        s.Configure(Difficulty.Hard);
        Assert.Equal(14, s.Ammo);
        Assert.Equal(Difficulty.Hard, s.Difficulty);
    }

    [Fact]
    public void Levels_ShippedCatalogue_UnlocksForwardOnAQualifyingRound()
    {
        // A null path reads the shipped catalogue: three levels, with only level 1 open at first.
        var cat = LevelCatalog.Load(null);
        Assert.Equal(3, cat.MaxLevel);
        Assert.Equal(new[] { true, false, false }, cat.Infos(1).Select(i => i.Unlocked));
        Assert.False(LevelProgress.CanPlay(cat, 1, 2));

        var l2 = cat.Level(2);
        // The first argument is the current unlock. It stays at 1 for a score one point short, an
        // Easy round or a round that does not count. Meeting UnlockScore on Medium opens level 2,
        // and an unlock already at 3 stays 3.
        Assert.Equal(1, cat.UnlockAfterRound(1, 1, Difficulty.Medium, l2.UnlockScore - 1, true));
        Assert.Equal(1, cat.UnlockAfterRound(1, 1, Difficulty.Easy, 99999, true));
        Assert.Equal(1, cat.UnlockAfterRound(1, 1, Difficulty.Hard, 99999, false));
        Assert.Equal(2, cat.UnlockAfterRound(1, 1, Difficulty.Medium, l2.UnlockScore, true));
        Assert.Equal(3, cat.UnlockAfterRound(3, 1, Difficulty.Hard, 99999, true));
        Assert.True(LevelProgress.CanPlay(cat, 2, 2));
        var req = cat.RequirementText(l2, Difficulty.Easy);
        Assert.Contains("Score", req);
        Assert.Contains("to unlock", req);

        // Level 3 plays the burst carbine with its modifiers.
        var s = new GameSession(7);
        // Level 3 needs its own modifiers and weapon, which Started cannot pass, so this session
        // is built by hand.
        s.Configure(Difficulty.Medium, 3, cat.Level(3).ModifiersFor(Difficulty.Medium), cat.WeaponOf(3));
        s.Start();
        Assert.True(s.Weapon.IsBurst);
        Assert.Equal((3, 30, 1.4), (s.Level, s.Ammo, s.Config.ScoreMultiplier));
        Assert.Equal(147, s.RegisterHostileHit("near"));   // 100 × 1.05 × 1.4
    }

    [Fact]
    public void PersonalBests_RoundsKeepTheBestAndSurviveSettings()
    {
        var book = new PersonalBestBook();
        string key = PersonalBestBook.LevelKey(1, Difficulty.Medium);
        var first = new ScoreEvent { Score = 500, Accuracy = 0.5 };
        // ApplyRound returns true only when the round sets a new best. PreviousBest stays null on
        // the first round and records 500 for the lower one.
        Assert.True(book.ApplyRound(key, first, true));
        Assert.Null(first.PreviousBest);
        var lower = new ScoreEvent { Score = 400 };
        Assert.False(book.ApplyRound(key, lower, true));
        Assert.Equal(500, lower.PreviousBest);
        // A round that does not count is ignored even though 900 beats the best.
        Assert.False(book.ApplyRound(key, new ScoreEvent { Score = 900 }, counts: false));

        // Settings are round-tripped through System.Text.Json to show that bests and difficulty
        // survive saving.
        var json = JsonSerializer.Serialize(new RangeSettings { Bests = book.Snapshot(), Difficulty = Difficulty.Hard });
        var back = JsonSerializer.Deserialize<RangeSettings>(json)!;
        var again = new PersonalBestBook();
        again.Merge(back.Bests);
        // LevelKey builds keys in the form "LEVEL1:Medium".
        Assert.Equal(500, again.Get("LEVEL1:Medium")!.Score);
        Assert.Equal(Difficulty.Hard, back.Difficulty);

        // A pre-level theme best folds into level 1.
        again.Merge(new Dictionary<string, PersonalBest> { [PersonalBestBook.Key("Warehouse", Difficulty.Hard)] = new() { Score = 700 } });
        // The legacy key is built from "Warehouse" but is found by "warehouse", and its 700 moves
        // to level 1's Hard key.
        Assert.True(again.MigrateLegacy("warehouse", 1));
        Assert.Equal(700, again.Get(PersonalBestBook.LevelKey(1, Difficulty.Hard))!.Score);
    }

    [Fact]
    public void Themes_ShippedPackIsListedResolvedAndPlayable()
    {
        var themes = ThemeCatalog.Available(null);
        Assert.Contains(themes, t => t.Id == "warehouse");
        // Resolve matches ids whatever their case, and an unknown id falls back to the warehouse
        // pack.
        Assert.Equal("warehouse", ThemeCatalog.Resolve("WAREHOUSE", themes));
        Assert.Equal("warehouse", ThemeCatalog.Resolve(new RangeSettings { ThemeId = "nope" }.ThemeId, themes));
        Assert.Equal(new RangeSettings().ThemeId, LevelCatalog.Load(null).Level(1).ThemeId);

        var pack = ThemePack.Read(Path.Combine(themes.Single(t => t.Id == "warehouse").Dir, ThemePack.FileName));
        var (tw, th) = (pack.Resolution.Width, pack.Resolution.Height);
        // Every socket needs a unique id and its own cover layer, and every cover layer it names
        // must exist among the covers.
        Assert.Equal(pack.Sockets.Count, pack.Sockets.Select(s => s.Id).Distinct().Count());
        Assert.Equal(pack.Sockets.Count, pack.Sockets.Select(s => s.CoverLayerId).Distinct().Count());
        Assert.All(pack.Sockets, s => Assert.Contains(pack.Covers, c => c.Id == s.CoverLayerId));
        // The background and every cover must match the theme resolution so the layers line up.
        Assert.Equal((tw, th), PngSize(pack.PathOf(pack.Background)));
        Assert.All(pack.Covers, c => Assert.Equal((tw, th), PngSize(pack.PathOf(c.Image))));
        Assert.NotEmpty(pack.Hostiles);
        Assert.All(pack.Hostiles.Concat(pack.Friendlies), v => Assert.True(PngSize(v.AbsolutePath).W > 0));
        Assert.All(pack.Friendlies, v => Assert.True(v.IsFriendly));

        // Every socket is usable in a window of the theme's own size, and the slide socket can slide.
        var head = pack.Hostiles.Min(v => v.Hitzones!.Head!.MaxV - Math.Max(0, v.Hitzones.Head.Cy - v.Hitzones.Head.Ry));
        var (bw, bh) = PngSize(pack.Hostiles[0].AbsolutePath);
        // The window is the theme's own size, with the HUD's top band kept free.
        var view = SceneView.Compute(tw, th, tw, th, pack.Sockets, bw / bh, head, HudMetrics.For(tw, th).TopBand);
        Assert.All(pack.Sockets, s => Assert.True(view.IsUsable(s, bw / bh, head), s.Id));
        Assert.Contains(pack.Sockets, s => view.IsSlideUsable(s, bw / bh, head));
    }

    internal static (double W, double H) PngSize(string path)
    {
        var b = File.ReadAllBytes(path);
        // 0x89 is the first byte of the PNG signature.
        Assert.Equal(0x89, b[0]);
        // Width and height are big-endian 32-bit values at offsets 16 and 20, in the IHDR chunk
        // after the 8-byte signature and the chunk's length and type.
        return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
    }

    /// <summary>
    /// Writes a mono, 16-bit, 44.1 kHz WAV of frames samples, all equal to value, creating the
    /// folder first. The mixing tests rely on that constant level. Disposing the writer finishes
    /// the file.
    /// </summary>
    internal static void Wav(string path, int frames = 100, float value = 0.25f)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(44100, 16, 1));
        for (int i = 0; i < frames; i++) w.WriteSample(value);
    }

    [Fact]
    public void Sounds_OptionIdsComeFromTheLoadedOptionsFolder()
    {
        // The set includes numbered hit files, an options file with a single digit, and a file in
        // a weapons subfolder.
        foreach (var f in new[] { "hit_01", "hit_02", "hit_friendly", "options/fire_02", "options/fire_01", "options/fire_1", "options/reload_01", "weapons/ar15_burst3" })
            Wav(Path.Combine(_dir, f + ".wav"));
        var sfx = new SfxPlayer();
        sfx.LoadFolder(_dir);

        // Only files in options/ ending in two digits become option ids, returned in sorted order,
        // so fire_1 is left out.
        Assert.Equal(new[] { "fire_01", "fire_02" }, sfx.OptionIds("fire_"));
        Assert.Equal(new[] { "reload_01" }, sfx.OptionIds("reload_"));
        // The numbered hit files load under the shared name "hit", while the weapons file keeps
        // its full name ar15_burst3.
        Assert.True(sfx.Has("hit") && sfx.Has("hit_friendly") && sfx.Has("ar15_burst3"));
        Assert.False(sfx.Has("hit_01"));
        Assert.Equal("Fire 01 — 9mm pistol (Walther PPQ)", SoundOptions.Describe(sfx.OptionIds("fire_")[0]));

        // Loading a folder that does not exist clears the options loaded before.
        sfx.LoadFolder(Path.Combine(_dir, "missing"));
        Assert.Empty(sfx.OptionIds("fire_"));
    }
}
