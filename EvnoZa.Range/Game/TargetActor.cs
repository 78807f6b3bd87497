using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using EvnoZa.Range.Themes;

namespace EvnoZa.Range.Game;

/// <summary>How a showcase board slides: its lid, where it peeks and the three legs of the journey.</summary>
public sealed record SlideSpec(SlideDef Def, double PeekX, double InSeconds, double LingerSeconds, double OutSeconds, bool Fake);

/// <summary>
/// One live board in the scene. A rise-only board comes up from behind its lid, lingers and sinks
/// back; a slide board travels out from behind its occluder along <see cref="SlidePlan"/>. A hit
/// folds the board back toward its lid, held until the burst in flight has landed.
/// All coordinates are scene px.
/// </summary>
public sealed class TargetActor
{
    /// <summary>Seconds a hit board takes to fold down.</summary>
    public const double FoldSeconds = 0.18;
    /// <summary>Board texels at or above this alpha take hits.</summary>
    public const byte SolidAlpha = 64;
    private const double FoldDepth = 0.92;   // how far a folded board collapses (0 none, 1 flat)

    private readonly TargetVariant _variant;
    private readonly (byte[] A, int W, int H) _alpha;
    private readonly double _rise, _linger, _hide, _aspect;
    private readonly Canvas _root = new() { IsHitTestVisible = false };
    private readonly Canvas _board = new() { IsHitTestVisible = false };
    private readonly Image _img;
    private readonly ScaleTransform _foldXf = new();
    private readonly SkewTransform _skewXf = new();
    private readonly List<(Ellipse dot, double u, double v)> _holes = new();
    private double _t, _hitT, _hold, _fold, _top, _sceneW, _sceneH;
    private bool _moving;

    public TargetActor(SocketDef socket, TargetVariant variant, BitmapSource lit, (byte[] A, int W, int H) alpha,
        double riseSeconds, double lingerSeconds, double hideSeconds, double sceneW, double sceneH, SlideSpec? slide)
    {
        Socket = socket;
        Slide = slide;
        _variant = variant;
        _alpha = alpha;
        _rise = Math.Max(0.01, riseSeconds);
        _linger = Math.Max(0, lingerSeconds);
        _hide = Math.Max(0.01, hideSeconds);
        _aspect = alpha.H > 0 ? (double)alpha.W / alpha.H : 0.5;
        _img = new Image { Source = lit, Stretch = Stretch.Fill, IsHitTestVisible = false };
        RenderOptions.SetBitmapScalingMode(_img, BitmapScalingMode.HighQuality);
        _board.Children.Add(_img);
        var xf = new TransformGroup();
        xf.Children.Add(_foldXf);
        xf.Children.Add(_skewXf);
        _board.RenderTransform = xf;
        _root.Children.Add(_board);
        Model = null!;
        Relayout(sceneW, sceneH);
    }

    public UIElement Root => _root;
    public SocketDef Socket { get; }
    public BoardModel Model { get; private set; }
    public BoardPose Pose { get; private set; } = new(0, 0, 1, 0);
    public SlideSpec? Slide { get; }
    /// <summary>How far the board is out, 0 hidden to 1 fully up.</summary>
    public double Show { get; private set; }
    public TargetPhase Phase { get; private set; } = TargetPhase.Rising;
    public bool IsSlide => Slide is not null;
    public bool IsFriendly => _variant.IsFriendly;
    /// <summary>True while a slide board travels (not while it rests, and never once hit).</summary>
    public bool IsMoving => IsSlide && _moving && Phase != TargetPhase.HitFold;
    public string DepthTier => Socket.DepthTier;

    public void Update(double dt)
    {
        if (Phase == TargetPhase.Dead) return;
        if (Phase == TargetPhase.HitFold)
        {
            _hitT += dt;
            _fold = Math.Min(1, _hitT / FoldSeconds);
            if (_hitT >= Math.Max(FoldSeconds, _hold)) { Phase = TargetPhase.Dead; Show = 0; }
            Apply();
            return;
        }
        _t += dt;
        if (Slide is { } sp)
        {
            var s = SlidePlan.At(_t, sp.InSeconds, sp.LingerSeconds, sp.OutSeconds);
            Phase = s.Done ? TargetPhase.Dead
                : _t < sp.InSeconds ? TargetPhase.Rising
                : _t < sp.InSeconds + sp.LingerSeconds ? TargetPhase.Lingering : TargetPhase.Hiding;
            _moving = s.Moving;
            Show = s.E;
            _top = Model.FullUpTop;
            Pose = SlidePlan.Pose(Model, sp.Def, sp.PeekX, s.E, s.LeanDeg, _sceneW);
        }
        else
        {
            // Rise eases out, the sink eases in.
            if (_t < _rise) { Phase = TargetPhase.Rising; double a = _t / _rise; Show = 1 - (1 - a) * (1 - a); }
            else if (_t < _rise + _linger) { Phase = TargetPhase.Lingering; Show = 1; }
            else if (_t < _rise + _linger + _hide) { Phase = TargetPhase.Hiding; double a = (_t - _rise - _linger) / _hide; Show = 1 - a * a; }
            else { Phase = TargetPhase.Dead; Show = 0; }
            _moving = Phase is TargetPhase.Rising or TargetPhase.Hiding;
            _top = Model.LidY - Show * (Model.LidY - Model.FullUpTop);
            Pose = new BoardPose(0, 0, 1, 0);
        }
        Apply();
    }

    public void Relayout(double sceneW, double sceneH)
    {
        _sceneW = sceneW; _sceneH = sceneH;
        Model = new BoardModel(Socket, _aspect, sceneW, sceneH, Socket.ThemeW, Socket.ThemeH);
        // The lid hides everything below its line; a slide board also only shows on its visible side.
        const double Far = 1e5;
        double l = -Far, r = Far;
        if (Slide is { } sp)
        {
            if (sp.Def.Dir > 0) l = sp.Def.EdgeX * sceneW;
            else r = sp.Def.EdgeX * sceneW;
        }
        _root.Clip = new RectangleGeometry(new Rect(l, -Far, r - l, Far + Model.LidY));
        Update(0);
    }

    /// <summary>
    /// Whether a scene point lands on the board's solid part above the lid, with its image
    /// coordinates (u across, v down, 0-1). A folding board takes hits only while its fold is within
    /// <paramref name="foldTolerance"/>; -1 refuses them all.
    /// </summary>
    public bool HitTest(Point scenePoint, out double u, out double v, double foldTolerance)
    {
        u = v = 0;
        if (Phase == TargetPhase.Dead) return false;
        if (Phase == TargetPhase.HitFold && (foldTolerance < 0 || _fold > foldTolerance)) return false;
        if (scenePoint.Y > Model.LidY) return false;
        if (Slide is { } sp && !SlidePlan.OnVisibleSide(sp.Def, scenePoint.X, _sceneW)) return false;
        // Undo the lean, then the fold; both pivot on the lid line.
        double x = scenePoint.X - Pose.Skew * (scenePoint.Y - Model.LidY);
        double y = Model.LidY + (scenePoint.Y - Model.LidY) / (1 - FoldDepth * _fold);
        u = (x - Model.Left - Pose.Dx) / Model.Width;
        v = (y - _top) / Model.Height;
        if (u < 0 || u >= 1 || v < 0 || v >= 1 || _alpha.W <= 0 || _alpha.H <= 0) return false;
        int ax = Math.Min(_alpha.W - 1, (int)(u * _alpha.W)), ay = Math.Min(_alpha.H - 1, (int)(v * _alpha.H));
        return _alpha.A[ay * _alpha.W + ax] >= SolidAlpha;
    }

    public void AddBulletHole(double u, double v)
    {
        var dot = new Ellipse { Fill = new SolidColorBrush(Color.FromArgb(230, 20, 18, 16)), IsHitTestVisible = false };
        _board.Children.Add(dot);
        _holes.Add((dot, u, v));
        Apply();
    }

    /// <summary>Starts the fold; a board already folding is held at least <paramref name="holdSeconds"/> more.</summary>
    public void TriggerHit(double holdSeconds)
    {
        if (Phase == TargetPhase.Dead) return;
        if (Phase == TargetPhase.HitFold) { _hold = Math.Max(_hold, _hitT + holdSeconds); return; }
        Phase = TargetPhase.HitFold;
        _hitT = 0; _fold = 0; _hold = holdSeconds;
        _moving = false;
    }

    /// <summary>"head" inside the variant's head zone, otherwise "body".</summary>
    public string? ZoneAt(double u, double v) => _variant.Hitzones?.Head?.Contains(u, v) == true ? "head" : "body";

    /// <summary>The top of the head (or of the board) in scene coordinates.</summary>
    public Point HeadAnchor()
    {
        var head = _variant.Hitzones?.Head;
        double u = head?.Cx ?? 0.5, v = head is null ? 0 : Math.Max(0, head.Cy - head.Ry);
        return new Point(Model.Left + Pose.Dx + u * Model.Width, _top + v * Model.Height);
    }

    private void Apply()
    {
        double w = Model.Width, h = Model.Height, lid = Model.LidY - _top;
        _board.Width = _img.Width = w;
        _board.Height = _img.Height = h;
        Canvas.SetLeft(_board, Model.Left + Pose.Dx);
        Canvas.SetTop(_board, _top);
        _foldXf.CenterY = lid;
        _foldXf.ScaleY = 1 - FoldDepth * _fold;
        _skewXf.CenterY = lid;
        _skewXf.AngleX = Math.Atan(Pose.Skew) * 180 / Math.PI;
        _root.Opacity = Phase == TargetPhase.Dead ? 0 : 1;
        double r = Math.Max(1.5, w * 0.025);
        foreach (var (dot, u, v) in _holes)
        {
            dot.Width = dot.Height = 2 * r;
            Canvas.SetLeft(dot, u * w - r);
            Canvas.SetTop(dot, v * h - r);
        }
    }
}
