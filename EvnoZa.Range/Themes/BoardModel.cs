namespace EvnoZa.Range.Themes;

/// <summary>
/// Geometry of one socket's board at full height, in the space (sceneW, sceneH) describes. The
/// board is centred on its lid, BoardHeightM tall, and keeps LidHeightM of itself below the lid
/// line when fully up.
/// </summary>
public sealed class BoardModel
{
    public BoardModel(SocketDef s, double aspect, double sceneW, double sceneH, double themeW, double themeH)
    {
        double bs = s.BoardScale > 0 ? s.BoardScale : 1.0;
        Ppm = s.PxPerMeter * bs * sceneH / themeH;
        Height = s.BoardHeightM * Ppm;
        Width = Height * aspect;
        LidY = s.Lid.Y * sceneH;
        Left = (s.Lid.LeftX + s.Lid.RightX) / 2 * sceneW - Width / 2;
        FullUpTop = LidY - (s.BoardHeightM - s.LidHeightM) * Ppm;
    }

    /// <summary>Pixels per metre in this space.</summary>
    public double Ppm { get; }
    public double Left { get; }
    public double Width { get; }
    public double Height { get; }
    /// <summary>The board's top edge when fully up.</summary>
    public double FullUpTop { get; }
    public double LidY { get; }
}

/// <summary>
/// Where a board sits relative to its model: a shift, a scale and a horizontal skew (the tangent
/// of the lean angle).
/// </summary>
public readonly record struct BoardPose(double Dx, double Dy, double Scale, double Skew)
{
    public static double SkewFor(double leanDeg) => Math.Tan(leanDeg * Math.PI / 180.0);
}
