using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The folder on this PC that holds a server's files: the folder chosen for it in settings
    /// (keyed "ip:port") when that still exists, else, for a server on this PC, the detected
    /// DayZ Server install whose game port matches, else the default install. Null when the
    /// server has no folder here (a rented host without a chosen folder).
    /// </summary>
    private string? FolderForServer(ActiveServerEntry entry)
    {
        var key = $"{entry.Ip}:{entry.Port}";
        if (_settings.OwnerServerFolders is { } chosen
            && chosen.TryGetValue(key, out var path)
            && !string.IsNullOrWhiteSpace(path)
            && Directory.Exists(path))
            return Path.GetFullPath(path);

        if (!UsesThisServerFolder(entry))
            return null;

        var installs = ListServerFolders();
        var byPort = installs.FirstOrDefault(r => ServerFolderMods.TryReadGamePort(r) == entry.Port);
        return byPort ?? ResolveDayZServerPath();
    }

    /// <summary>
    /// The Mine server the owner pane is about: the marked row that last had owner focus, else
    /// the last marked row. Null when no server is marked.
    /// </summary>
    private ActiveServerEntry? FocusedMineServer()
    {
        var marked = ServerList.SelectedItems.Cast<ServerRow>()
            .Where(r => !r.IsClusterHeader && r.Entry.IsMine)
            .ToList();
        var pick = marked.FirstOrDefault(r => r.Key == _ownerFocusKey) ?? marked.LastOrDefault();
        return pick?.Entry;
    }

    /// <summary>
    /// The profile the Dev Builder pane edits: the saved selection, else the first profile.
    /// </summary>
    private DevBuilderProfile? CurrentDevBuilderProfile()
    {
        var profiles = _settings.DevBuilderProfiles;
        if (profiles is null || profiles.Count == 0)
            return null;
        return profiles.FirstOrDefault(p => p.Id == _settings.DevBuilderSelectedProfileId)
               ?? profiles[0];
    }

    /// <summary>
    /// Makes sure there is a profile list with at least one profile, and that the selection
    /// points at one of them.
    /// </summary>
    private void EnsureDevBuilderProfiles()
    {
        _settings.DevBuilderProfiles ??= new List<DevBuilderProfile>();
        if (_settings.DevBuilderProfiles.Count == 0)
            _settings.DevBuilderProfiles.Add(new DevBuilderProfile());
        if (_settings.DevBuilderProfiles.All(p => p.Id != _settings.DevBuilderSelectedProfileId))
            _settings.DevBuilderSelectedProfileId = _settings.DevBuilderProfiles[0].Id;
    }

    /// <summary>
    /// Fills the Dev Builder pane from the current profile. The change handlers are muted while
    /// the boxes are set, and the shown profile becomes the one edits are saved into.
    /// </summary>
    private void RefreshDevBuilderPane()
    {
        EnsureDevBuilderProfiles();
        var profile = CurrentDevBuilderProfile();
        if (profile is null)
            return;

        var workshop = _service.Paths.WorkshopContent ?? "";
        _devBuilderUiBusy = true;
        try
        {
            DevBuilderProfileCombo.DisplayMemberPath = nameof(DevBuilderProfile.Name);
            DevBuilderProfileCombo.ItemsSource = null;
            DevBuilderProfileCombo.ItemsSource = _settings.DevBuilderProfiles.ToList();
            DevBuilderProfileCombo.SelectedItem = profile;
            DevBuilderNameBox.Text = profile.Name;
            FillDevBuilderMapCombo(profile);
            DevBuilderExportDestBox.Text = profile.ExportDestFolder ?? "";
            RebuildDevBuilderRequired(workshop);
            RebuildDevBuilderRecommended(profile, workshop);
            RebuildDevBuilderExtras(profile, workshop);
            RefreshDevBuilderWarnings(profile, workshop);
            _devBuilderFocus = profile;
        }
        finally
        {
            _devBuilderUiBusy = false;
        }
    }

    /// <summary>The folder of the Mine server a profile was imported from, when it has one here.</summary>
    private string? ResolveLinkedServerFolder(DevBuilderProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.LinkedServerKey))
            return null;
        var linked = _service.ActiveState.Servers.FirstOrDefault(s =>
            s.IsMine && string.Equals($"{s.Ip}:{s.Port}", profile.LinkedServerKey, StringComparison.OrdinalIgnoreCase));
        return linked is null ? null : FolderForServer(linked);
    }

    /// <summary>
    /// Fills the owner Paths pane: the DayZ Server installs found on this PC (with their game
    /// port) and the folders chosen for Mine servers.
    /// </summary>
    private void RefreshOwnerServerPath()
    {
        if (OwnerPathsPane is not Panel pane)
            return;

        // Only the lines added here are replaced; the pane's own heading stays.
        const string lineTag = "owner-path-line";
        foreach (var old in pane.Children.OfType<FrameworkElement>().Where(c => Equals(c.Tag, lineTag)).ToList())
            pane.Children.Remove(old);
        var text = (Brush)FindResource("TextBrush");
        var muted = (Brush)FindResource("MutedBrush");

        void Line(string s, Brush brush, double size = 12, bool bold = false) =>
            pane.Children.Add(new TextBlock
            {
                Text = s,
                Foreground = brush,
                FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4),
                Tag = lineTag,
            });

        Line("DayZ Server on this PC", text, 14, true);
        var installs = ListServerFolders();
        var main = ResolveDayZServerPath();
        if (installs.Count == 0)
            Line("No DayZ Server install found next to DayZ in your Steam library. Install “DayZ Server” from Steam (Tools) to run a server here.", muted);
        foreach (var root in installs)
        {
            var port = ServerFolderMods.TryReadGamePort(root);
            var tag = string.Equals(root, main, StringComparison.OrdinalIgnoreCase) ? " (default)" : "";
            Line(root + tag + (port is { } p ? $"  ·  port {p}" : "  ·  port 2302 (no -port= found)"), text);
        }

        var chosen = _settings.OwnerServerFolders?
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .ToList() ?? new();
        if (chosen.Count > 0)
        {
            Line("Folders chosen for your servers", text, 14, true);
            foreach (var kv in chosen)
                Line($"{kv.Key}  →  {kv.Value}" + (Directory.Exists(kv.Value) ? "" : "  (missing)"), Directory.Exists(kv.Value) ? text : muted);
        }
    }

    /// <summary>
    /// DayZ Server installs found on this PC: folders holding DayZServer_x64.exe in the Steam
    /// library that holds DayZ or the Workshop. Full paths, each once.
    /// </summary>
    private List<string> ListServerFolders()
    {
        var commons = new List<string>();
        var client = _service.Paths.DayZClient;
        if (!string.IsNullOrWhiteSpace(client))
            AddDir(commons, Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(client)));
        var workshop = _service.Paths.WorkshopContent;
        if (!string.IsNullOrWhiteSpace(workshop))
        {
            // …\steamapps\workshop\content\221100 → …\steamapps\common
            var steamapps = Directory.GetParent(Path.TrimEndingDirectorySeparator(workshop))?.Parent?.Parent;
            if (steamapps != null)
                AddDir(commons, Path.Combine(steamapps.FullName, "common"));
        }

        var found = new List<string>();
        foreach (var common in commons)
        {
            IEnumerable<string> dirs;
            try { dirs = Directory.EnumerateDirectories(common).ToList(); }
            catch { continue; }
            // The usual "DayZServer" folder is listed before any other install.
            foreach (var dir in dirs.OrderBy(d => Path.GetFileName(d).Equals("DayZServer", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                         .ThenBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                if (ServerFolderMods.IsServerInstall(dir))
                    AddDir(found, dir);
            }
        }
        return found;

        static void AddDir(List<string> list, string? dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return;
            var full = Path.GetFullPath(dir);
            if (!list.Any(d => d.Equals(full, StringComparison.OrdinalIgnoreCase)))
                list.Add(full);
        }
    }

    /// <summary>The default DayZ Server install on this PC, or null when none is found.</summary>
    private string? ResolveDayZServerPath() => ListServerFolders().FirstOrDefault();

    /// <summary>
    /// True while a DayZServer process runs from this folder: its files are locked, so copies
    /// into it wait until it stops.
    /// </summary>
    private static bool CopyHeldBecauseServerIsRunning(string folder) =>
        !string.IsNullOrWhiteSpace(folder) && ProcessLock.IsDayZServerRunning(folder);

    /// <summary>
    /// Find after a live pass with no column sort: answering servers first, busiest first, then by
    /// name; a cluster takes the place of its busiest member.
    /// </summary>
    private void ApplyFindOnlinePopulationSort()
    {
        if (!IsFindTab)
            return;
        var flat = DetachClusterRows();
        if (flat.Count < 2)
            return;
        var groupIp = UseIpGrouping;
        var sorted = flat
            .OrderBy(r => r.LiveOnline == false)
            .ThenByDescending(r => (groupIp ? ClusterSortPlayers(flat, r) : r.LivePlayers) ?? -1)
            .ThenBy(r => r.Entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        FoldClusterRows(sorted, openSelected: true);
    }

    /// <summary>Stores one A2S answer under the row's key and marks the key answered.</summary>
    private void RecordLiveQuery(ServerRow row, SourceInfo info)
    {
        _liveQuery[row.Key] = (info.Players, info.MaxPlayers, info.PingMs, info.PasswordRequired, info.Map ?? "", info.Name ?? "");
        _liveAnsweredKeys.Add(row.Key);
    }

    /// <summary>
    /// Centers a dialog on its owner in screen pixels (right across monitors with different
    /// scaling). False when either window has no handle yet or Windows refuses.
    /// </summary>
    private static bool CenterHwndOnWindow(Window dialog, Window owner)
    {
        try
        {
            var dlgHwnd = new WindowInteropHelper(dialog).Handle;
            var ownerHwnd = new WindowInteropHelper(owner).Handle;
            if (dlgHwnd == IntPtr.Zero || ownerHwnd == IntPtr.Zero)
                return false;
            if (!GetWindowRect(dlgHwnd, out var d) || !GetWindowRect(ownerHwnd, out var o))
                return false;
            var w = d.Right - d.Left;
            var h = d.Bottom - d.Top;
            var x = o.Left + (o.Right - o.Left - w) / 2;
            var y = o.Top + (o.Bottom - o.Top - h) / 2;
            const uint SwpNoSize = 0x0001, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
            return SetWindowPos(dlgHwnd, IntPtr.Zero, x, y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
        }
        catch
        {
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowRect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out WindowRect rect);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Nearest ancestor of type T, the element itself included. Walks the visual tree, and the
    /// logical tree for text elements (a Run inside a TextBlock has no visual parent).
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        DependencyObject? node = start;
        while (node != null)
        {
            if (node is T hit)
                return hit;
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }
}
