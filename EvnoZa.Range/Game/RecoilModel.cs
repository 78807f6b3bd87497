namespace EvnoZa.Range.Game;

/// <summary>Camera-jolt recoil. Kick is a quick decaying per-shot pulse; climb accumulates over a cluster of
/// shots and recovers once you stop.</summary>
public sealed class RecoilModel
{
    private RecoilDef _recoil = new();
    private double _kickT;          // 1→0 decay envelope (kick)
    private double _climb;          // accumulated climb offset
    /// <summary>
    /// Starts far beyond any climb window, so the first shot after a reset adds kick but no climb.
    /// </summary>
    private double _sinceShot = 1e9;

    /// <summary>Adopt the active weapon's recoil (null → neutral zeros) and drop any shake.</summary>
    public void Use(RecoilDef r) { _recoil = r ?? new RecoilDef(); Reset(); }

    public void Reset() { _kickT = 0; _climb = 0; _sinceShot = 1e9; }

    /// <summary>Register one fired round. Climb stacks only while shots cluster inside ClimbWindowSeconds.</summary>
    public void Shot()
    {
        // Climb grows by ClimbPerShot only when this shot comes within ClimbWindowSeconds of the
        // previous one, and never beyond ClimbMax.
        if (_recoil.ClimbPerShot > 0 && _sinceShot <= _recoil.ClimbWindowSeconds) _climb = Math.Min(_recoil.ClimbMax, _climb + _recoil.ClimbPerShot);
        _kickT = 1;
        _sinceShot = 0;
    }

    /// <summary>Advance the decay by dt seconds.</summary>
    public void Update(double dt)
    {
        if (dt <= 0) return;
        _sinceShot += dt;
        // Kick falls linearly to zero over SettleSeconds, so 0.2 s at 60 fps takes 12 frames. The
        // 0.001 floor keeps a zero setting from dividing by zero.
        _kickT = Math.Max(0, _kickT - dt / Math.Max(0.001, _recoil.SettleSeconds));
        // Recovery waits until the window has passed, then drains a full ClimbMax in
        // ClimbRecoverSeconds.
        if (_sinceShot > _recoil.ClimbWindowSeconds && _climb > 0) _climb = Math.Max(0, _climb - dt * (_recoil.ClimbMax > 0 ? _recoil.ClimbMax : 1) / Math.Max(0.001, _recoil.ClimbRecoverSeconds));
    }

    public bool Active => _kickT > 0 || _climb > 0;

    /// <summary>Height scale against a 720-px reference, clamped to [0.45, 1.5].</summary>
    public static double FieldScale(double h) => Math.Clamp(h / 720.0, 0.45, 1.5);

    /// <summary>Current jolt in field units: kick plus climb, scaled by screen height.</summary>
    public (double x, double y) Offset(double h)
    {
        double scale = FieldScale(h);
        return (_recoil.KickX * _kickT * scale, (_recoil.KickY * _kickT + _climb) * scale);
    }

    /// <summary>Upper bound on |Offset| for screen height h, for the edge-overscan contract.</summary>
    public static double MaxOffset(RecoilDef r, double h) =>
        Math.Max(Math.Abs(r.KickX), Math.Abs(r.KickY) + r.ClimbMax) * FieldScale(h);

    /// <summary>Zoom k and shift (dx, dy) that keep a w×h view covered while it is offset by (ox, oy).</summary>
    public static (double k, double dx, double dy) Transform(double ox, double oy, double w, double h)
    {
        // Scaling about the centre by k grows each side by at least the larger offset: 1280×720
        // offset by 10 gives k ≈ 1.028, exactly 10 px on the short axis.
        double k = 1 + 2 * Math.Max(Math.Abs(ox), Math.Abs(oy)) / Math.Max(1, Math.Min(w, h));
        return (k, ox + (1 - k) * w / 2, oy + (1 - k) * h / 2);
    }

    /// <summary>Field coordinates → shifted-canvas (screen) coordinates under transform t.</summary>
    public static (double x, double y) ToScreen(double fx, double fy, (double k, double dx, double dy) t)
        => (fx * t.k + t.dx, fy * t.k + t.dy);
    /// <summary>Exact inverse of ToScreen(t) for any k>0.</summary>
    public static (double x, double y) ToField(double sx, double sy, (double k, double dx, double dy) t)
        => ((sx - t.dx) / t.k, (sy - t.dy) / t.k);
}
