/*
 * Derives HUD sizes and which optional parts to show from the window size, and holds the weapon
 * name and magazine size shown on the HUD. HudMetrics.For picks either a full layout scaled
 * against a 1600×900 reference or a compact layout scaled by height alone, which hides parts on
 * small windows.
 */
using System;

namespace EvnoZa.Range.Game;

/// <summary>
/// Layout facts for the HUD as a pure function of the window size: font and pip sizes,
/// paddings, and which optional parts fit in the compact layout.
/// </summary>
public readonly record struct HudMetrics(
    bool Compact,
    bool Tiny,
    double Scale,
    double Timer,
    double Ammo,
    double Score,
    double Small,
    double Ctrl,
    double Hint,
    double Prompt,
    double PipW,
    double PipH,
    double PipGap,
    double Pad,
    double Margin,
    double Radius,
    double BarH,
    bool ShowCounters,
    bool ShowPips,
    bool ShowHint,
    bool ShowStreak,
    bool ShowControls)
{
    /// <summary>
    /// Only compact layouts reserve a band at the top; full layouts return zero.
    /// </summary>
    public double TopBand => Compact ? Margin + Timer * 1.2 + Pad * 1.2 : 0;
    public const double MinW = 480;
    public const double MinH = 120;

    public static HudMetrics For(double w, double h)
    {
        // A window counts as compact when it is under 420 high or under 900 wide.
        bool compact = h < 420 || w < 900;
        if (!compact)
        {
            // At 1920×1080 both ratios are 1.2, so the scale is 1.2. The small text sizes also
            // have fixed minimums.
            double s = Math.Clamp(Math.Min(w / 1600.0, h / 900.0), 0.6, 1.6);
            return new HudMetrics(false, false, s,
                Timer: 28 * s, Ammo: 30 * s, Score: 20 * s, Small: Math.Max(11, 12.5 * s), Ctrl: Math.Max(10.5, 12 * s), Hint: Math.Max(10.5, 13 * s), Prompt: 34 * s,
                PipW: 4 * s, PipH: 11 * s, PipGap: 2 * s, Pad: 8 * s, Margin: 12 * s, Radius: 5 * s, BarH: 5 * s,
                ShowCounters: true, ShowPips: true, ShowHint: true, ShowStreak: true, ShowControls: true);
        }
        // A tiny window also hides the pips, hint, streak and controls.
        bool tiny = h < 160 || w < 560;
        // At a height of 300 the ratio is 1.36, which is clamped to 1.30.
        double sc = Math.Clamp(h / 220.0, 0.96, 1.30);
        return new HudMetrics(true, tiny, sc,
            Timer: 17 * sc, Ammo: 18 * sc, Score: 15 * sc, Small: 10.5 * sc, Ctrl: 10.5 * sc, Hint: 10.5 * sc, Prompt: 20 * sc,
            PipW: 2.6 * sc, PipH: 7 * sc, PipGap: 1.4 * sc, Pad: 5 * sc, Margin: 6 * sc, Radius: 4 * sc, BarH: 3.5 * sc,
            ShowCounters: false,
            ShowPips: !tiny && w >= 700,
            ShowHint: !tiny && h >= 200 && w >= 820,
            ShowStreak: !tiny, ShowControls: !tiny);
    }
}

/// <summary>What the HUD shows of the current weapon: its name and magazine size.</summary>
public readonly record struct HudWeapon(string Name, int Mag)
{
    public static readonly HudWeapon Default = new("9mm", DifficultyConfig.MagSize);
    public string Label => $"{Name} · {Mag}";
}
