using EvnoZa.Range.Themes;

namespace EvnoZa.Range.Game;

/// <summary>
/// The round state machine: a round clock, a magazine, reloads and bursts.
/// </summary>
public sealed class GameSession
{
    private readonly Random _rng;

    public enum ShotResult { DryFire, Miss, HostileHit, FriendlyHit, Reloading, Cycling }

    public double TimeLeft { get; private set; }
    public bool Running { get; private set; }
    public bool Paused { get; private set; }
    public bool RoundOver { get; private set; }
    public bool Reloading { get; private set; }
    public double ReloadProgress => Reloading ? Math.Clamp(_reloadT / Weapon.ReloadSeconds, 0, 1) : 0;
    private double _spawnCooldown;
    private double _reloadT;
    /// <summary>True while the weapon can't fire yet: a burst is in flight, not yet settled or in its cooldown, or the minimum shot interval hasn't passed.</summary>
    public bool Cycling => Weapon.IsBurst
        ? _burstOpen || Elapsed - _burstEndAt < Weapon.Burst.Cooldown - 1e-9
        : Elapsed - _lastShotAt < Weapon.MinShotInterval - 1e-9;
    public RoundStats Stats { get; } = new();
    public Difficulty Difficulty { get; private set; } = Difficulty.Medium;
    public DifficultyConfig Config { get; private set; } = DifficultyConfig.For(Difficulty.Medium);

    public WeaponDef Weapon { get; private set; } = LevelCatalog.BuiltInWeapons[0];
    public int Level { get; private set; } = 1;
    /// <summary>Seconds of unpaused play into the round — the reload and cycling gates measure against it.</summary>
    public double Elapsed { get; private set; }
    public int Ammo { get; private set; } = DifficultyConfig.MagSize;
    private double _lastShotAt = double.NegativeInfinity;
    /// <summary>When the last burst's last round was fired — the burst cooldown is measured from here.</summary>
    private double _burstEndAt = double.NegativeInfinity;
    private LevelModifiers _mods;

    /// <summary>Horizontal distance between lid centres within which a civilian spawn counts as near a live hostile.</summary>
    public const double NearHostileDx = 0.25;

    /// <summary>
    /// The burst rolls use their own generator with a seed derived from the main one. For a given
    /// seed, burst drift and jitter therefore don't shift the spawn and variant rolls.
    /// </summary>
    public GameSession(int? seed = null) { _rng = seed is null ? new Random() : new Random(seed.Value); _burstRng = seed is null ? new Random() : new Random(seed.Value * 31 + 7); }

    public void Configure(Difficulty d) => Configure(d, Level, _mods, Weapon);

    public void Configure(Difficulty d, int level, LevelModifiers mods, WeaponDef weapon)
    {
        Difficulty = d;
        Level = Math.Max(1, level);
        _mods = mods;
        Weapon = weapon ?? LevelCatalog.BuiltInWeapons[0];
        Config = DifficultyConfig.For(d).WithLevel(Level, mods);
        Stats.Difficulty = d.ToString();
        // A configure that lands mid-round must not refill the magazine or
        // cancel an in-flight reload.
        if (!Running) { Ammo = Weapon.MagSize; Reloading = false; _reloadT = 0; }
        else Ammo = Math.Min(Ammo, Weapon.MagSize);
    }

    public void Start()
    {
        Stats.Score = 0; Stats.Streak = 0; Stats.BestStreak = 0;
        Stats.Hits = 0; Stats.Misses = 0; Stats.FriendlyHits = 0; Stats.Headshots = 0; Stats.ShotsFired = 0; Stats.MovingHits = 0;
        // Reload and shot timing restart with the round.
        Reloading = false; _reloadT = 0; Elapsed = 0; _lastShotAt = double.NegativeInfinity;
        Stats.Bursts = 0; Stats.FullBursts = 0; Stats.BurstBonus = 0; Stats.BurstDeductions = 0;
        _burstPlanned = _burstFired = 0; _burstOpen = false; _burstEndAt = double.NegativeInfinity; ReloadQueued = false; LastBurst = null;
        Stats.Difficulty = Difficulty.ToString();
        TimeLeft = Config.RoundSeconds;
        Ammo = Weapon.MagSize; Running = true; Paused = false; RoundOver = false; Abandoned = false;
        // The first spawn comes shortly after the round starts, not after a full spawn interval.
        _spawnCooldown = 0.3;
    }

    /// <summary>
    /// True when the round was stopped before its clock ran out. A round that
    /// already ended on the clock is never marked abandoned afterwards.
    /// </summary>
    public bool Abandoned { get; private set; }
    public bool CountsForBest => RoundOver && !Abandoned;

    public void MarkAbandoned()
    {
        // A round that has already ended on the clock, or one that isn't running, is never marked
        // abandoned.
        if (Running && !RoundOver) Abandoned = true;
    }

    public void Stop()
    {
        // A burst in flight is settled with the rounds already fired.
        EndBurstEarly();
        MarkAbandoned();
        Running = false;
        Paused = false;
    }

    /// <summary>
    /// Pause freezes the round clock, the reload and the spawner (Tick returns
    /// at the gate). Pausing outside a running round just clears the flag.
    /// </summary>
    public void SetPaused(bool p)
    {
        // Outside a running round, pause always ends up cleared, whatever value was asked for.
        if (!Running || RoundOver) { Paused = false; return; }
        // Pausing cuts a burst in flight short.
        if (p) EndBurstEarly();
        Paused = p;
    }

    public void TogglePause() => SetPaused(!Paused);

    public void Tick(double dt)
    {
        if (!Running || Paused || RoundOver) return;
        Elapsed += dt;
        // When the reload time is reached, the magazine refills to the weapon's full size. Any
        // time that runs over the reload length is discarded.
        if (Reloading) if ((_reloadT += dt) >= Weapon.ReloadSeconds) { Reloading = false; _reloadT = 0; Ammo = Weapon.MagSize; }
        // This runs before the clock check, so a burst whose last round has been fired settles
        // normally rather than through the early cut-short path.
        CompleteBurstIfDone();       // settles a burst whose last round has been fired
        TimeLeft -= dt;
        // When the clock runs out, the burst in flight is cut short and settled first, and any
        // reload in progress is dropped without refilling the magazine.
        if (TimeLeft <= 0) { EndBurstEarly(); TimeLeft = 0; RoundOver = true; Running = false; Reloading = false; }
        _spawnCooldown -= dt;
    }

    public bool WantSpawn(int aliveCount) => Running && !Paused && !RoundOver && aliveCount < Config.MaxAlive && _spawnCooldown <= 0;

    public void NotifySpawned()
    {
        // The delay is the spawn interval scaled by a factor between 0.75 and 1.25. For example,
        // an interval of 2 s gives a delay between 1.5 s and 2.5 s.
        _spawnCooldown = Config.SpawnInterval * (0.75 + _rng.NextDouble() * 0.5);
    }

    /// <summary>Choose a socket not currently occupied (the occupied set passed by the renderer).</summary>
    public SocketDef? PickSocket(IReadOnlyList<SocketDef> sockets, HashSet<string> occupied, Func<SocketDef, bool>? allowed = null)
    {
        // Occupied sockets block their neighbours too.
        var blocked = new HashSet<string>(occupied);
        foreach (var id in occupied)
        {
            // An occupied id with no matching socket still blocks itself, but it blocks no
            // neighbours.
            var occ = sockets.FirstOrDefault(x => x.Id == id);
            if (occ?.Neighbors is not null)
                foreach (var n in occ.Neighbors) blocked.Add(n);
        }

        IEnumerable<SocketDef> pool = sockets.Where(s => !blocked.Contains(s.Id) && (allowed is null || allowed(s)));
        if (Config.PreferNearMid)
            pool = pool.Where(s => s.DepthTier is "near" or "mid");

        var list = pool.ToList();
        if (list.Count == 0) return null;
        return list[_rng.Next(list.Count)];
    }

    /// <summary>
    /// Pick the next socket, and whether its target should slide.
    ///
    /// A candidate must not be occupied or next to an occupied socket, must be
    /// allowed, and its reservation must not overlap the reservation of any
    /// live target where either of the two slides. Sockets are weighted by
    /// depth tier; civilians are additionally weighted toward sockets near a
    /// live hostile.
    /// </summary>
    public (SocketDef? socket, bool slide) PickSpawn(IReadOnlyList<SocketDef> sockets, IReadOnlyList<(string id, bool slide)> live,
        Func<SocketDef, bool> allowed, Func<SocketDef, bool> slideAllowed, double aspect, double tw, double th,
        bool civ = false, IReadOnlyCollection<string>? liveHostiles = null)
    {
        var byId = sockets.ToDictionary(s => s.Id);
        var blocked = new HashSet<string>(live.Select(l => l.id));
        foreach (var l in live)
            if (byId.TryGetValue(l.id, out var occ) && occ.Neighbors is not null)
                foreach (var n in occ.Neighbors) blocked.Add(n);
        // Live targets on sockets not in the list reserve nothing and cannot block a candidate.
        var liveRes = live.Where(l => byId.ContainsKey(l.id))
            .Select(l => (l.slide, SlidePlan.Reservation(byId[l.id], aspect, l.slide, tw, th))).ToList();
        // Only hostiles whose socket is among the given sockets contribute their lid centre.
        // Unknown ids are ignored, as they are for live targets.
        var hostileX = (liveHostiles ?? []).Where(byId.ContainsKey).Select(id => LidCentre(byId[id])).ToList();

        bool Clear(SocketDef s, bool slide)
        {
            if (blocked.Contains(s.Id) || (allowed is not null && !allowed(s))) return false;
            if (Config.PreferNearMid && s.DepthTier is not ("near" or "mid")) return false;
            var rA = SlidePlan.Reservation(s, aspect, slide, tw, th);
            // Two reservations may overlap when neither target slides. A conflict counts only when
            // at least one of the two moves.
            return !liveRes.Any(o => (slide || o.slide) && SlidePlan.Overlaps(rA, o.Item2));
        }

        // civilians are nudged toward sockets near a live hostile
        double Weight(SocketDef s) => Config.TierWeight(s.DepthTier)
            * (civ && Config.CivNearHostileBias > 0 && hostileX.Any(x => Math.Abs(LidCentre(s) - x) < NearHostileDx) ? 1 + Config.CivNearHostileBias : 1);

        // The slide roll is made only when SlideChance is above zero. If no slide candidate is
        // clear, the pick falls back to a socket with no slide.
        if (Config.SlideChance > 0 && _rng.NextDouble() < Config.SlideChance)
        {
            var cands = sockets
                .Where(s => s.Slide is not null && (slideAllowed is null || slideAllowed(s)) && Clear(s, slide: true))
                .ToList();
            if (cands.Count > 0)
                return (Pick(cands, Weight), true);
        }

        var bare = sockets.Where(s => Clear(s, slide: false)).ToList();
        return bare.Count > 0 ? (Pick(bare, Weight), false) : (null, false);
    }

    private static double LidCentre(SocketDef s) => (s.Lid.LeftX + s.Lid.RightX) * 0.5;

    private SocketDef Pick(List<SocketDef> list, Func<SocketDef, double> weight)
    {
        var ws = list.Select(weight).ToList();
        // When every weight is 1, this falls back to a plain uniform pick.
        if (ws.All(w => Math.Abs(w - 1) < 1e-12)) return list[_rng.Next(list.Count)];
        var roll = _rng.NextDouble() * ws.Sum();
        // This is a roulette-wheel pick. For example, with weights 1, 2 and 1 and a roll of 2.5
        // out of 4, the roll drops to 1.5 after the first entry and to -0.5 after the second, so
        // the second entry is returned.
        for (var i = 0; i < list.Count; i++) { roll -= ws[i]; if (roll < 0) return list[i]; }
        // This is reached only if floating-point rounding leaves the roll at or just above zero
        // after the last weight.
        return list[^1];
    }

    /// <summary>The peek x for a slide lid: fakes stop within the first 35% of the travel.</summary>
    public double PickPeek(SlideDef sd, bool fake) =>
        fake ? sd.PeekMinX + (sd.PeekMaxX - sd.PeekMinX) * 0.35 * _rng.NextDouble()
             : sd.PeekMinX + (sd.PeekMaxX - sd.PeekMinX) * (0.35 + 0.65 * _rng.NextDouble());

    /// <summary>
    /// Friendly targets never fake a peek.
    /// </summary>
    public bool RollFake(bool friendly) => !friendly && Config.FakePeekChance > 0 && _rng.NextDouble() < Config.FakePeekChance;

    public TargetVariant PickVariant(LoadedTheme theme)
    {
        // If the theme has no friendlies, the pick always falls through to a hostile.
        if (_rng.NextDouble() < Config.FriendlyChance && theme.Friendlies.Count > 0)
            return theme.Friendlies[_rng.Next(theme.Friendlies.Count)];
        return theme.Hostiles[_rng.Next(theme.Hostiles.Count)];
    }

    /// <summary>Resolve a shot at a normalized hit (found by the renderer).</summary>
    public ShotResult Fire(bool hitHostile, bool hitFriendly)
    {
        if (!Running || Paused || RoundOver) return ShotResult.Miss;
        var burstRound = false;                  // is this shot one of the burst's rounds?
        if (Weapon.IsBurst && BurstActive)
        {
            // While a burst is in flight, the reload, cycling and ammo checks are skipped. The
            // burst reserved its rounds from the magazine when it started, so each round only has
            // to wait until it is due.
            if (!BurstRoundDue) return ShotResult.Cycling;   // the next round isn't due yet
            burstRound = true;
        }
        else
        {
            if (Reloading) return ShotResult.Reloading;
            if (Cycling) return ShotResult.Cycling;
            // A dry fire stamps the shot time, so the minimum shot interval still spaces out
            // clicks on an empty magazine.
            if (Ammo <= 0) { _lastShotAt = Elapsed; return ShotResult.DryFire; }
            // The round that fires on the trigger press is round 0 of the new burst, so it counts
            // toward _burstFired like every later round.
            if (Weapon.IsBurst) { StartBurst(); burstRound = true; }
        }
        _lastShotAt = Elapsed;
        Ammo--;
        Stats.ShotsFired++;
        if (burstRound) _burstFired++;
        if (hitFriendly)
        {
            Stats.FriendlyHits++; Stats.Misses++; Stats.Streak = 0;
            Stats.Score = Math.Max(0, Stats.Score - DifficultyConfig.FriendlyPenalty);
            // A friendly hit during a burst takes 150 and resets the streak at once, like any
            // other shot, and it is also counted in the burst ledger.
            if (burstRound) _bCiv++;
            return ShotResult.FriendlyHit;
        }
        if (!hitHostile)
        {
            Stats.Misses++;
            // A miss inside a burst leaves the streak alone here. The streak breaks only when the
            // whole burst settles with no hits, and the miss penalty is charged at that point.
            if (burstRound) { _bMiss++; }            // a burst miss is charged when the burst settles
            else Stats.Streak = 0;
            return ShotResult.Miss;
        }
        return ShotResult.HostileHit;
    }

    // ---- bursts: one trigger press → N rounds at a fixed interval ----------------------------
    // The session owns the burst state; the renderer fires each round once it is due.
    private readonly Random _burstRng;                     // rolls for burst drift and jitter
    private int _burstPlanned;                             // rounds actually coming this burst (≤ magazine)
    private int _burstFired;                               // rounds that have been fired
    private int _bHits, _bCiv, _bMiss, _bPts, _bHead;      // hit ledger, settled when the burst completes
    public bool BurstActive => _burstOpen && _burstFired < _burstPlanned;
    private bool _burstOpen;
    private double _burstStart;
    private double _burstDrift;                            // the burst's shared drift
    private double[] _burstJitter = [];                     // per-round jitter, index 0 unjittered
    /// <summary>True once the next round is due — only then does FIRE land it.</summary>
    public bool BurstRoundDue => BurstActive && Running && !Paused && !RoundOver && Elapsed >= _burstStart + _burstFired * Weapon.Burst.Interval - 1e-9;
    /// <summary>Index within the burst of the next round (0 = the one that fires on press).</summary>
    public int BurstRoundIndex => _burstFired;
    /// <summary>Index within the burst of the next round, or 0 when no burst is in flight.</summary>
    public int NextRoundIndex => BurstActive ? _burstFired : 0;
    /// <summary>How many rounds the burst in flight was planned for, or the next burst would have (≤ magazine).</summary>
    public int NextBurstRounds => BurstActive ? _burstPlanned : Math.Min(Weapon.Burst?.Count ?? 1, Ammo);
    /// <summary>Seconds from the next round to the last round of the burst.</summary>
    public double RestOfBurstAfterNext => Weapon.IsBurst ? Math.Max(0, NextBurstRounds - NextRoundIndex - 1) * Weapon.Burst.Interval : 0;
    /// <summary>Rounds the burst in flight was planned for (≤ magazine).</summary>
    public int BurstPlanned => _burstPlanned;
    /// <summary>The shared drift of the burst in flight.</summary>
    public double BurstDrift => _burstDrift;
    /// <summary>
    /// The offset round k of the burst lands at: the burst's shared drift plus that round's own jitter.
    /// Round 0 is the aim point, unjittered.
    /// </summary>
    public (double dx, double dy) RoundOffset(int k) =>
        Weapon.IsBurst && k > 0 ? Weapon.Burst.Offset(k, _burstDrift, k < _burstJitter.Length ? _burstJitter[k] : 0) : (0, 0);
    /// <summary>RoundOffset of the next round.</summary>
    public (double dx, double dy) NextRoundOffset => BurstActive ? RoundOffset(_burstFired) : (0, 0);

    /// <summary>The burst that last completed.</summary>
    public BurstResult? LastBurst { get; private set; }
    /// <summary>A reload pressed mid-burst: it starts the moment the burst completes.</summary>
    public bool ReloadQueued { get; private set; }
    /// <summary>Raised the moment a reload starts (not when it finishes).</summary>
    public event Action? ReloadStarted;

    private void StartBurst()
    {
        var b = Weapon.Burst;
        // A burst can't fire more rounds than the magazine holds.
        _burstPlanned = Math.Min(b.Count, Ammo);
        _burstFired = 0; _burstOpen = true; _burstStart = Elapsed;
        _bHits = _bCiv = _bMiss = _bPts = _bHead = 0;
        // The drift and every round's jitter are rolled once, when the burst starts.
        _burstDrift = b.PickDrift(_burstRng);
        // The jitter array holds one entry per planned round, and entry 0 stays 0 because round 0
        // lands on the aim point.
        _burstJitter = new double[_burstPlanned];
        for (var k = 1; k < _burstPlanned; k++) _burstJitter[k] = b.PickJitter(_burstRng);
        Stats.Bursts++;
    }

    /// <summary>Settle the burst once its last round has been fired. Null when nothing completed.</summary>
    public BurstResult? CompleteBurstIfDone()
    {
        if (!_burstOpen || _burstFired < _burstPlanned) return null;
        _burstOpen = false;
        // Burst rounds set _lastShotAt, so at this point it holds the time of the burst's last
        // round.
        _burstEndAt = _lastShotAt;       // the cooldown is measured from the burst's last round
        var b = Weapon.Burst ?? new BurstDef();
        var rounds = _burstFired;
        // A burst is full only if it ran to the weapon's whole burst count and every round hit. A
        // burst cut short by the magazine, a pause or the clock never earns the bonus, even when
        // all its fired rounds hit.
        var full = rounds == b.Count && _bHits == rounds;        // every round of a full-size burst hit
        var bonus = full ? (int)Math.Round(b.FullBonus * _bPts) : 0;
        var deduct = _bMiss * b.MissPenalty;
        var before = Stats.Score;
        Stats.Score = Math.Max(0, Stats.Score + bonus - deduct);
        if (_bHits == 0) Stats.Streak = 0;                       // a burst of misses breaks the streak
        if (full) Stats.FullBursts++;
        Stats.BurstBonus += bonus;
        // This records the deduction that actually landed after the zero clamp. For example, with
        // a score of 40, no bonus and a deduction of 100, the score becomes 0 and 40 is recorded,
        // not 100.
        Stats.BurstDeductions += before + bonus - Stats.Score;   // what the clamp actually let land
        LastBurst = new BurstResult(rounds, b.Count, _bHits, _bCiv, _bMiss, _bHead, _bPts, bonus, deduct, full);
        // A reload queued during the burst starts now.
        if (ReloadQueued) { ReloadQueued = false; TryReload(); }
        return LastBurst;
    }

    /// <summary>
    /// Cut the burst in flight short: the rounds already fired are settled, the rest are dropped.
    /// Null when no burst was open or none of its rounds had been fired.
    /// </summary>
    public BurstResult? EndBurstEarly()
    {
        if (!_burstOpen) return null;
        // Shrinking the plan to the rounds already fired makes CompleteBurstIfDone treat the burst
        // as finished.
        _burstPlanned = _burstFired;
        // A burst that fired no rounds has nothing to settle, so it closes without a result and
        // LastBurst keeps its previous value.
        if (_burstFired == 0) { _burstOpen = false; return null; }
        return CompleteBurstIfDone();
    }

    /// <summary>
    /// The streak bonus is 5% per hit and caps at 10 hits, so the multiplier ranges from 1.0 to
    /// 1.5.
    /// </summary>
    public double StreakMultiplier => 1 + Math.Min(Stats.Streak, 10) * 0.05;

    /// <summary>Score a hostile hit: tier points scaled by headshot, movement, streak and level.</summary>
    public int RegisterHostileHit(string tier, bool headshot = false, bool moving = false)
    {
        Stats.Hits++;
        if (headshot) Stats.Headshots++;
        if (moving) Stats.MovingHits++;
        Stats.Streak++;
        Stats.BestStreak = Math.Max(Stats.BestStreak, Stats.Streak);
        var pts = Points(tier, headshot, Stats.Streak, moving, Config.ScoreMultiplier);
        Stats.Score += pts;
        // Hits are added to the burst ledger while a burst is open, including the settling moment,
        // so the full-burst bonus can scale off the points scored in that burst.
        if (_burstOpen)   // the ledger of the burst in flight
        {
            _bHits++; _bPts += pts;
            if (headshot) _bHead++;
        }
        return pts;
    }

    public static int Points(string tier, bool headshot, int streak, bool moving = false, double levelMultiplier = 1) =>
        (int)Math.Round(DifficultyConfig.HostileScore(tier) * (headshot ? DifficultyConfig.HeadshotMultiplier : 1) * (moving ? SlidePlan.MovingMultiplier : 1) * (1 + Math.Min(streak, 10) * 0.05) * levelMultiplier);

    public bool TryReload()
    {
        if (!Running || Paused || RoundOver || Reloading) return false;
        // A full magazine never starts a reload, and no reload event is raised for it.
        if (Ammo >= Weapon.MagSize) return false;            // nothing to reload
        // A burst in flight finishes first; the reload starts when it completes.
        if (BurstActive) { ReloadQueued = true; return false; }
        Reloading = true; _reloadT = 0;
        ReloadStarted?.Invoke();
        return true;
    }

    public ScoreEvent ToScoreEvent() => new()
    {
        GameId = WarehouseRangePanel.GameId, Difficulty = Difficulty.ToString(), Score = Stats.Score, Accuracy = Stats.Accuracy,
        Streak = Stats.BestStreak, Hits = Stats.Hits, Misses = Stats.Misses, Headshots = Stats.Headshots, CivHits = Stats.FriendlyHits, ShotsFired = Stats.ShotsFired, MovingHits = Stats.MovingHits, Bursts = Stats.Bursts, FullBursts = Stats.FullBursts, BurstBonus = Stats.BurstBonus, BurstDeductions = Stats.BurstDeductions, Level = Level, WeaponId = Weapon.Id, Timestamp = DateTimeOffset.UtcNow
    };

    public string ScoreSummary =>
        $"L{Level} {Weapon.Name} {Difficulty}  {Stats.Score} pts  {Stats.Accuracy * 100:0}%  hits {Stats.Hits}  headshots {Stats.Headshots}  moving {Stats.MovingHits}  CIV {Stats.FriendlyHits}  best streak {Stats.BestStreak}" +
        (Weapon.IsBurst ? $"  full bursts {Stats.FullBursts}/{Stats.Bursts}" : "");
}
