using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvnoZa.Range.Themes;

namespace EvnoZa.Range.Game;

/// <summary>Scene-lit board sprites: each variant/socket pair is tinted by the socket's light, weighted by its
/// depth tier's haze, shaded by an occlusion band below the lid line and given a rim from the eroded source
/// alpha, then cached premultiplied.</summary>
public sealed class LitBoardCache
{
    public const double RefLum = 0.28;     // full-gain luminance
    public const double Desat = 0.25;      // desaturation toward luminance
    public const double AoBandM = 0.12;    // height of the occlusion band, metres
    public const double AoMin = 0.55;      // band gain floor
    public const double GainMin = 0.7;      // whole-board gain floor
    public const double RimPx = 1.6;       // cut-out rim width, screen px
    public const double RimK = 0.45;       // rim strength
    public const int RimMax = 24;          // erode-radius cap

    private readonly double[] _haze;                          // haze colour, per channel
    private readonly Dictionary<string, double> _hazeAmt;     // depth tier → haze multiplier
    private readonly Dictionary<string, BitmapSource> _lit = [];
    private readonly Dictionary<string, (byte[] A, int W, int H)> _alpha = [];

    public LitBoardCache(ThemePack pack)
    {
        var c = pack.HazeColor;
        _haze = c is { Count: >= 3 } ? [c[0], c[1], c[2]] : [0.12, 0.12, 0.13];   // deep navy: R 0.12 G 0.12 B 0.13
        _hazeAmt = pack.Haze ?? new() { ["near"] = 0, ["mid"] = 0.12, ["far"] = 0.25 };
    }

    /// <summary>Board gain: linear in luminance up to RefLum, floored at GainMin.</summary>
    public static double Gain(double lum) => Math.Clamp(lum / RefLum, GainMin, 1.0);

    /// <summary>A variant's source alpha plane, cached per variant id.</summary>
    public (byte[] A, int W, int H) Alpha(TargetVariant v, BitmapSource src)
    {
        // Entries are keyed by variant id alone, so the first src seen for an id is the one kept.
        if (_alpha.TryGetValue(v.Id, out var c)) return c;
        var px = Pixels(src, out int w, out int h);
        var a = new byte[w * h];
        for (int i = 0; i < a.Length; i++) a[i] = px[i * 4 + 3];
        return _alpha[v.Id] = (a, w, h);
    }

    public BitmapSource Get(TargetVariant variant, BitmapSource src, SocketDef s)
    {
        // The key holds no source bitmap or light values, and entries are never evicted, so a
        // changed socket light needs a new cache.
        string key = variant.Id + "|" + s.Id;
        if (_lit.TryGetValue(key, out var hit)) return hit;
        var px = Pixels(src, out int w, out int h);   // BGRA32, straight alpha, arbitrary source size

        // A socket without light uses luminance 0.20, for a board gain of 0.20 / 0.28 ≈ 0.714.
        double luminance = s.Light?.Luminance ?? 0.20;
        double[] lightColor = s.Light?.Color is { Count: >= 3 } lc ? [lc[0], lc[1], lc[2]] : [1, 1, 1];
        double gBoard = Gain(luminance);

        // haze: the depth tier's amount scales the per-channel weights
        _hazeAmt.TryGetValue(s.DepthTier, out double amt);

        // occlusion band below the lid line
        double lidM = s.LidHeightM > 0 ? s.LidHeightM : 1.0;
        // The lid line as a fraction of height from the top: a 1.8 m board with a 1.0 m lid gives
        // 0.444. A 0.12 m band is then 0.067 of the height.
        double lidFrac = Math.Clamp((s.BoardHeightM - lidM) / s.BoardHeightM, 0.05, 1.0);
        double aoBand = AoBandM / s.BoardHeightM;
        double hMax = Math.Max(_haze[0], Math.Max(_haze[1], _haze[2]));
        // An unknown tier leaves amt at 0, so every weight is 1. With haze (0.12, 0.12, 0.13) and
        // amt 0.25, R and G get 0.981 and B stays 1. The brightest haze channel is never dimmed.
        double[] weight = [1 + (_haze[0] / hMax - 1) * amt, 1 + (_haze[1] / hMax - 1) * amt, 1 + (_haze[2] / hMax - 1) * amt];

        // rim mask from SOURCE alpha, before any color mutation — see Erode().
        var a = new byte[w * h];
        for (int i = 0; i < a.Length; i++) a[i] = px[i * 4 + 3];
        var rim = Erode(a, w, h, RimRadius(s, h));

        for (int y = 0; y < h; y++)
        {
            double v = (y + 0.5) / h;
            double ao = 1.0;
            // Gain ramps from 1 at one band above the lid line down to AoMin at the line. Every
            // row below the line stays at AoMin.
            if (v > lidFrac - aoBand)
                ao = AoMin + (1 - AoMin) * (1 - Math.Clamp((v - (lidFrac - aoBand)) / aoBand, 0, 1));
            double gain = gBoard * ao;

            for (int x = 0; x < w; x++)
            {
                int o = (y * w + x) * 4;
                // Their colour bytes are zeroed by Premultiply anyway, since alpha is 0.
                if (px[o + 3] == 0) continue;   // fully-transparent texels are skipped
                double b = px[o] / 255.0, g = px[o + 1] / 255.0, r = px[o + 2] / 255.0;
                double lum = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                r += (lum - r) * Desat; g += (lum - g) * Desat; b += (lum - b) * Desat;
                r *= gain * lightColor[0]; g *= gain * lightColor[1]; b *= gain * lightColor[2];
                // haze: per-channel depth weights
                r *= weight[0]; g *= weight[1]; b *= weight[2];
                // channels clamp to 1 independently
                r = Math.Clamp(r, 0, 1); g = Math.Clamp(g, 0, 1); b = Math.Clamp(b, 0, 1);
                // rim is last: texels whose eroded alpha falls off are lifted toward white by up to RimK
                double keep = RimK * (1.0 - rim[y * w + x] / 255.0);
                // Where the eroded alpha is 0, keep is 0.45, so a channel at 0.2 becomes 0.56.
                // Texels still at 255 after erosion are not lifted.
                r += (1 - r) * keep; g += (1 - g) * keep; b += (1 - b) * keep;
                px[o]     = To8(b);
                px[o + 1] = To8(g);
                px[o + 2] = To8(r);
            }
        }
        // uniform premultiply, applied once at the end — the cache stores Pbgra32
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, Premultiply(px), w * 4);
        bmp.Freeze();
        return _lit[key] = bmp;
    }

    private static byte To8(double c) => (byte)Math.Clamp((int)(c * 255 + 0.5), 0, 255);

    private static byte[] Pixels(BitmapSource src, out int w, out int h)
    {
        // Any source format becomes straight-alpha Bgra32, which the fixed 4-byte indexing and the
        // [i*4+3] alpha reads rely on.
        var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        w = conv.PixelWidth; h = conv.PixelHeight;
        var px = new byte[w * h * 4];
        conv.CopyPixels(px, w * 4, 0);
        return px;
    }

    /// <summary>Straight per-channel premultiply in place, truncating (c*a/255); opaque texels are left as
    /// they are. Applied once at cache build.</summary>
    private static byte[] Premultiply(byte[] px)
    {
        for (int i = 0; i < px.Length; i += 4)
        {
            int al = px[i + 3];
            if (al == 255) continue;
            // The int product tops out at 65025. Truncation gives 200 at alpha 128 → 100.
            px[i]     = (byte)(px[i] * al / 255);
            px[i + 1] = (byte)(px[i + 1] * al / 255);
            px[i + 2] = (byte)(px[i + 2] * al / 255);
        }
        return px;
    }

    /// <summary>Rim erode radius in source texels: RimPx screen pixels at the board's drawn scale, rounded
    /// to even and clamped to [2, RimMax].</summary>
    public static int RimRadius(SocketDef s, int srcH)
    {
        double bs = s.BoardScale > 0 ? s.BoardScale : 1.0;
        // For example, 1.6 × 512 / (1.8 m × 200 px/m × 1) ≈ 2.28, which rounds to 2. ToEven only
        // settles .5 ties, so 2.5 → 2 and 3.5 → 4.
        return (int)Math.Clamp(Math.Round(RimPx * srcH / (s.BoardHeightM * s.PxPerMeter * bs), MidpointRounding.ToEven), 2, RimMax);
    }

    /// <summary>Separable (2r+1)² min-filter over the alpha plane; out-of-bounds texels count as 0.</summary>
    private static byte[] Erode(byte[] a, int w, int h, int r)
    {
        var tmp = new byte[w * h];
        var mask = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                byte m = 255;
                for (int dx = -r; dx <= r && m > 0; dx++)
                {
                    int xx = x + dx;
                    // Reading outside the bitmap as 0 means texels within r of any edge always
                    // erode to 0 and get the full rim lift.
                    byte v = xx < 0 || xx >= w ? (byte)0 : a[y * w + xx];
                    if (v < m) m = v;
                }
                tmp[y * w + x] = m;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                byte m = 255;
                for (int dy = -r; dy <= r && m > 0; dy++)
                {
                    int yy = y + dy;
                    byte v = yy < 0 || yy >= h ? (byte)0 : tmp[yy * w + x];
                    if (v < m) m = v;
                }
                mask[y * w + x] = m;
            }
        return mask;
    }
}
