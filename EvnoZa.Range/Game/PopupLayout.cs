namespace EvnoZa.Range.Game;

public static class PopupLayout {
  // Screen padding (DIPs) the frame may not cross.
  public const double Edge = 2.0;

  // Word size. At least 10.5 DIPs so it never shrinks past legibility; above
  // that floor it grows with the device and the scale.
  public static double FontSize(HudMetrics m) =>
    Math.Max(10.5, (m.Compact ? 11.0 : 14.0) * m.Scale);

  // How far the rising animation carries the frame upward.
  public static double Rise(HudMetrics m) => 22.0 * m.Scale;

  // Room kept between the frame and whatever it reports on.
  public static double Gap(HudMetrics m) => 6.0 * m.Scale;

  // Room kept around each HUD block before a candidate place counts, so a
  // frame never sits with its edge on the HUD panel itself.
  public static double Clearance(HudMetrics m) => Math.Max(4.0, 4.0 * m.Scale);

  /// <summary>
  /// Width is the bold text width plus 1.6 pads; height is 1.36 line heights plus half a pad.
  /// </summary>
  public static (double W, double H) EstimateSize(HudMetrics m, string text) {
    double f = FontSize(m);
    return (HudLayout.TextW(text, f, HudLayout.Face.Bold) + 1.6 * m.Pad, f * HudLayout.LineUi + 0.5 * m.Pad);
  }

  // The swept footprint of a frame at its resting place: everything the
  // rising animation covers on its way up.
  public static UiRect Swept(double x, double y, double pw, double ph, HudMetrics m) => new(x, y - Rise(m), x + pw, y + ph);

  public readonly record struct Placement(double X, double Y, int Tier) {
    // The last-resort tier, which may overlap the HUD.
    public bool OverHud => Tier == 4;
  }

  public static Placement Place(double ax, double ay, double pw, double ph, HudMetrics m,
                                double fw, double fh, IReadOnlyList<UiRect> hud) {
    double rise = Rise(m), clearance = Clearance(m);
    // A place is acceptable when the whole sweep stays inside the screen
    // padding and clear of every inflated HUD block.
    List<UiRect> block = new();
    foreach (UiRect r in hud) if (!r.IsEmpty) block.Add(r.Inflate(clearance));
    bool Ok(double x, double y) {
      // The bounds repeat Edge with a tiny tolerance so a place computed exactly on the padding
      // still counts as inside.
      if (x < 1.999999999 || x + pw > fw - Edge + 1e-09 || y - rise < 1.999999999 || y + ph > fh - Edge + 1e-09)
        return false;
      UiRect sw = Swept(x, y, pw, ph, m);
      foreach (UiRect r in block) if (sw.Intersects(r)) return false;
      return true;
    }

    double maxX = Math.Max(Edge, fw - pw - Edge);
    // The low band never drops below the top band, so the clamp below stays valid when the frame
    // is taller than the field allows.
    double topBand = Edge + rise, lowBand = Math.Max(topBand, fh - ph - Edge);
    double px = Math.Clamp(ax - pw / 2.0, Edge, maxX), py = Math.Clamp(ay - ph - Gap(m), topBand, lowBand);

    if (Ok(px, py)) return new Placement(px, py, 0);

    // Same row, shifted sideways to either edge of a block. Several columns
    // are tried because one block can split the row in two.
    List<double> xs = new() { px };
    // Each block offers the column ending at its left side and the column starting at its right
    // side.
    foreach (UiRect r in block) { xs.Add(r.L - pw); xs.Add(r.R); }
    double spotX = double.NaN, spotScore = double.MaxValue;
    foreach (double cx in xs) {
      if (!Ok(cx, py)) continue;
      // The tiny bias toward the left breaks ties between two columns equally far from the start.
      double sc = Math.Abs(cx - px) + (cx > px ? 1e-06 : 0);
      if (sc < spotScore) { spotScore = sc; spotX = cx; }
    }
    if (!double.IsNaN(spotX)) return new Placement(spotX, py, 1);

    // Lower rows just below a block, nearest first, trying the same columns.
    List<double> ys = new();
    // A row whose resting place sits a full rise below a block's bottom keeps the whole sweep
    // under that block; only rows below the start are tried.
    foreach (UiRect r in block) { double cy = r.B + rise; if (cy > py) ys.Add(cy); }
    ys.Sort();
    foreach (double cy in ys) {
      double spotX2 = double.NaN, s2 = double.MaxValue;
      foreach (double cx in xs) {
        if (!Ok(cx, cy)) continue;
        double sc = Math.Abs(cx - px) + (cx > px ? 1e-06 : 0);
        if (sc < s2) { s2 = sc; spotX2 = cx; }
      }
      if (!double.IsNaN(spotX2)) return new Placement(spotX2, cy, 2);
    }

    // A bounded grid scan for stacked blocks the row search cannot resolve,
    // still keeping the start as near the target as it can.
    double bestScore = double.MaxValue, bx = 0, by = 0;
    // The 4-DIP step bounds the work; a clear gap narrower than that step can be missed.
    for (double cy = topBand; cy <= lowBand + 1e-09; cy += 4.0)
      for (double cx = Edge; cx <= maxX + 1e-09; cx += 4.0) {
        if (!Ok(cx, cy)) continue;
        // Vertical moves cost twice as much as horizontal ones, so the scan prefers staying on the
        // target's row.
        double sc = Math.Abs(cx - px) + 2.0 * Math.Abs(cy - py);
        if (sc < bestScore) { bestScore = sc; bx = cx; by = cy; }
      }
    if (bestScore < double.MaxValue) {
      return new Placement(bx, by, 3);
    }

    // Nothing is clear: keep the preferred place and accept the overlap.
    return new Placement(px, py, 4);
  }
}
