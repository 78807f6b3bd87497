/*
 * Runs the Dev Builder pane of the main window. It fills the map picker, the extra-mod rows and
 * the required and recommended mod lists, and shows warnings for the selected profile. Each
 * handler follows the same path: read the controls, change the profile, save through
 * `_settings.SaveIncludingDevBuilder`, then refresh either the whole pane or only the warnings,
 * and often call `Reclassify`. Generated checkboxes and buttons carry their Workshop id as a
 * `ulong` in `Tag`, and the change handlers read the ids back from there. Most handlers return
 * early while `_devBuilderUiBusy` is set.
 */
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Threading;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the map choices. It starts with the vanilla maps found under the client folder, then
    /// adds entries for saved values that the installed list would otherwise lose, and finally
    /// selects the entry that matches the profile.
    /// </summary>
    private void FillDevBuilderMapCombo(DevBuilderProfile profile)
    {
        var items = new List<DevBuilderMapChoice>();
        var root = _service.Paths.DayZClient;
        var workshop = _service.Paths.WorkshopContent;

        foreach (var (key, label) in DevBuilder.AvailableVanillaMaps(root))
            items.Add(new DevBuilderMapChoice { Label = label, VanillaKey = key });

        // A saved vanilla key that isn't installed gets its own "(saved)" entry, so the profile's
        // choice survives a refill. ChernarusPlus and keys that are already listed are skipped,
        // and a profile that uses a Workshop map skips this step entirely.
        if (profile.MapWorkshopId == 0 && !string.IsNullOrWhiteSpace(profile.MapVanillaKey) &&
            !profile.MapVanillaKey.Equals("ChernarusPlus", StringComparison.OrdinalIgnoreCase) &&
            items.All(i => !i.VanillaKey.Equals(profile.MapVanillaKey, StringComparison.OrdinalIgnoreCase)))
        {
            // When the catalogue has no label for the key, `meta.Label` is empty and the raw key
            // is shown instead, for example "SomeKey (saved)".
            var meta = DevBuilder.VanillaMaps.FirstOrDefault(m =>
                m.Key.Equals(profile.MapVanillaKey, StringComparison.OrdinalIgnoreCase));
            items.Add(new DevBuilderMapChoice
            {
                Label = (string.IsNullOrEmpty(meta.Label) ? profile.MapVanillaKey : meta.Label) + " (saved)",
                VanillaKey = profile.MapVanillaKey
            });
        }

        if (profile.MapWorkshopId > 0)
        {
            // The Workshop map is always added when an id is set. The label falls back to
            // "Workshop map 123" when no name can be resolved from the workshop folder.
            var wsName = WorkshopScanner.TryResolveName(workshop, profile.MapWorkshopId);
            items.Add(new DevBuilderMapChoice
            {
                Label = string.IsNullOrWhiteSpace(wsName)
                    ? $"Workshop map {profile.MapWorkshopId}"
                    : wsName + " (Workshop)",
                WorkshopId = profile.MapWorkshopId
            });
        }

        DevBuilderMapCombo.ItemsSource = items;
        // The conditional binds looser than `??`, so the fallback to `items[0]` applies only to
        // the vanilla branch. The Workshop branch always finds a match because its entry was just
        // added above.
        DevBuilderMapCombo.SelectedItem = profile.MapWorkshopId > 0
            ? items.FirstOrDefault(i => i.WorkshopId == profile.MapWorkshopId)
            : items.FirstOrDefault(i => i.VanillaKey.Equals(profile.MapVanillaKey, StringComparison.OrdinalIgnoreCase))
                ?? items[0];
    }

    /// <summary>
    /// Switches the extras grid between one column (pane narrower than 720) and two columns. The
    /// null guard covers size events that arrive before the list exists.
    /// </summary>
    private void OwnerDevBuilderPane_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DevBuilderExtrasList is null) return;
        DevBuilderExtrasList.Columns = e.NewSize.Width < 720 ? 1 : 2;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches GB, which is the largest unit.
    /// For example, 1,572,864 bytes becomes 1536 and then 1.5, giving "1.5 MB". KB is shown without
    /// decimals, and 5 TB prints as "5120.0 GB".
    /// </summary>
    private static string FormatDevBuilderBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        string[] units = { "KB", "MB", "GB" };
        double v = bytes;
        var u = -1;
        do { v /= 1024; u++; }
        while (v >= 1024 && u < units.Length - 1);
        return u == 0 ? $"{v:0} {units[u]}" : $"{v:0.0} {units[u]}";
    }

    /// <summary>
    /// Returns "Missing" when the mod folder is absent. Otherwise it sums the length of every file
    /// in all subfolders. Files that can't be read are skipped, and a zero total or a failed
    /// enumeration reports just "On disk".
    /// </summary>
    private static string DevBuilderExtraSizeOrMissing(string workshop, ulong id)
    {
        if (!DevBuilder.IsOnDisk(workshop, id)) return "Missing";
        try
        {
            var dir = Path.Combine(workshop, id.ToString());
            long bytes = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try { bytes += new FileInfo(f).Length; } catch { }
            }
            return bytes > 0 ? FormatDevBuilderBytes(bytes) : "On disk";
        }
        catch { return "On disk"; }
    }

    /// <summary>
    /// Recreates one bordered row per distinct non-zero extra id. Each row holds a launch checkbox,
    /// a Map button, a Steam button and a label, and the label uses the missing brush when the mod
    /// isn't on disk.
    /// </summary>
    private void RebuildDevBuilderExtras(DevBuilderProfile profile, string workshop)
    {
        DevBuilderExtrasList.Children.Clear();
        var dedup = profile.ExtraModIds.Where(id => id != 0).Distinct().ToList();
        // When there are no extras, a single hint text replaces the grid and no checkboxes exist,
        // so the launch-box enumeration yields nothing.
        if (dedup.Count == 0)
        {
            DevBuilderExtrasList.Columns = 1;
            DevBuilderExtrasList.Children.Add(new TextBlock
            {
                Text = "None yet — paste a Workshop id below and Add.",
                FontSize = 12,
                Foreground = (Brush)FindResource("MutedBrush"),
                Margin = new Thickness(8),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // `ActualWidth` is 0 before the first layout pass. In that case the current column count
        // is kept and the SizeChanged handler sets it later.
        if (OwnerDevBuilderPane.ActualWidth > 0)
            DevBuilderExtrasList.Columns = OwnerDevBuilderPane.ActualWidth < 720 ? 1 : 2;

        var text = (Brush)FindResource("TextBrush");
        // This makes sure the profile holds a non-null launch list before it is read. The profile
        // object itself is changed, even though nothing is saved here.
        profile.ExtraLaunchIds ??= new List<ulong>();
        var launchSet = profile.ExtraLaunchIds.ToHashSet();
        foreach (var id in dedup)
        {
            var name = WorkshopScanner.TryResolveName(workshop, id);
            var label = string.IsNullOrWhiteSpace(name) ? $"Workshop {id}" : name;
            var size = DevBuilderExtraSizeOrMissing(workshop, id);
            var onDisk = DevBuilder.IsOnDisk(workshop, id);
            var tip = $"{label}\n{size}\n{id}";

            // `IsChecked` is set in the initializer, before the Checked and Unchecked handlers are
            // attached, so building the row doesn't trigger a save.
            var launchBox = new CheckBox
            {
                IsChecked = launchSet.Contains(id),
                Tag = id,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Launch with Builder — off by default"
            };
            launchBox.Checked += DevBuilderExtraLaunch_Changed;
            launchBox.Unchecked += DevBuilderExtraLaunch_Changed;

            var steamBtn = new Button
            {
                Content = "Steam",
                Padding = new Thickness(6, 2, 6, 2),
                FontSize = 11,
                Tag = id,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Open Workshop page"
            };
            steamBtn.Click += DevBuilderExtraSteam_Click;

            var mapBtn = new Button
            {
                Content = "Map",
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 11,
                Tag = id,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Use this Workshop mod as the profile's map"
            };
            mapBtn.Click += DevBuilderExtraUseAsMap_Click;

            var row = new DockPanel
            {
                Margin = new Thickness(4),
                LastChildFill = true
            };
            // Steam is docked right first and Map docked right second, so Map sits to Steam's
            // left. The checkbox docks left, and the undocked label, added last, fills the
            // remaining width.
            DockPanel.SetDock(steamBtn, Dock.Right);
            row.Children.Add(steamBtn);
            DockPanel.SetDock(mapBtn, Dock.Right);
            row.Children.Add(mapBtn);
            DockPanel.SetDock(launchBox, Dock.Left);
            row.Children.Add(launchBox);
            row.Children.Add(new TextBlock
            {
                Text = $"{label}  ·  {size}  ·  {id}",
                FontSize = 12,
                Foreground = onDisk ? text : (Brush)FindResource("ModMissingBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = tip
            });
            var cell = new Border
            {
                Child = row,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(2),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 67, 60)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromArgb(34, 74, 85, 76))
            };
            DevBuilderExtrasList.Children.Add(cell);
        }
    }

    /// <summary>
    /// Builds the "OK"/"Missing" badge used by both mod lists. Callers may override its default
    /// left margin of 10.
    /// </summary>
    private TextBlock DevBuilderStatusLabel(bool ok) =>
        new()
        {
            Text = ok ? "OK" : "Missing",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = ok ? (Brush)FindResource("ModUpToDateBrush") : (Brush)FindResource("ModMissingBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };

    /// <summary>
    /// Required mods are display-only. Each one gets a bordered name plus an on-disk badge and no
    /// checkbox, so the user can't opt out of them.
    /// </summary>
    private void RebuildDevBuilderRequired(string workshop)
    {
        DevBuilderRequiredList.Children.Clear();
        foreach (var entry in DevBuilder.Required)
        {
            var ok = DevBuilder.IsOnDisk(workshop, entry.Id);
            var cell = new Border
            {
                Margin = new Thickness(0, 0, 10, 6),
                Padding = new Thickness(8, 4, 8, 4),
                BorderBrush = new SolidColorBrush(Color.FromRgb(74, 85, 76)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                ToolTip = $"{entry.Tip} · {entry.Id}"
            };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = entry.Name,
                FontSize = 12,
                Foreground = (Brush)FindResource("TextBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var status = DevBuilderStatusLabel(ok);
            status.Margin = new Thickness(8, 0, 0, 0);
            panel.Children.Add(status);
            cell.Child = panel;
            DevBuilderRequiredList.Children.Add(cell);
        }
    }

    /// <summary>
    /// Builds one checkbox per recommended mod, ticked when its id is in `RecommendedEnabled`. The
    /// role suffix marks deploy-only and editor-only mods. As with the extras, `IsChecked` is set
    /// before the handlers are attached.
    /// </summary>
    private void RebuildDevBuilderRecommended(DevBuilderProfile profile, string workshop)
    {
        DevBuilderRecommendedList.Children.Clear();
        var enabled = profile.RecommendedEnabled.ToHashSet();
        foreach (var entry in DevBuilder.Recommended)
        {
            var ok = DevBuilder.IsOnDisk(workshop, entry.Id);
            var role = entry.Role switch
            {
                DevBuilderModRole.ServerDeploy => " · deploy",
                DevBuilderModRole.EditorOnly => " · editor",
                _ => ""
            };
            var tip = $"{entry.Tip} · {entry.Id}";
            var check = new CheckBox
            {
                IsChecked = enabled.Contains(entry.Id),
                FontSize = 12,
                Tag = entry.Id,
                Margin = new Thickness(0, 0, 12, 6),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip
            };
            check.Checked += DevBuilderRecommended_Changed;
            check.Unchecked += DevBuilderRecommended_Changed;
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = entry.Name + role,
                Foreground = (Brush)FindResource("TextBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(DevBuilderStatusLabel(ok));
            check.Content = panel;
            DevBuilderRecommendedList.Children.Add(check);
        }
    }

    /// <summary>
    /// Shows one bullet per warning, or clears the text when there are none.
    /// </summary>
    private void RefreshDevBuilderWarnings(DevBuilderProfile profile, string workshop)
    {
        var warnings = DevBuilder.CollectWarnings(profile, workshop);
        DevBuilderWarnText.Text = warnings.Count == 0
            ? ""
            : string.Join("\n", warnings.Select(w => "• " + w));
    }

    /// <summary>
    /// Copies the name, map and export fields into the focused profile, or into the current one
    /// when none has focus. It then saves, marks that profile as selected and refreshes only the
    /// warnings, not the whole pane.
    /// </summary>
    private void PersistDevBuilderProfile()
    {
        var profile = _devBuilderFocus ?? CurrentDevBuilderProfile();
        if (profile is null) return;

        // A blank name box keeps the existing name rather than clearing it.
        profile.Name = string.IsNullOrWhiteSpace(DevBuilderNameBox.Text)
            ? profile.Name
            : DevBuilderNameBox.Text.Trim();
        if (DevBuilderMapCombo.SelectedItem is DevBuilderMapChoice map)
        {
            // Picking a Workshop map clears the vanilla key, so only one kind of map is stored. A
            // vanilla pick stores WorkshopId 0 from the choice.
            profile.MapWorkshopId = map.WorkshopId;
            profile.MapVanillaKey = map.WorkshopId > 0 ? "" : map.VanillaKey;
        }
        // A blank export folder is stored as null rather than an empty string.
        profile.ExportDestFolder = string.IsNullOrWhiteSpace(DevBuilderExportDestBox.Text)
            ? null
            : DevBuilderExportDestBox.Text.Trim();
        profile.UpdatedUtc = DateTimeOffset.UtcNow;
        _settings.DevBuilderSelectedProfileId = profile.Id;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderWarnings(profile, _service.Paths.WorkshopContent);
    }

    private void DevBuilderAddExtra_Click(object sender, RoutedEventArgs e)
    {
        if (_devBuilderUiBusy) return;
        var profile = CurrentDevBuilderProfile();
        if (profile is null) return;
        // Rejects anything that isn't a plain positive integer, including 0, before the profile is
        // touched.
        if (!ulong.TryParse((DevBuilderAddExtraBox.Text ?? "").Trim(), out var id) || id == 0)
        {
            Alert("Extra mods", "Paste a Workshop id (numbers only), then Add.");
            return;
        }

        profile.ExtraModIds ??= new List<ulong>();
        profile.ExtraLaunchIds ??= new List<ulong>();
        // A repeated id isn't added twice. New ids are also not put in `ExtraLaunchIds`, so an
        // added mod starts with launch off.
        if (!profile.ExtraModIds.Contains(id))
            profile.ExtraModIds.Add(id);
        DevBuilderAddExtraBox.Text = "";
        profile.UpdatedUtc = DateTimeOffset.UtcNow;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderPane();
        Reclassify();
    }

    /// <summary>
    /// Launch-list rows live inside a DockPanel next to Steam. Bare CheckBox
    /// children are yielded as well.
    /// </summary>
    private IEnumerable<CheckBox> DevBuilderExtraLaunchBoxes()
    {
        foreach (var child in DevBuilderExtrasList.Children)
        {
            // Rows built by `RebuildDevBuilderExtras` are a Border around a DockPanel. Only their
            // checkboxes are returned, so the Map and Steam buttons and the label are ignored.
            if (child is Border border && border.Child is DockPanel row)
            {
                foreach (var cb in row.Children.OfType<CheckBox>())
                    yield return cb;
                continue;
            }
            if (child is CheckBox cb1) yield return cb1;
        }
    }

    /// <summary>
    /// Rebuilds the whole launch list from every ticked box instead of toggling one id. The stored
    /// list therefore follows display order, and any stale ids are dropped.
    /// </summary>
    private void DevBuilderExtraLaunch_Changed(object sender, RoutedEventArgs e)
    {
        if (_devBuilderUiBusy) return;
        var profile = CurrentDevBuilderProfile();
        if (profile is null) return;
        profile.ExtraLaunchIds = DevBuilderExtraLaunchBoxes()
            .Where(b => b.IsChecked == true && b.Tag is ulong)
            .Select(b => (ulong)b.Tag!)
            .Distinct()
            .ToList();
        profile.UpdatedUtc = DateTimeOffset.UtcNow;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderWarnings(profile, _service.Paths.WorkshopContent);
        Reclassify();
    }

    private void DevBuilderRemoveSelectedExtras_Click(object sender, RoutedEventArgs e)
    {
        var profile = CurrentDevBuilderProfile();
        if (profile is null) return;
        // The Launch checkboxes double as the selection for removal. Removing a mod therefore also
        // unticks its launch state by taking it out of both lists.
        var selected = DevBuilderExtraLaunchBoxes()
            .Where(b => b.IsChecked == true && b.Tag is ulong)
            .Select(b => (ulong)b.Tag!)
            .ToHashSet();
        if (selected.Count == 0)
        {
            Alert("Extra mods", "Tick Launch on the Extra mods you want to remove, then Remove selected.");
            return;
        }

        profile.ExtraModIds.RemoveAll(selected.Contains);
        profile.ExtraLaunchIds ??= new List<ulong>();
        profile.ExtraLaunchIds.RemoveAll(selected.Contains);
        profile.UpdatedUtc = DateTimeOffset.UtcNow;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderPane();
        Reclassify();
    }

    private void DevBuilderExtraSteam_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ulong id } || id == 0) return;
        try
        {
            // `UseShellExecute` hands the Workshop URL to the system's default handler. A failure
            // to open it is shown as an alert instead of being thrown.
            Process.Start(new ProcessStartInfo(WorkshopScanner.SteamWorkshopUrl(id)) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Alert("Steam", ex.Message);
        }
    }

    /// <summary>
    /// Promotes an extra mod to be the profile's Workshop map.
    /// </summary>
    private void DevBuilderExtraUseAsMap_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ulong id } || id == 0) return;
        var profile = CurrentDevBuilderProfile();
        if (profile is null) return;
        // The previous Workshop map is moved into the extras so it isn't lost. For example, with
        // map 111, clicking Map on extra 222 adds 111 to the extras, removes 222, and makes 222
        // the map.
        if (profile.MapWorkshopId > 0 && profile.MapWorkshopId != id && !profile.ExtraModIds.Contains(profile.MapWorkshopId))
            profile.ExtraModIds.Add(profile.MapWorkshopId);
        profile.MapWorkshopId = id;
        profile.MapVanillaKey = "";
        // The new map id is removed from both extra lists, so the same mod isn't loaded twice.
        profile.ExtraModIds.RemoveAll(x => x == id);
        profile.ExtraLaunchIds?.RemoveAll(x => x == id);
        profile.UpdatedUtc = DateTimeOffset.UtcNow;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderPane();
        Reclassify();
        DevBuilderStatusText.Text = "Map set from Extra mods. Launch Builder will load that Workshop world.";
    }

    private void DevBuilderProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_devBuilderUiBusy) return;
        if (DevBuilderProfileCombo.SelectedItem is not DevBuilderProfile p) return;
        // Saves the pane's fields before switching. `PersistDevBuilderProfile` also writes the
        // selected id, so `p.Id` must be assigned after it to make the new profile the selection.
        PersistDevBuilderProfile();
        _settings.DevBuilderSelectedProfileId = p.Id;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderPane();
    }

    private void DevBuilderNewProfile_Click(object sender, RoutedEventArgs e)
    {
        EnsureDevBuilderProfiles();
        // Saves the current pane's fields before the new profile takes over the selection and the
        // pane is refreshed.
        PersistDevBuilderProfile();
        var profile = new DevBuilderProfile
        {
            Name = "New profile",
            MapVanillaKey = "ChernarusPlus",
            UpdatedUtc = DateTimeOffset.UtcNow
        };
        _settings.DevBuilderProfiles.Add(profile);
        _settings.DevBuilderSelectedProfileId = profile.Id;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderPane();
    }

    private void DevBuilderRenameProfile_Click(object sender, RoutedEventArgs e)
    {
        var profile = CurrentDevBuilderProfile();
        if (profile is null) return;
        var name = PromptText("Rename profile", "Name", profile.Name);
        // A blank result, including a cancelled prompt, leaves the name unchanged.
        if (string.IsNullOrWhiteSpace(name)) return;
        profile.Name = name.Trim();
        profile.UpdatedUtc = DateTimeOffset.UtcNow;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderPane();
    }

    private void DevBuilderDeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        EnsureDevBuilderProfiles();
        // Refusing to delete below one profile guarantees that `DevBuilderProfiles[0]` still
        // exists after the removal, so it can become the new selection.
        if (_settings.DevBuilderProfiles.Count <= 1)
        {
            Alert("Dev Builder", "Keep at least one profile.");
            return;
        }
        var profile = CurrentDevBuilderProfile();
        if (profile is null) return;
        // `defaultOk: false` makes the confirmation default to not deleting.
        if (!Confirm("Delete profile", $"Delete “{profile.Name}”?", defaultOk: false)) return;
        _settings.DevBuilderProfiles.RemoveAll(p => p.Id == profile.Id);
        _settings.DevBuilderSelectedProfileId = _settings.DevBuilderProfiles[0].Id;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderPane();
        Reclassify();
    }

    private void DevBuilderName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_devBuilderUiBusy) return;
        // After the name is saved, the pane is refreshed so that other controls pick up the new
        // name.
        PersistDevBuilderProfile();
        RefreshDevBuilderPane();
    }

    private void DevBuilderMap_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_devBuilderUiBusy) return;
        PersistDevBuilderProfile();
    }

    private void DevBuilderExportDest_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_devBuilderUiBusy) return;
        PersistDevBuilderProfile();
    }

    /// <summary>
    /// Rebuilds `RecommendedEnabled` from every ticked box, in list order. It accepts either a bare
    /// checkbox or one nested in a panel, and it skips any box whose `Tag` isn't a `ulong` id.
    /// </summary>
    private void DevBuilderRecommended_Changed(object sender, RoutedEventArgs e)
    {
        if (_devBuilderUiBusy) return;
        var profile = CurrentDevBuilderProfile();
        if (profile is null) return;
        var enabled = new List<ulong>();
        foreach (var child in DevBuilderRecommendedList.Children)
        {
            CheckBox? box = child as CheckBox;
            if (box is null && child is Panel panel)
                box = panel.Children.OfType<CheckBox>().FirstOrDefault();
            if (box is null || box.IsChecked != true) continue;
            if (box.Tag is ulong id)
                enabled.Add(id);
        }
        profile.RecommendedEnabled = enabled;
        profile.UpdatedUtc = DateTimeOffset.UtcNow;
        _settings.SaveIncludingDevBuilder();
        RefreshDevBuilderWarnings(profile, _service.Paths.WorkshopContent);
        Reclassify();
    }
}
