namespace DayZHygiene.Core;

public static partial class WorkshopModFileAudit
{
    /// <summary>True when the file starts with the "MZ" header of a Windows executable.</summary>
    private static bool LooksLikeMzExecutable(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> head = stackalloc byte[2];
            return fs.ReadAtLeast(head, 2, throwOnEndOfStream: false) == 2 && head[0] == (byte)'M' && head[1] == (byte)'Z';
        }
        catch
        {
            // An unreadable file is not reported as an executable.
            return false;
        }
    }
}
