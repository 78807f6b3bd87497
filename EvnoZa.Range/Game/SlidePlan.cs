using EvnoZa.Range.Themes;

namespace EvnoZa.Range.Game;

// Where a showcase board is and how it leans, at any moment of the journey.
public static class SlidePlan {
  public const double LeanDeg = 3.5;

  // How long the damped wobble that settles a landed board lasts.
  public const double WobbleSeconds = 0.32;

  public const double MovingMultiplier = 1.2;

  // One moment of the journey: the eased position E (0 hidden, 1 peeking),
  // the lean in degrees, whether the board is moving and whether it is done.
  public readonly record struct Sample(double E, double LeanDeg, bool Moving, bool Done);

  // `leanDeg` defaults to the general value; a caller may pass its own.
  public static Sample At(double t, double inSec, double linger, double outSec, double leanDeg = LeanDeg) {
    if (t < 0) return new Sample(0.0, 0.0, false, false);
    if (t < inSec) {
      // Decisive landing: 1-(1-a)^3. The lean is largest at the start and
      // eases to zero as the board comes to rest.
      double a = t / inSec;
      // At a = 0.5, e = 0.875, so most of the travel happens early in the slide-in.
      double e = 1.0 - Math.Pow(1.0 - a, 3.0);
      double lean = leanDeg * (1.0 - a) * (1.0 - a);
      return new Sample(e, lean, true, false);
    }
    t -= inSec;
    if (t < linger) {
      // The wobble swings opposite the landing lean, has a 0.16 s period, and decays with a 0.09 s
      // time constant; after WobbleSeconds it stops outright.
      double lean = t < WobbleSeconds ? -leanDeg * 0.45 * Math.Exp(-t / 0.09) * Math.Sin(Math.Tau * t / 0.16) : 0.0;
      return new Sample(1.0, lean, false, false);
    }
    t -= linger;
    if (t < outSec) {
      // Soft leave: 1-c^2, with the lean growing the other way as it goes.
      double c = t / outSec;
      // At c = 0.5, e = 0.75 and the lean is -40% of leanDeg.
      return new Sample(1.0 - c * c, -leanDeg * 0.8 * c, true, false);
    }
    // A time at or past the end reports Done with the board hidden; a negative time reports hidden
    // but not yet done.
    return new Sample(0.0, 0.0, false, true);
  }

  // The one horizontal formula shared by every renderer. `HiddenX` and
  // `peekX` are fractions of the theme width.
  public static double CentreX(SlideDef sd, double peekX, double e, double tw) =>
    (sd.HiddenX + (peekX - sd.HiddenX) * e) * tw;

  // Whether a board at `x` is on the visible side of its edge. Strict: a
  // board exactly on its own EdgeX is not on the visible side.
  public static bool OnVisibleSide(SlideDef sd, double x, double fieldW) => sd.Dir <= 0
      ? x <= sd.EdgeX * fieldW
      : x >= sd.EdgeX * fieldW;

  /// <summary>
  /// The pose shifts the board so its centre lands on the slide centre; the lean sign follows the
  /// slide direction.
  /// </summary>
  public static BoardPose Pose(BoardModel m, SlideDef sd, double peekX, double e, double leanDeg, double fieldW) =>
    new((CentreX(sd, peekX, e, fieldW) - (m.Left + m.Width / 2.0)), 0.0, 1.0,
        BoardPose.SkewFor(leanDeg * sd.Dir));

  // How far the largest lean can push the board's edge sideways.
  public static double LeanMargin(BoardModel m) => Math.Tan(LeanDeg * (Math.PI / 180.0)) * m.Height;

  // The horizontal span a socket's board can reach, including its slide
  // journey and lean, and the vertical band from just above its head
  // (`FullUpTop - 2`) to its lid.
  public static (double Lo, double Hi, double FaceUp, double FaceLow) Reservation(SocketDef s, double aspect, bool slide, double tw, double th) {
    BoardModel m = new(s, aspect, tw, th, tw, th);
    if (!slide || s.Slide is null) return (m.Left, m.Left + m.Width, m.FullUpTop, m.LidY);
    SlideDef sd = s.Slide;
    double lean = LeanMargin(m);
    // Either peek bound may be the larger, so both are included with the hidden position.
    double bareLo = Math.Min(sd.HiddenX, Math.Min(sd.PeekMinX, sd.PeekMaxX)) * tw;
    double bareHi = Math.Max(sd.HiddenX, Math.Max(sd.PeekMinX, sd.PeekMaxX)) * tw;
    return (bareLo - m.Width / 2.0 - lean, bareHi + m.Width / 2.0 + lean,
            m.FullUpTop - 2.0, m.LidY);
  }

  public static bool Overlaps((double Lo, double Hi, double FaceUp, double FaceLow) a,
                                (double Lo, double Hi, double FaceUp, double FaceLow) b) =>
    a.Lo < b.Hi && b.Lo < a.Hi && a.FaceUp < b.FaceLow && b.FaceUp < a.FaceLow;
}
