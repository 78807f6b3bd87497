using EvnoZa.Range.Themes;

namespace EvnoZa.Range.Game;

// Maps a theme's authored canvas space to the window and reports whether a
// given socket's board is usable. The theme coordinate space stays the frame
// the themes are authored in; the real window only changes how much of it is
// visible at once.

public readonly record struct SceneView(double FieldW, double FieldH, double ThemeW, double ThemeH,
                                        double Scale, double OffsetX, double OffsetY) {
  public const double MinHeadPx = 10;

  public double SceneW => ThemeW * Scale;

  public double SceneH => ThemeH * Scale;

  public (double X, double Y) ToScene(double x, double y) => (x - OffsetX, y - OffsetY);

  public (double X, double Y) ToScreen(double x, double y) => (x + OffsetX, y + OffsetY);

  public BoardModel Board(SocketDef s, double aspect) => new(s, aspect, SceneW, SceneH, ThemeW, ThemeH);

  // The whole board in screen space, within one pixel of tolerance, and at
  // least ten screen pixels of head.
  public bool IsUsable(SocketDef s, double boardAspect, double headFrac) {
    BoardModel m = Board(s, boardAspect);
    // Board coordinates are in scene space; adding the offsets puts them in screen space.
    double l = m.Left + OffsetX, r = m.Left + m.Width + OffsetX;
    double u = m.FullUpTop + OffsetY, lid = m.LidY + OffsetY;
    return l >= -1.0 && r <= FieldW + 1.0 && u >= -1.0 && lid <= FieldH + 1.0
        && m.Height * headFrac >= MinHeadPx;
  }

  // Usable including the slide journey: the horizontal span reserved by
  // SlidePlan.Reservation must also stay in view.
  public bool IsSlideUsable(SocketDef s, double boardAspect, double headFrac) {
    if (s.Slide is null || !IsUsable(s, boardAspect, headFrac)) return false;
    // The reservation is in theme units, so it is scaled and offset before being compared with the
    // field.
    var (lx, rx, _, _) = SlidePlan.Reservation(s, boardAspect, true, ThemeW, ThemeH);
    double l = lx * Scale + OffsetX, r = rx * Scale + OffsetX;
    return l >= -1.0 && r <= FieldW + 1.0;
  }

  // Near sockets are the clearest targets, then mid, then back.
  public static int Weight(SocketDef s) => s.DepthTier switch { "near" => 3, "mid" => 2, _ => 1 };

  public static SceneView Compute(double w, double h, double tw, double th,
                                  IReadOnlyList<SocketDef> sockets, double boardAspect, double headFrac,
                                  double insetTop = 0, double insetBottom = 0) {
    double windowAspect = w / h, themeAspect = tw / th, q = windowAspect / themeAspect;
    double left = double.MaxValue, right = double.MinValue, up = double.MaxValue, low = double.MinValue;
    foreach (SocketDef s in sockets) {
      BoardModel m = new(s, boardAspect, tw, th, tw, th);
      left = Math.Min(left, Math.Min(m.Left, s.Lid.LeftX * tw));
      right = Math.Max(right, Math.Max(m.Left + m.Width, s.Lid.RightX * tw));
      up = Math.Min(up, m.FullUpTop);
      low = Math.Max(low, m.LidY);
    }
    // With no sockets, the whole theme canvas becomes the area to show.
    if (sockets.Count == 0) { left = 0; right = tw; up = 0; low = th; }
    // The union width is padded by 8% of the theme width so edge sockets keep some margin.
    double uw = right - left + 0.08 * tw;
    double cx = (left + right) / 2.0;
    // Space is added above the heads (12% of the socket height span) and below the lids (25%)
    // before centring.
    double ch = low - up, headPad = 0.12 * ch, lidPad = 0.25 * ch;
    double cy = (up - headPad + low + lidPad) / 2.0;
    double uh = ch + headPad + lidPad;

    double zoom;
    if (q >= 1.0) {
      double fit = w / tw;
      // The fill zoom never goes below the full-width fit, and the HUD insets never shrink the
      // usable height below one pixel.
      double fill = Math.Max(fit, Math.Min(w / uw, Math.Max(1.0, h - insetTop - insetBottom) / uh));
      // The zoom blends from the full-width fit at aspect ratio 1.25 to the fill zoom at 2.0; at q
      // = 1.625 it is halfway.
      double t = Math.Clamp((q - 1.25) / 0.75, 0.0, 1.0);
      zoom = fit + (fill - fit) * t;
    } else {
      // Narrow windows are covered edge to edge in width and zoom no further than the full height
      // or the union width allows.
      zoom = Math.Max(w / tw, Math.Min(h / th, w / uw));
    }
    double sw = tw * zoom, sh = th * zoom;
    // When the scene is wider than the window, it centres on the sockets but is clamped so no gap
    // opens at either side.
    double ox = sw >= w ? Math.Clamp(w / 2.0 - cx * zoom, w - sw, 0) : (w - sw) / 2.0;

    // A scene that fits the height is centred vertically and skips the offset search.
    if (sh <= h) return new SceneView(w, h, tw, th, zoom, ox, (h - sh) / 2.0);

    // Height-fit: each candidate offset aligns an edge of one socket with the
    // band the HUD does not cover, or with the field's top or bottom. The
    // chosen one maximises usable sockets (near weighs more than mid, which
    // weighs more than back), then stays closest to the centred offset.
    // Clamps still apply, so a small window keeps its fitted behaviour.
    double minOff = h - sh, maxOff = 0.0;
    // The first candidate centres the padded sockets within the band left free by the HUD insets,
    // and serves as the reference for closeness.
    List<double> candidates = new() { Math.Clamp((insetTop + h - insetBottom) / 2.0 - cy * zoom, minOff, maxOff) };
    SceneView probe = new(w, h, tw, th, zoom, ox, 0);
    foreach (SocketDef s in sockets) {
      BoardModel m = probe.Board(s, boardAspect);
      candidates.Add(Math.Clamp(insetTop - m.FullUpTop, minOff, maxOff));          // head edge in the clear band
      candidates.Add(Math.Clamp(h - insetBottom - m.LidY - lidPad * zoom, minOff, maxOff)); // lid front edge in the clear band
      candidates.Add(Math.Clamp(h - m.LidY, minOff, maxOff));                      // front socket pinned to the floor
      candidates.Add(Math.Clamp(-m.FullUpTop, minOff, maxOff));                    // far head flush at the ceiling
    }
    double oy = candidates[0], bestScore = double.MinValue;
    foreach (double t in candidates) {
      SceneView candidate = probe with { OffsetY = t };
      double sc = -Math.Abs(t - candidates[0]);
      foreach (SocketDef s in sockets)
        if (candidate.IsUsable(s, boardAspect, headFrac)) sc += Weight(s) * 1.0e6;
      // Only a strictly better score replaces the current one, so ties keep the earlier candidate,
      // starting with the centred one.
      if (sc > bestScore + 1e-9) { bestScore = sc; oy = t; }
    }
    return probe with { OffsetY = oy };
  }
}
