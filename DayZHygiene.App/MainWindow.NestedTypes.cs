/*
 * Provides the main window's helper members and nested row and record types: it checks mod
 * readiness through the service, looks up mod names from the loaded mod list, classifies and names
 * active servers using the service cache, and writes delete progress into the progress controls.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using DayZHygiene.Core;
using Velopack;
using WpfMessageBox = System.Windows.MessageBox;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared static client, so every use in the process has the same 12-second timeout.
    /// </summary>
    private static readonly HttpClient OwnerHookHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(12),
    };
    private static readonly TimeSpan PlayWorldFallbackAfterWindow = TimeSpan.FromMinutes(12);

    private bool IsModReady(ulong id)
    {
        return _service.WorkshopModReadyOnDisk(id);
    }


    private (ulong Id, string Name) GetModNameInfo(ulong id)
    {
        ModRow? m = _allMods.FirstOrDefault(m => m.Id == id);
        // When the id is not in the loaded list, the name falls back to its decimal text; an
        // unknown id 123 gives (123, "123").
        return (id, m?.Name ?? id.ToString());
    }

    internal static bool IsRemoteServer(ActiveServerEntry s) =>
        !s.Ip.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
        && !HygieneService.IsLocalServer(s);

    private (string Name, bool IsFallback) ParseServerEntry(ActiveServerEntry s)
    {
        ServerInfo? info = _service.Cache?.Resolve(s.Ip, s.Port);
        // This is a fallback when there is no cache, no resolved entry, or a mod list that is not
        // known.
        bool isFallback = info?.ModListKnown != true;
        string friendlyName = FriendlyName(s);
        return (friendlyName, isFallback);
    }

    private void ApplyProgress(DeleteProgress p)
    {
        DeleteProgressBar.Value = p.Fraction;
        // With no detail, Phase "Deleting", Current 3 and Total 10 show "Deleting (3/10)".
        ProgressText.Text = string.IsNullOrWhiteSpace(p.Detail)
            ? $"{p.Phase} ({p.Current}/{p.Total})"
            : $"{p.Phase}: {p.Detail} · {p.Current}/{p.Total}";
    }

    private sealed class DevBuilderMapChoice
    {
        public string Label { get; init; } = "";
        public string VanillaKey { get; init; } = "";
        public ulong WorkshopId { get; init; }

        /// <summary>
        /// List controls display the label.
        /// </summary>
        public override string ToString() => Label;
    }

    private readonly record struct StageJob(string Root, bool Install, List<ulong> SeedIds, List<ulong> RefreshIds);

    private sealed class FindPackModRow
    {
        public string TagLabel { get; init; } = "";
        public System.Windows.Media.Brush TagBrush { get; init; } = System.Windows.Media.Brushes.Gray;
        public FontWeight TagWeight { get; init; } = FontWeights.SemiBold;
        public string Name { get; init; } = "";
        public string IdLine { get; init; } = "";
    }

    private readonly record struct PackNeedsResult(List<(ulong Id, string Name)> Needs, bool SteamChecked, string SteamSkipReason);

    private sealed class StuckServerPickRow(DayZHygiene.Core.ActiveServerEntry entry, string label)
    {
        public DayZHygiene.Core.ActiveServerEntry Entry { get; } = entry;
        public string Label { get; } = label;
    }
}
