/*
 * Estimates screen rectangles for three HUD blocks: a centred timer, a score and ammo panel
 * against the right margin, and an optional controls strip. It sizes them by measuring worst-case
 * sample strings with a rough text-width model, then adds padding and line heights from the
 * metrics. UiRect holds the rectangle maths and TextW the widths, and Estimate combines both.
 */
using EvnoZa.Range;

namespace EvnoZa.Range.Game;

/// <summary>Axis-aligned rectangle by its left, top, right and bottom edges.</summary>
public readonly record struct UiRect(double L, double T, double R, double B)
{
    public double W => R - L;
    public double H => B - T;
    public bool IsEmpty => R <= L || B <= T;
    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not intersect, and an empty
    /// rectangle never intersects anything.
    /// </summary>
    public bool Intersects(UiRect o) => !IsEmpty && !o.IsEmpty && L < o.R && o.L < R && T < o.B && o.T < B;
    public UiRect Inflate(double d) => new(L - d, T - d, R + d, B + d);
    /// <summary>
    /// An empty side is ignored, so default(UiRect) can seed a running union.
    /// </summary>
    public UiRect Union(UiRect o) => IsEmpty ? o : o.IsEmpty ? this : new(Math.Min(L, o.L), Math.Min(T, o.T), Math.Max(R, o.R), Math.Max(B, o.B));
    public static UiRect Xywh(double x, double y, double w, double h) => new(x, y, x + w, y + h);
}

/// <summary>Estimated HUD block rectangles for a viewport.</summary>
public static class HudLayout
{
    public enum Face { Mono, Ui, Bold }

    public const double LineUi = 1.36;
    public const double LineMono = 1.2;

    /// <summary>
    /// Approximate text advance width. Mono is a fixed 0.56 em per character; the proportional faces use
    /// per-class averages (capitals, lowercase and digits, space, '·', '+'), wider for Bold.
    /// </summary>
    public static double TextW(string s, double em, Face f)
    {
        // "0:00.0" in Mono is 6 × 0.56 = 3.36 em.
        if (f == Face.Mono) return s.Length * 0.56 * em;
        double w = 0;
        foreach (char c in s)
        {
            bool bold = f == Face.Bold;
            // Arm order matters, because '·' and space are matched before the character-class
            // tests. "Med" in Ui is 0.70 + 0.56 + 0.56 = 1.82 em.
            w += c switch
            {
                '·' => 0.34,
                ' ' => 0.30,
                _ when char.IsUpper(c) => bold ? 0.80 : 0.70,
                _ when char.IsLower(c) || char.IsDigit(c) => bold ? 0.62 : 0.56,
                '+' => 0.72,
                _ => 0.70,
            };
        }
        return w * em;
    }

    public readonly record struct Blocks(UiRect Timer, UiRect Panel, UiRect Controls)
    {
        public IReadOnlyList<UiRect> All => Controls.IsEmpty ? new[] { Timer, Panel } : new[] { Timer, Panel, Controls };
    }

    public static Blocks Estimate(HudMetrics m, double w, double h,
        HudWeapon? weapon = null, int levels = 1)
    {
        double pad = m.Pad, tg = 2.6 * pad, ty = LineMono * pad;
        // The timer is sized for a fixed sample string plus 2.6 pads of horizontal padding, then
        // centred horizontally.
        double timerW = TextW("0:00.0", m.Timer, Face.Mono) + tg;
        double timerH = m.Timer * LineMono + ty;
        var timer = UiRect.Xywh((w - timerW) / 2, m.Margin, timerW, timerH);

        HudWeapon wp = weapon ?? HudWeapon.Default;
        var pl = PipLayout.For(wp.Mag);
        double rowW = m.ShowPips ? pl.Width(m) : 0;
        string aRow = $"{wp.Mag} / {wp.Mag}";
        // The weapon name is prefixed only for an explicit weapon in Compact but not Tiny mode.
        // The width never drops below the pip row.
        double supW = Math.Max((weapon is { } && m.Compact && !m.Tiny ? TextW(wp.Name + "  ", m.Small, Face.Ui) : 0) + TextW(aRow, m.Ammo, Face.Mono), rowW);
        double supH = ty + m.Ammo * LineMono + (m.ShowPips ? 0.35 * pad + pl.Height(m) : 0) + 0.5 * pad + m.BarH;
        if (weapon is { } && !m.Compact) { supW = Math.Max(supW, TextW(wp.Label, m.Small, Face.Ui)); supH += m.Small * LineUi; }
        double totW = TextW("99 999", m.Score, Face.Mono), totH = ty + m.Score * LineMono;
        if (!m.Compact) {
            totW = Math.Max(totW, TextW("Best 99 999", m.Small, Face.Ui));
            totH += m.Small * LineUi;
        }
        if (m.ShowStreak) {
            totW = Math.Max(totW, TextW("streak 99  ×1.50", m.Small, Face.Ui));
            totH += m.Small * LineUi;
        }
        if (m.ShowCounters) { totW = Math.Max(totW, TextW("Headshots  999", m.Small, Face.Ui)); totH += 0.4 * pad + 3 * m.Small * LineUi; }
        double panelW, panelH;
        // Compact mode puts the score and supply columns side by side with a 1-px divider.
        // Otherwise they are stacked with the divider between them.
        if (m.Compact) {
            panelW = totW + tg + 1 + supW + tg;
            panelH = Math.Max(totH, supH) + 0.4 * pad;
        } else {
            panelW = Math.Max(totW, supW) + tg;
            panelH = supH + 0.6 * pad + 1 + totH + 0.4 * pad;
        }
        // The panel is anchored to the right margin, and the extra pixel on each axis leaves room
        // for the border.
        var panel = new UiRect(w - m.Margin - panelW - 1, m.Margin, w - m.Margin, m.Margin + panelH + 1);

        // This stays empty when controls are hidden, so Blocks.All leaves it out.
        UiRect controls = default;

        if (m.ShowControls) {
            double controlsW = 0;
            // Each button gets its label width plus 1.1 em of padding. The 9 units and 0.8 pad
            // after the loop add space between the groups.
            foreach (string s in new[] { "Easy", "Med", "Hard", "Sound on", "Resume" }) controlsW += TextW(s, m.Ctrl, Face.Ui) + 1.1 * m.Ctrl;
            controlsW += 9 + 0.8 * pad;
            // Level buttons are added only when there is more than one level.
            if (levels > 1) {
                for (int L = 1; L <= levels; L++) controlsW += TextW($"L{L}", m.Ctrl, Face.Ui) + 1.1 * m.Ctrl;
                controlsW += 9;
            }
            double ch = LineUi * m.Ctrl + 0.45 * m.Ctrl + 0.8 * pad;
            // Compact mode docks the strip at the bottom margin; otherwise it sits at the
            // top-left.
            double cy = m.Compact ? h - m.Margin - ch : m.Margin;
            controls = UiRect.Xywh(m.Margin, cy, controlsW + 1, ch + 1);
        }

        return new Blocks(timer, panel, controls);
    }
}
