using System.ComponentModel;
using DayZHygiene.Core;

namespace DayZHygiene.App;

/// <summary>The row's text lines after the address, and its live online flag.</summary>
public sealed partial class ServerRow
{
    /// <summary>
    /// Trailing part of line 2, after "ip:port": the map, then the trust cue, each led by a middle
    /// dot. A cluster header shows the trail it was given instead.
    /// </summary>
    public string MetaTrail
    {
        get
        {
            if (_metaTrailOverride != null)
                return _metaTrailOverride;
            var trail = "";
            if (!string.IsNullOrWhiteSpace(_map))
                trail += " · " + _map.Trim();
            if (!string.IsNullOrWhiteSpace(_trustCue))
                trail += " · " + _trustCue;
            return trail;
        }
    }

    /// <summary>
    /// Line 3: the status given by the list (owner rows), else the pack state against the disk.
    /// Null when the row shows no pack status.
    /// </summary>
    public string? StatusLine
    {
        get
        {
            if (_statusOverride != null)
                return _statusOverride;
            if (IsClusterHeader || !_showPackStatus)
                return null;
            if (_presence == PackPresence.CutOff)
                return "Mod list cut off — refresh to see every mod";
            if (_score is not { } s || !s.ModListKnown)
                return "Mod list unknown";
            if (s.Total <= 0)
                return "No Workshop mods";
            var missing = s.Total - s.Overlap;
            if (missing <= 0)
                return _presence == PackPresence.Partial
                    ? $"All {s.Total} mod folders on disk · some hold no files yet"
                    : $"Ready · all {s.Total} mods on disk";
            return missing == 1
                ? $"1 of {s.Total} mods to download"
                : $"{missing} of {s.Total} mods to download";
        }
    }

    /// <summary>
    /// Live A2S answer: true answered, false silent after a finished pass, null not known yet.
    /// </summary>
    public bool? LiveOnline => _liveOnline;

    /// <summary>Drops players and ping (the live apply writes answered rows back).</summary>
    internal void ClearLivePlayers()
    {
        if (_players is null && _maxPlayers is null && _pingMs is null)
            return;
        _players = null;
        _maxPlayers = null;
        _pingMs = null;
        NotifyLiveGlance();
    }
}
