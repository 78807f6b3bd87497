using System;
using System.Diagnostics;
using System.IO;

namespace DayZHygiene.Core;

/// <summary>
/// Reads the installed game build number from the game executable (PE version resource),
/// taken from the product version, or the file version if that has none.
/// </summary>
public static class GameBuild
{
    public static int? ReadBuild(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return null;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exePath);
            // ProductVersion is tried first; FileVersion is used only when it yields no build.
            return ParseBuild(info.ProductVersion) ?? ParseBuild(info.FileVersion);
        }
        catch { return null; }
    }

    public static int? ParseBuild(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        // e.g. "1.29.162510" → 162510
        string[] parts = version.Split('.');
        // Only the third dotted part counts, and it must exceed 1000, so short or small values
        // such as "1.29.5" return null.
        if (parts.Length >= 3 && int.TryParse(parts[2], out var build) && build > 1000)
            return build;
        return null;
    }
}
