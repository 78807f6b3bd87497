/*
 * Pins down the rules under the game session with small hand-built inputs: the points formula,
 * presets under level modifiers, burst fire, spawn picking, board and scene geometry, sliding,
 * recoil, HUD and popup layout, settings normalisation, level and theme files, and sound mixing.
 * Burst3 and Sock build a three-round burst weapon and a socket whose lid is 0.1 wide around x.
 * Sessions come from RangeGameTests.Started, so they share its seed and defaults. Files go into a
 * temporary folder for each test instance, removed in Dispose.
 */
using System.Text.Json;
using EvnoZa.Range;
using EvnoZa.Range.Audio;
using EvnoZa.Range.Game;
using EvnoZa.Range.Themes;
using Shot = EvnoZa.Range.Game.GameSession.ShotResult;

namespace DayZHygiene.Tests;

// The rules the Range jobs rest on: scoring, bursts, spawning, layout, level and theme loading, sound mixing.
public sealed class RangeRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("range-rules-").FullName;

    public void Dispose()
    {
        // IOException is ignored at teardown as in the game tests, so a locked file cannot fail a
        // passing test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Three rounds 0.1 s apart, then a 0.2 s cooldown. A full burst adds bonus times its hit
    /// points, and each missed round is charged 10.
    /// </summary>
    private static WeaponDef Burst3(double bonus = 0.5) => new()
    {
        Id = "b3", MagSize = 30,
        Burst = new BurstDef { Count = 3, Interval = 0.1, Cooldown = 0.2, FullBonus = bonus, MissPenalty = 10 },
    };

    /// <summary>
    /// The lid spans x ± 0.05 at height 0.8, and the cover layer shares the socket's id. Neighbours
    /// lists sockets that cannot spawn while this one is taken.
    /// </summary>
    private static SocketDef Sock(string id, double x, string tier = "near", params string[] neighbors) => new()
    {
        Id = id, DepthTier = tier, CoverLayerId = id, Neighbors = neighbors,
        Lid = new LidDef { LeftX = x - 0.05, RightX = x + 0.05, Y = 0.8 },
    };

    [Theory]
    [InlineData("near", false, 0, false, 1.0, 100)]
    [InlineData("mid", false, 0, false, 1.0, 175)]
    [InlineData("far", true, 0, true, 1.0, 495)]       // 275 × 1.5 × 1.2
    [InlineData("other", false, 20, false, 2.0, 300)]  // streak caps at ×1.5
    public void Points_TierHeadshotMovingStreakAndLevel(string tier, bool head, int streak, bool moving, double mult, int pts) =>
        Assert.Equal(pts, GameSession.Points(tier, head, streak, moving, mult));

    [Theory]
    [InlineData(Difficulty.Easy)]
    [InlineData(Difficulty.Medium)]
    [InlineData(Difficulty.Hard)]
    public void LevelModifiers_DefaultsLeaveThePresetAlone(Difficulty d)
    {
        var b = DifficultyConfig.For(d);
        // Default modifiers copy every preset value, set the level number and keep a ×1 score
        // multiplier.
        var c = b.WithLevel(2, new LevelModifiers());
        Assert.Equal((b.MaxAlive, b.FriendlyChance, b.RiseSeconds, b.LingerSeconds, b.HideSeconds, b.SpawnInterval, b.SlideChance, b.SlideInSeconds),
                     (c.MaxAlive, c.FriendlyChance, c.RiseSeconds, c.LingerSeconds, c.HideSeconds, c.SpawnInterval, c.SlideChance, c.SlideInSeconds));
        Assert.Equal((1.0, 2), (c.ScoreMultiplier, c.Level));
    }

    [Fact]
    public void Burst_FullBurstEarnsTheBonus_RoundsWaitTheirInterval()
    {
        var s = RangeGameTests.Started(w: Burst3());
        Assert.Equal(Shot.HostileHit, s.Fire(true, false));
        s.RegisterHostileHit("near");                              // 105
        Assert.Equal(Shot.Cycling, s.Fire(true, false));           // round 1 not due yet
        // The streak rises by one per hit, so the three near hits score 105, 110 and 115 (330 in
        // all). The 0.5 bonus on a full burst adds 165, for a total of 495.
        for (int k = 1; k < 3; k++) { s.Tick(0.1); Assert.True(s.BurstRoundDue); s.Fire(true, false); s.RegisterHostileHit("near"); }
        var r = s.CompleteBurstIfDone()!;
        Assert.True(r.Full);
        Assert.Equal((330, 165), (r.HitPoints, r.Bonus));
        Assert.Equal(495, s.Stats.Score);
        // Three rounds leave 27 of the 30.
        Assert.Equal(27, s.Ammo);
        Assert.True(s.Cycling);                                     // cooldown after the burst
    }

    [Fact]
    public void Burst_MissesAreChargedAtSettle_AndBreakTheStreak()
    {
        var s = RangeGameTests.Started(w: Burst3());
        for (int k = 0; k < 3; k++) { s.Fire(false, false); s.Tick(0.1); }
        // All three rounds miss. The 3 × 10 = 30 deduction is worked out when the burst settles,
        // but nothing is taken because the score is already 0.
        Assert.Equal((0, 0, 3), (s.Stats.Score, s.Stats.Streak, s.LastBurst!.Misses));
        Assert.Equal(30, s.LastBurst.Deduction);
        Assert.Equal(0, s.Stats.BurstDeductions);                  // nothing to take from a score of 0
    }

    [Fact]
    public void Burst_CutShortByPause_GetsNoBonus_AndAQueuedReloadStartsAfterIt()
    {
        var s = RangeGameTests.Started(w: Burst3());
        s.Fire(true, false);
        s.RegisterHostileHit("near");
        // A reload asked for mid-burst is refused but queued. Pausing then cuts the burst at one
        // round with no bonus and starts the queued reload at once.
        Assert.False(s.TryReload());
        Assert.True(s.ReloadQueued);
        s.SetPaused(true);
        Assert.False(s.LastBurst!.Full);
        Assert.Equal((1, 0), (s.LastBurst.Rounds, s.LastBurst.Bonus));
        Assert.True(s.Reloading);
    }

    [Fact]
    public void SemiAuto_MinShotIntervalSpacesShots_AndTheClockDropsAReload()
    {
        var s = RangeGameTests.Started();
        s.Fire(false, false);
        // The second shot comes before the pistol's minimum interval and is refused as Cycling.
        // After 0.1 s it fires as a Miss.
        Assert.Equal(Shot.Cycling, s.Fire(false, false));
        s.Tick(0.1);
        Assert.Equal(Shot.Miss, s.Fire(false, false));
        // 45 − 0.1 − 44.5 leaves 0.4 s. The reload begun then is dropped when the 0.6 s tick ends
        // the round, so the magazine stays at 13.
        s.Tick(44.5);
        Assert.True(s.TryReload());
        s.Tick(0.6);
        Assert.True(s.RoundOver);
        Assert.Equal((false, 13), (s.Reloading, s.Ammo));
    }

    [Fact]
    public void PickSpawn_BlocksNeighbours_AndEasyKeepsToNearAndMid()
    {
        // a lists b as a neighbour, b is mid and c is far.
        var socks = new List<SocketDef> { Sock("a", 0.2, "near", "b"), Sock("b", 0.5, "mid"), Sock("c", 0.8, "far") };
        var s = new GameSession(3);
        s.Configure(Difficulty.Easy);
        for (int i = 0; i < 30; i++)
        {
            // On Easy, thirty picks never choose the far socket and never slide.
            var (pick, slide) = s.PickSpawn(socks, [], _ => true, _ => true, 0.5, 1280, 720);
            Assert.NotEqual("c", pick!.Id);
            Assert.False(slide);
        }
        // With a alive, a is taken, b is blocked as its neighbour and c is far, so Easy picks
        // nothing. On Medium c becomes the only choice.
        Assert.Null(s.PickSpawn(socks, [("a", false)], _ => true, _ => true, 0.5, 1280, 720).socket);
        s.Configure(Difficulty.Medium);
        for (int i = 0; i < 30; i++)
            Assert.Equal("c", s.PickSpawn(socks, [("a", false)], _ => true, _ => true, 0.5, 1280, 720).socket!.Id);
    }

    [Fact]
    public void PickVariant_ThemeWithoutFriendliesGivesHostiles()
    {
        var h = new TargetVariant { Id = "h" };
        var theme = new LoadedTheme { Hostiles = [h], Friendlies = [] };
        var s = RangeGameTests.Started(Difficulty.Hard);
        // Hard may call for friendlies, but with none in the theme every one of twenty draws
        // returns the hostile.
        for (int i = 0; i < 20; i++) Assert.Same(h, s.PickVariant(theme));
    }

    [Fact]
    public void BoardModel_StandsOnItsLidAndScalesWithTheScene()
    {
        var sock = Sock("a", 0.5);
        var m = new BoardModel(sock, 0.5, 1280, 720, 1280, 720);
        // In a 720-px scene Ppm is 200, and the board is 360 high and 180 wide at aspect 0.5. The
        // lid sits at 0.8 × 720 = 576, and Left centres the board on 640: 640 − 90 = 550.
        Assert.Equal((200.0, 360.0, 180.0, 576.0, 416.0, 550.0), (m.Ppm, m.Height, m.Width, m.LidY, m.FullUpTop, m.Left));
        var big = new BoardModel(sock, 0.5, 2560, 1440, 1280, 720);
        // Doubling the scene doubles the board to 720. The lid at 0.8 × 1440 = 1152 minus 320
        // gives a top of 832.
        Assert.Equal((720.0, 832.0), (big.Height, big.FullUpTop));
    }

    [Fact]
    public void SceneView_SocketNeedsWholeBoardOnScreenAndTenPixelsOfHead()
    {
        var v = new SceneView(1280, 720, 1280, 720, 1, 0, 0);
        Assert.True(v.IsUsable(Sock("a", 0.5), 0.5, 0.12));
        // Centred at 0.02 × 1280 = 25.6 px, the 180-px board runs off the left edge.
        Assert.False(v.IsUsable(Sock("edge", 0.02), 0.5, 0.12));
        Assert.False(v.IsUsable(Sock("a", 0.5), 0.5, 0.02));       // 360 px × 0.02 < 10 px of head
        Assert.False(v.IsSlideUsable(Sock("a", 0.5), 0.5, 0.12));  // no slide
    }

    [Fact]
    public void SlidePlan_JourneyAndReservations()
    {
        // Halfway through the one-second slide-in, the eased position E is already 0.875 and still
        // moving. At 1.5 s it rests at 1, and by 3 s the slide is done.
        Assert.Equal((0.875, true), (SlidePlan.At(0.5, 1, 1, 1).E, SlidePlan.At(0.5, 1, 1, 1).Moving));
        Assert.Equal((1.0, false), (SlidePlan.At(1.5, 1, 1, 1).E, SlidePlan.At(1.5, 1, 1, 1).Moving));
        Assert.True(SlidePlan.At(3, 1, 1, 1).Done);
        var a = Sock("a", 0.5);
        a.Slide = new SlideDef { Dir = 1, EdgeX = 0.5, HiddenX = 0.3, PeekMinX = 0.6, PeekMaxX = 0.7 };
        var still = SlidePlan.Reservation(a, 0.5, false, 1280, 720);
        var moving = SlidePlan.Reservation(a, 0.5, true, 1280, 720);
        // A moving slide reserves a wider span than a still one, so it can clash with a socket at
        // 0.65 that the still reservation misses.
        Assert.True(moving.Lo < still.Lo && moving.Hi > still.Hi);
        Assert.False(SlidePlan.Overlaps(still, SlidePlan.Reservation(Sock("b", 0.9), 0.5, false, 1280, 720)));
        Assert.True(SlidePlan.Overlaps(moving, SlidePlan.Reservation(Sock("b", 0.65), 0.5, false, 1280, 720)));
        var m = new BoardModel(a, 0.5, 1280, 720, 1280, 720);
        // Pose's Dx moves the board from its centre at 640 to 0.6 × 1280 = 768, a shift of 128.
        Assert.Equal(0.6 * 1280 - 640, SlidePlan.Pose(m, a.Slide, 0.6, 1, 0, 1280).Dx, 6);
    }

    [Fact]
    public void Recoil_ClimbStacksInsideTheWindowAndRecovers()
    {
        var r = new RecoilModel();
        r.Use(new RecoilDef { KickY = 4, ClimbPerShot = 2, ClimbMax = 3, ClimbWindowSeconds = 0.3, ClimbRecoverSeconds = 0.5, SettleSeconds = 0.1 });
        // Three shots 0.1 s apart fall inside the 0.3 s window. Climb would reach 2 × 3 but stops
        // at ClimbMax 3, on top of the kick of 4.
        r.Shot(); r.Update(0.1); r.Shot(); r.Update(0.1); r.Shot();
        Assert.Equal((0.0, 4 + 3.0), r.Offset(720));               // kick plus capped climb
        // Two seconds outlast both the settle and the climb recovery, so the offset returns to
        // zero.
        r.Update(2);
        Assert.Equal((0.0, 0.0), r.Offset(720));
        // The view is scaled by k and shifted by dx and dy so the recoiled frame still covers
        // every screen edge.
        var (k, dx, dy) = RecoilModel.Transform(10, 0, 1280, 720);
        Assert.True(dx <= 0 && k * 1280 + dx >= 1280 && dy <= 0 && k * 720 + dy >= 720);   // the shifted view still covers
    }

    [Fact]
    public void PipLayout_BigMagazinesStackInEvenRows()
    {
        var m = HudMetrics.For(1600, 900);
        var one = PipLayout.For(15);
        var two = PipLayout.For(30);
        // Fifteen pips fit one row, and thirty split into two rows of fifteen. Width is one row of
        // pip plus gap, and height is two pips and a row gap.
        Assert.Equal((1, 15), (one.Rows, one.CountInRow(0)));
        Assert.Equal((2, 15, 15), (two.Rows, two.CountInRow(0), two.CountInRow(1)));
        Assert.Equal(15 * (m.PipW + m.PipGap), two.Width(m), 6);
        Assert.Equal(2 * two.PipH(m) + two.RowGap(m), two.Height(m), 6);
        // With 16 rounds, the sixteenth lights the first pip of the second row and the second pip
        // there stays dark.
        Assert.True(two.Lit(1, 0, 16) && !two.Lit(1, 1, 16));
    }

    [Fact]
    public void HudAndPopups_PopupStaysClearOfTheHud()
    {
        var m = HudMetrics.For(1280, 720);
        var hud = HudLayout.Estimate(m, 1280, 720, new HudWeapon("AR-15", 30), levels: 3);
        Assert.False(hud.Timer.Intersects(hud.Panel) || hud.Panel.Intersects(hud.Controls));
        var (w, h) = PopupLayout.EstimateSize(m, "+433 HEADSHOT");
        // Tier 0 means the popup keeps its spot, as it does in the open middle of the screen.
        Assert.Equal(0, PopupLayout.Place(640, 500, w, h, m, 1280, 720, hud.All).Tier);
        // Placed at the bottom of the HUD panel, the popup moves to tier 1 to 3. Its swept box,
        // across the whole of its motion, then clears every HUD rectangle.
        var p = PopupLayout.Place(hud.Panel.L + 20, hud.Panel.B, w, h, m, 1280, 720, hud.All);
        Assert.InRange(p.Tier, 1, 3);
        Assert.DoesNotContain(hud.All, r => PopupLayout.Swept(p.X, p.Y, w, h, m).Intersects(r));
    }

    [Fact]
    public void RangeSettings_NormalisesThemeAndUnlock_AndRoundTrips()
    {
        var s = new RangeSettings { ThemeId = "  ", UnlockedLevel = -3, Level = 2, Mute = true };
        // Setting the properties normalises them: a blank theme becomes warehouse and a negative
        // unlock becomes 1.
        Assert.Equal(("warehouse", 1), (s.ThemeId, s.UnlockedLevel));
        var back = JsonSerializer.Deserialize<RangeSettings>(JsonSerializer.Serialize(s))!;
        // FireSoundId defaults to fire_01, and level and mute survive the JSON round trip.
        Assert.Equal((2, true, "fire_01"), (back.Level, back.Mute, back.FireSoundId));
    }

    [Fact]
    public void LevelProgress_BindNeverLowersTheUnlock()
    {
        var cat = LevelCatalog.Load(null);
        // A saved unlock below the current one does not lower it. An unlock of 9 is capped at the
        // catalogue's 3, and a saved level past the unlock falls back to 1.
        Assert.Equal((2, 2), LevelProgress.Bind(cat, 2, 2, new RangeSettings { UnlockedLevel = 1 }));
        Assert.Equal((3, 1), LevelProgress.Bind(cat, 1, 2, new RangeSettings { UnlockedLevel = 9, Level = 1 }));
        Assert.Equal((1, 1), LevelProgress.Bind(cat, 1, 1, new RangeSettings { Level = 3 }));
        // Level 4 lies beyond the three-level catalogue, so it cannot be played.
        Assert.False(LevelProgress.CanPlay(cat, 3, 4));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("""{ "levels": [ { "level": 1 }, { "level": 3 } ] }""")]
    public void LevelCatalog_UnusableFileLeavesTheBuiltInLevel(string? json)
    {
        var path = Path.Combine(_dir, "levels.json");
        // The null case writes no file. The other cases write broken JSON and a list that skips
        // level 2.
        if (json is not null) File.WriteAllText(path, json);
        var cat = LevelCatalog.Load(path);
        // Each case leaves the single built-in level. Any level number, 5 included, gets the first
        // built-in weapon, and the theme lookup matches Warehouse whatever its case.
        Assert.Equal(1, cat.MaxLevel);
        Assert.Same(LevelCatalog.BuiltInWeapons[0], cat.WeaponOf(5));
        Assert.Equal(1, cat.LevelOfTheme("Warehouse"));
        Assert.Null(cat.LevelOfTheme("dock"));
    }

    [Fact]
    public void LevelCatalog_ReadsWeaponsModifiersAndFallsBackOnUnknownWeapon()
    {
        var path = Path.Combine(_dir, "levels.json");
        File.WriteAllText(path, """
            { "weapons": [ { "id": "smg", "name": "SMG", "magSize": 25, "burst": { "count": 4 } } ],
              "levels": [ { "level": 1, "weaponId": "smg", "byDifficulty": { "Hard": { "scoreMultiplier": 2 } } },
                          { "level": 2, "weaponId": "gone", "unlockScore": 10, "unlockDifficulty": "Hard" } ] }
            """);
        var cat = LevelCatalog.Load(path);
        // The burst weapon named by level 1 is read with its magazine size and burst count.
        Assert.Equal((25, true, 4), (cat.WeaponOf(1).MagSize, cat.WeaponOf(1).IsBurst, cat.WeaponOf(1).Burst!.Count));
        // Only Hard gets the multiplier of 2, and Easy keeps ×1.
        Assert.Equal((2.0, 1.0), (cat.Level(1).ModifiersFor(Difficulty.Hard).ScoreMultiplier, cat.Level(1).ModifiersFor(Difficulty.Easy).ScoreMultiplier));
        // The unknown weapon "gone" falls back to the 9mm.
        Assert.Equal("9mm", cat.WeaponOf(2).Id);
        // Level 2 needs Hard and at least 10 points: 50 on Medium fails, and 10 on Hard opens it.
        Assert.Equal(1, cat.UnlockAfterRound(1, 1, Difficulty.Medium, 50, true));
        Assert.Equal(2, cat.UnlockAfterRound(1, 1, Difficulty.Hard, 10, true));
    }

    [Fact]
    public void ThemeCatalog_SkipsBrokenPacks_AndReadMakesPathsAbsolute()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "dock"));
        File.WriteAllText(Path.Combine(_dir, "dock", "theme.json"), """{ "name": "Dock", "hostiles": [ { "id": "h", "image": "t/h.png" } ], "friendlies": [ { "id": "f", "image": "f.png" } ] }""");
        Directory.CreateDirectory(Path.Combine(_dir, "empty"));
        File.WriteAllText(Path.Combine(_dir, "empty", "theme.json"), """{ "id": "empty" }""");
        // The dock pack is listed, while the pack holding only an id is skipped.
        var themes = ThemeCatalog.Available(_dir);
        Assert.Equal(new[] { "dock" }, themes.Select(t => t.Id));
        // With no warehouse pack, Resolve takes the first pack listed.
        Assert.Equal("dock", ThemeCatalog.Resolve("warehouse", themes));   // no default pack: the first one
        Assert.Empty(ThemeCatalog.Available(Path.Combine(_dir, "none")));

        var pack = ThemePack.Read(Path.Combine(_dir, "dock", "theme.json"));
        // Image paths in the pack are resolved against the pack's own folder.
        Assert.Equal(Path.Combine(_dir, "dock", "t", "h.png"), pack.Hostiles[0].AbsolutePath);
        Assert.Equal((false, true), (pack.Hostiles[0].IsFriendly, pack.Friendlies[0].IsFriendly));
        // Reading the pack that has only an id throws InvalidDataException instead of returning a
        // pack.
        Assert.Throws<InvalidDataException>(() => ThemePack.Read(Path.Combine(_dir, "empty", "theme.json")));
    }

    [Theory]
    [InlineData("hit_02", "hit")]
    [InlineData("hit_friendly", "hit_friendly")]
    [InlineData("gunshot3", "gunshot")]
    [InlineData("reload-01", "reload")]
    [InlineData("01", "01")]
    public void SfxEngine_BaseNameDropsOnlyATrailingNumber(string file, string name) => Assert.Equal(name, SfxEngine.BaseName(file));

    [Theory]
    [InlineData("fire_01", true)]
    [InlineData("fire_1", false)]
    [InlineData("fire_001", false)]
    [InlineData("_01", false)]
    [InlineData("hit_friendly", false)]
    public void SoundOptions_IdsEndInTwoDigits(string id, bool ok) => Assert.Equal(ok, SoundOptions.IsOptionId(id));

    private float[] Mix(SfxEngine e, int samples)
    {
        var buf = new float[samples];
        // Samples are read straight from the engine's mixer, so no audio device is needed.
        e.Mixer.Read(buf, 0, samples);
        return buf;
    }

    [Fact]
    public void SfxEngine_MixesVoices_RestartsWithoutOverlap_DelaysAndMutes()
    {
        RangeGameTests.Wav(Path.Combine(_dir, "hit.wav"));
        var e = new SfxEngine(0);
        e.LoadFolder(_dir);
        // With the last argument true, two plays stack to 0.25 + 0.25 = 0.5.
        e.Play("hit", 1, 0, false, true);
        e.Play("hit", 1, 0, false, true);
        Assert.Equal(0.5, Mix(e, 8)[0], 3);
        e.StopAll();
        e.Play("hit", 1, 0, false, true);
        // With the last argument false, the second play restarts the sound instead of overlapping
        // it, leaving 0.25.
        e.Play("hit", 1, 0, false, false);
        Assert.Equal(0.25, Mix(e, 8)[0], 3);
        e.StopAll();
        e.Play("hit", 0.5, 1, false, true);                     // 1 ms = 44 frames of silence
        var d = Mix(e, 200);
        // Index 88 is the first sound value, 44 frames × 2 interleaved values per frame. Volume
        // 0.5 × 0.25 gives 0.125.
        Assert.Equal((0.0, 0.125), (d[87], Math.Round(d[88], 3)));
        e.StopAll();
        // An unknown name plays nothing, and once Mute is set the next play is silent too.
        e.Play("nothing", 1, 0, true, true);
        e.Mute = true;
        e.Play("hit", 1, 0, true, true);
        Assert.All(Mix(e, 8), x => Assert.Equal(0, x));
    }
}
