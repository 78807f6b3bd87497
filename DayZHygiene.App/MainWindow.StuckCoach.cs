/*
 * Covers three jobs for the main window: the marked-selection summary and cleanup button, a modal
 * prompt helper, and a guided "stuck on one server" coach. Every prompt goes through AskCentered,
 * which returns the clicked label, or null for Cancel or a closed window; callers treat null as
 * "stop". The coach is a loop over a step value that runs from intro to server pick to scan. The
 * scan builds an unsubscribe plan, then branches to preview, landing pack, nuclear or unstuck. A
 * cleanup ends with a report, an optional tip share, a leftover-folder prompt and a no-mods test
 * prompt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DayZHygiene.Core;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;
using WinFormsFolderDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace DayZHygiene.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Refreshes the selection label and the cleanup button from the current tab, pane and marked
    /// rows. The button is enabled only when at least one row is marked.
    /// </summary>
    private void UpdateSelectionText()
    {
        // On the desk tab, and in an empty pane below, the label is cleared and the button is
        // disabled before any rows are read.
        if (IsDeskTab)
        {
            SelectionText.Text = "";
            DeleteCta.IsEnabled = false;
            DeleteCta.Content = "Steam cleanup";
            return;
        }

        if (_pane == PaneMode.Empty)
        {
            SelectionText.Text = "";
            DeleteCta.Content = "Steam cleanup";
            DeleteCta.IsEnabled = false;
            return;
        }

        // The total is summed before the empty check. With no marks the sum is 0 and only the
        // count decides the message.
        var marked = MarkedModRows();
        var total = marked.Sum(m => m.Model.SizeBytes);
        if (marked.Count == 0)
        {
            // Leftovers shows "Nothing to mark" when the last classification is missing (null
            // counts as 0) or reports no unused mods. DiskAll shows its message when no mods were
            // loaded at all.
            SelectionText.Text = _pane switch
            {
                PaneMode.Empty => "",
                PaneMode.Leftovers when (_lastClassify?.UnusedCount ?? 0) == 0 => "Nothing to mark",
                PaneMode.DiskAll when _mods.Count == 0 => "No Workshop folders on disk",
                _ => "Nothing marked — Mark visible"
            };
            DeleteCta.Content = "Steam cleanup";
            DeleteCta.IsEnabled = false;
            return;
        }

        var label = FormatGb(total);
        // Only rows whose role is shared with another active entry count here, and the split is
        // shown only in the Selection pane. For example, 3 marked rows of 2.0 GB with 0.5 GB
        // shared read "Marked 2.0 GB · 0.5 GB shared" in Selection and "Marked 2.0 GB (3)"
        // elsewhere.
        var sharedBytes = marked.Where(m => m.SelectionRole == SelectionRole.SharedWithOtherActive)
            .Sum(m => m.Model.SizeBytes);
        SelectionText.Text = _pane == PaneMode.Selection && sharedBytes > 0
            ? $"Marked {label} · {FormatGb(sharedBytes)} shared"
            : $"Marked {label} ({marked.Count})";
        DeleteCta.Content = $"Steam cleanup ({label})";
        DeleteCta.IsEnabled = true;
    }

    /// <summary>
    /// Uses binary gigabytes with one decimal place. For example, 1,610,612,736 bytes divided by
    /// 1,073,741,824 gives "1.5 GB".
    /// </summary>
    private static string FormatGb(long bytes) => $"{bytes / (1024d * 1024d * 1024d):0.0} GB";

    /// <summary>
    /// Returns true only when OK is clicked. Cancel is the default (Enter) button unless defaultOk
    /// is set, so pressing Enter on a risky prompt declines.
    /// </summary>
    private bool Confirm(string title, string body, bool defaultOk = false)
    {
        var pick = AskCentered(title, body, new[] { "OK", "Cancel" }, null,
            defaultButton: defaultOk ? "OK" : "Cancel");
        return pick == "OK";
    }

    /// <summary>
    /// Returns true only for Next. Cancel is the default, so Enter, Esc or closing the window all
    /// give false.
    /// </summary>
    private bool AskNextCancel(string title, string body)
    {
        var pick = AskCentered(title, body, new[] { "Next", "Cancel" }, null, defaultButton: "Cancel");
        return pick == "Next";
    }

    /// <summary>
    /// Convenience overload that makes this window the owner and leaves the default button to the
    /// fallback rule below.
    /// </summary>
    private string? AskCentered(string title, string body, params string[] buttons)
        => AskCentered(title, body, buttons, this);

    /// <summary>
    /// Builds a modal dialog in code, centred on its owner, and blocks until a button is clicked or
    /// the window closes. It returns the label that was clicked, or null when the choice was any
    /// casing of "Cancel" or no button was clicked.
    /// </summary>
    private string? AskCentered(string title, string body, string[] buttons, Window? owner = null, string? defaultButton = null)
    {
        // At least one button is required, because the default-button fallback below indexes into
        // the array.
        if (buttons.Length == 0)
        {
            throw new ArgumentException("Need at least one button.", nameof(buttons));
        }

        // A null owner falls back to this window, so the dialog is always owned and centred over a
        // window.
        owner ??= this;
        var dialog = new Window
        {
            Title = title,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420,
            MaxWidth = buttons.Length >= 5 ? 640 : 560,
            ShowInTaskbar = false,
            Background = (Brush)FindResource("BgBrush"),
            Foreground = (Brush)FindResource("TextBrush"),
        };
        // Captured by each button's click handler. It stays null when the user closes the dialog
        // with the title-bar button.
        string? chosen = null;
        var panel = new DockPanel { Margin = new Thickness(16) };
        var buttonBar = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // The button bar is docked at the bottom and added before the body text, so the text, as
        // the last child, fills the remaining space above it.
        DockPanel.SetDock(buttonBar, Dock.Bottom);
        // Without an explicit default, the last button becomes the default. For { "OK", "Cancel" }
        // that is Cancel, and a single "OK" is its own default.
        var defaultLabel = defaultButton ?? (buttons.Length == 1 ? buttons[0] : buttons[buttons.Length - 1]);
        foreach (var label in buttons)
        {
            // A button labelled Cancel (in any casing) becomes the Esc button, and its label is
            // turned into null on return.
            var isCancel = string.Equals(label, "Cancel", StringComparison.OrdinalIgnoreCase);
            var btn = new Button
            {
                Content = label,
                MinWidth = 88,
                Margin = new Thickness(8, 4, 0, 0),
                Padding = new Thickness(12, 4, 12, 4),
                IsCancel = isCancel,
                IsDefault = string.Equals(label, defaultLabel, StringComparison.OrdinalIgnoreCase),
            };
            btn.Click += (_, _) =>
            {
                chosen = label;
                dialog.Close();
            };
            buttonBar.Children.Add(btn);
        }
        panel.Children.Add(buttonBar);
        // Dialogs with five or more buttons get a wider window (640) and wider text (580) so the
        // button row and body fit. Others use 560 and 500.
        panel.Children.Add(new TextBlock
        {
            Text = body,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = buttons.Length >= 5 ? 580 : 500,
            Foreground = (Brush)FindResource("TextBrush"),
        });
        dialog.Content = panel;
        // Placement is computed before ShowDialog, because startup location is manual and the
        // window would otherwise open at its default position.
        CenterDialogOnOwner(dialog, owner);
        dialog.ShowDialog();
        return chosen is not null && !string.Equals(chosen, "Cancel", StringComparison.OrdinalIgnoreCase)
            ? chosen
            : null;
    }

    /// <summary>
    /// Single-button notice. The returned label is discarded because "OK" is the only possible
    /// outcome.
    /// </summary>
    private void Alert(string title, string body) => AskCentered(title, body, ["OK"]);

    private void Alert(Window owner, string title, string body) =>
        AskCentered(title, body, ["OK"], owner);

    /// <summary>
    /// The returned task is discarded so the click handler returns at once. The coach then runs
    /// through its awaits, resuming on the window's dispatcher.
    /// </summary>
    private void StuckOnOneServer_Click(object sender, RoutedEventArgs e) =>
        _ = ShowStuckOnOneServerCoachAsync();

    /// <summary>
    /// Runs the coach as a state machine: each pass of the loop handles the current step. A break
    /// leaves the switch and re-enters the loop with the new step, while continue repeats the same
    /// step.
    /// </summary>
    private async Task ShowStuckOnOneServerCoachAsync()
    {
        var step = StuckCoachStep.Intro;
        // Kept outside the loop so the chosen landing host survives a return from later dialogs to
        // the Scan step.
        ActiveServerEntry? sticky = null;

        while (true)
        {
            switch (step)
            {
                case StuckCoachStep.Intro:
                {
                    var intro = AskCentered(
                        "Stuck on one server?",
                        "Bait Workshop mods redirect every join to a trap host (PapaDayZ, Manhunt, …).\n\n" +
                        "Cleaning only the landing host’s mods is not enough — the redirect usually came from a bait opener.\n\n" +
                        "Unstuck scans all mods for redirect bait, unsubscribes those packs’ Unique mods plus the landing host’s Unique mods, then shows what it cleaned.\n\n" +
                        "Unload / delete folders ≠ Unsubscribe. Close DayZ first.",
                        new[] { "Next", "Cancel" },
                        defaultButton: "Cancel");
                    // Only Next moves on. Cancel or closing the window returns null, which ends
                    // the coach.
                    if (!string.Equals(intro, "Next", StringComparison.OrdinalIgnoreCase))
                        return;

                    // The client check runs twice: first to prompt, then again after the user says
                    // it is closed. If the game is still running, the coach stops instead of
                    // unsubscribing under it.
                    if (ProcessLock.IsDayZClientRunning())
                    {
                        if (!Confirm(
                                "Close DayZ",
                                "DayZ is still open. Close it (and quiet Steam downloads) before unsubscribing.\n\n" +
                                "OK = I closed DayZ · Cancel = stop · Back = intro",
                                defaultOk: false))
                        {
                            return;
                        }

                        if (ProcessLock.IsDayZClientRunning())
                        {
                            Alert("Stuck on one server?",
                                "DayZ is still running. Close it, then open this coach again from Settings → Maintenance or How to.");
                            return;
                        }
                    }
                    step = StuckCoachStep.PickServer;
                    break;
                }
                case StuckCoachStep.PickServer:
                {
                    // The picker yields a kind plus an entry. The entry is used only for a normal
                    // server pick and can be null, which also ends the coach.
                    var (pick, entry) = AskPickStuckServer();
                    if (pick == StuckServerPickKind.Cancel)
                        return;
                    if (pick == StuckServerPickKind.Back)
                    {
                        step = StuckCoachStep.Intro;
                        break;
                    }
                    if (pick == StuckServerPickKind.Nuclear)
                    {
                        // Back from the nuclear branch returns to the server picker. Any other
                        // outcome ends the coach, since the nuclear flow shows its own follow-up
                        // prompts.
                        var nav = await RunStuckNuclearBranchAsync(allowBack: true);
                        if (nav == StuckNav.Back)
                        {
                            step = StuckCoachStep.PickServer;
                            break;
                        }
                        return;
                    }
                    sticky = entry;
                    if (sticky is null)
                        return;
                    step = StuckCoachStep.Scan;
                    break;
                }
                case StuckCoachStep.Scan:
                {
                    // Guards against reaching Scan without a host by sending the user back to the
                    // picker.
                    if (sticky is null)
                    {
                        step = StuckCoachStep.PickServer;
                        break;
                    }

                    StuckBaitUnstuckPlan plan;
                    // The busy state is cleared in the finally block, so the window stays usable
                    // even when building the plan throws.
                    SetAppBusy(true, "Scanning Workshop for redirect bait…");
                    try
                    {
                        plan = await BuildStuckBaitUnstuckPlanAsync(sticky);
                    }
                    finally
                    {
                        SetAppBusy(false, null);
                    }

                    // The plan counts as empty only when there is nothing from the bait scan and
                    // no remembered landing pack. A plan with just a landing pack goes on to the
                    // main dialog, where "Entire landing pack" can use it.
                    if (plan.AllUnsubIds.Count == 0 && plan.StickyPackIds.Count == 0)
                    {
                        var none = AskCentered(
                            "Nothing to clean yet",
                            "Hygiene has no remembered Workshop list for the landing host and found no redirect-named mods on disk.\n\n" +
                            $"Landing: {FriendlyName(sticky)}\n\n" +
                            "Sync while that host is up, or open the bait server once in Find so Hygiene remembers its pack — then try again.\n\n" +
                            "Nuclear Unsubscribe all is last resort.",
                            new[] { "Nuclear…", "Back", "Cancel" },
                            defaultButton: "Cancel");
                        if (none == null)
                            return;
                        if (string.Equals(none, "Back", StringComparison.OrdinalIgnoreCase))
                        {
                            step = StuckCoachStep.PickServer;
                            break;
                        }
                        if (string.Equals(none, "Nuclear…", StringComparison.OrdinalIgnoreCase))
                        {
                            var nav = await RunStuckNuclearBranchAsync(allowBack: true);
                            // Continue keeps the step at Scan, so going Back from the nuclear
                            // prompt rescans and reopens this dialog.
                            if (nav == StuckNav.Back)
                                continue;
                        }
                        return;
                    }

                    // At most six opener labels are listed to keep the dialog short. A placeholder
                    // points to the fallback note when none matched.
                    var focusLabels = plan.OpenerLabels.Count > 0
                        ? string.Join(", ", plan.OpenerLabels.Take(6))
                        : "(none matched by name — see fallback note)";

                    var previewBody =
                        $"Landing host: {FriendlyName(sticky)}\n{sticky.Ip}:{sticky.Port}\n\n" +
                        $"Redirect-named mods: {plan.RedirectIds.Count}\n" +
                        $"Bait opener Unique: {plan.OpenerUniqueIds.Count}\n" +
                        $"Landing Unique: {plan.StickyUniqueIds.Count}\n" +
                        $"Total to unsubscribe: {plan.AllUnsubIds.Count}\n\n" +
                        $"Likely bait openers:\n{focusLabels}\n\n" +
                        (plan.UsedJoinFallback
                            ? "No redirect-named Workshop title matched. Using recent Hygiene/join Unique mods as opener fallback.\n\n"
                            : "") +
                        "Will unsubscribe:\n" +
                        StuckSurgicalCleanup.FormatIdLines(plan.AllUnsubIds, plan.Names, 14, plan.IdReasons) +
                        "\n\nShared mods on your other Favourites/Active stay. Nuclear = wipe everything.";

                    // Six buttons, so AskCentered uses the wider layout. Cancel is the default, so
                    // Enter does nothing destructive.
                    var choice = AskCentered(
                        "Unstuck scan",
                        previewBody,
                        new[] { "Unstuck now", "Preview only", "Entire landing pack", "Nuclear…", "Back", "Cancel" },
                        defaultButton: "Cancel");
                    if (choice == null)
                        return;
                    if (string.Equals(choice, "Back", StringComparison.OrdinalIgnoreCase))
                    {
                        step = StuckCoachStep.PickServer;
                        break;
                    }

                    // Read-only branch that lists up to 24 ids instead of the 14 shown above. Back
                    // (any non-null answer) reruns the Scan step, which also rebuilds the plan.
                    if (string.Equals(choice, "Preview only", StringComparison.OrdinalIgnoreCase))
                    {
                        var preview = StuckSurgicalCleanup.FormatIdLines(plan.AllUnsubIds, plan.Names, 24, plan.IdReasons);
                        var again = AskCentered(
                            "Unstuck preview",
                            $"Would unsubscribe {plan.AllUnsubIds.Count} mod(s):\n\n{preview}\n\nNothing was changed.",
                            new[] { "Back", "Cancel" },
                            defaultButton: "Back");
                        if (again != null)
                            continue;
                        return;
                    }

                    if (string.Equals(choice, "Nuclear…", StringComparison.OrdinalIgnoreCase))
                    {
                        var nav = await RunStuckNuclearBranchAsync(allowBack: true);
                        if (nav == StuckNav.Back)
                            continue;
                        return;
                    }

                    if (string.Equals(choice, "Entire landing pack", StringComparison.OrdinalIgnoreCase))
                    {
                        // Without a remembered landing list this option adds nothing, so the user
                        // is sent back to a fresh scan.
                        if (plan.StickyPackIds.Count == 0)
                        {
                            Alert("Entire landing pack",
                                "No remembered mod list for the landing host.\n\nUse Unstuck now (bait scan) or Nuclear.");
                            continue;
                        }

                        // Merges keeping the plan's ids first and adding pack ids not already
                        // present. For example, unsubscribe ids {1,2,3} and pack {3,4} give
                        // {1,2,3,4}, a total of 4.
                        var merged = plan.AllUnsubIds.Concat(plan.StickyPackIds).Distinct().ToList();
                        var packPreview = AskCentered(
                            "Entire landing pack",
                            $"Also unsubscribe the full landing pack ({plan.StickyPackIds.Count} mods) plus bait suspects " +
                            $"→ {merged.Count} total.\n\n" +
                            "Includes shared mods on that landing list (CF, Expansion, …) if they appear only there.\n" +
                            "You may re-download shared mods when you Play other Favourites.\n\n" +
                            "Prefer Unstuck now when Unique counts look right.",
                            new[] { "Unsubscribe", "Back", "Cancel" },
                            defaultButton: "Cancel");
                        if (packPreview == null)
                            return;
                        if (string.Equals(packPreview, "Back", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!string.Equals(packPreview, "Unsubscribe", StringComparison.OrdinalIgnoreCase))
                            return;

                        // The returned count is compared with the merged total below. For example,
                        // with 4 merged and 3 unsubscribed, the report adds that 1 id may still
                        // need a manual unsubscribe.
                        var mergedUnsub = await RunStuckUnsubscribeIdsAsync(merged, plan.Names, "unstuck + entire landing", quietAlert: false);
                        try
                        {
                            // Any exception from recording the re-download block is swallowed, so
                            // the report and the follow-up prompts still appear.
                            _settings.BlockWorkshopRedownload(merged);
                        }
                        catch
                        {
                        }
                        Alert("Unstuck report",
                            StuckSurgicalCleanup.FormatUnstuckReport(plan, mergedUnsub) +
                            (mergedUnsub < merged.Count
                                ? $"\n\nNote: {merged.Count - mergedUnsub} id(s) may still need a manual Steam unsubscribe."
                                : ""));
                        // The full merged list is passed for sharing, not just the plan's ids.
                        await OfferUnstuckTipShareAsync(sticky, plan, merged);
                        var mergedFolders = AskCentered(
                            "Open leftover folders?",
                            "After unsubscribe, clear leftovers if Steam left junk:\n\n" +
                            "• steamapps\\workshop\\content\\221100 (player Workshop — numeric folders)\n" +
                            "• DayZ\\!workshop\n• note appworkshop_221100.acf\n• Documents\\DayZ · AppData\\Local\\DayZ\n\n" +
                            "Do not wipe your DayZ Server / owner profile folders.\n" +
                            "OneDrive / Steam Cloud can restore Documents.",
                            new[] { "Open folders", "Skip", "Cancel" },
                            defaultButton: "Skip");
                        // Cancel here ends the coach without the no-mods test prompt. Skip still
                        // shows it.
                        if (mergedFolders == null)
                            return;
                        if (string.Equals(mergedFolders, "Open folders", StringComparison.OrdinalIgnoreCase))
                            OpenStuckCleanupFolders();
                        OfferStuckOfficialTest();
                        return;
                    }

                    // Only "Unstuck now" reaches the unsubscribe below. Any other label ends the
                    // coach.
                    if (!string.Equals(choice, "Unstuck now", StringComparison.OrdinalIgnoreCase))
                        return;

                    // Because a fully empty plan was handled earlier, getting here with no
                    // unsubscribe ids means only a landing pack exists. The alert points to that
                    // option, and continue rescans.
                    if (plan.AllUnsubIds.Count == 0)
                    {
                        Alert("Unstuck", "Scan found nothing to unsubscribe.\n\nTry Entire landing pack if Hygiene has that list, or Nuclear if still stuck.");
                        continue;
                    }

                    var go = AskCentered(
                        "Unstuck now",
                        $"Unsubscribe + Recycle Bin {plan.AllUnsubIds.Count} mod(s)?\n\n" +
                        $"Redirect-named: {plan.RedirectIds.Count} · Bait Unique: {plan.OpenerUniqueIds.Count} · " +
                        $"Landing Unique: {plan.StickyUniqueIds.Count}\n\n" +
                        "Hygiene will also block Steam re-download of these ids until you clear the blocklist.\n" +
                        "Leave Steam running · DayZ closed.",
                        new[] { "Unsubscribe", "Back", "Cancel" },
                        defaultButton: "Cancel");
                    if (go == null)
                        return;
                    if (string.Equals(go, "Back", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!string.Equals(go, "Unsubscribe", StringComparison.OrdinalIgnoreCase))
                        return;

                    // quietAlert is off, so the unsubscribe step shows its own alerts. The
                    // leftover-folder dialog below is shown as well.
                    var unsubscribed = await RunStuckUnsubscribeIdsAsync(
                        plan.AllUnsubIds, plan.Names, "unstuck scan", quietAlert: false);
                    // As in the landing-pack branch, a failure while blocking re-downloads is
                    // swallowed so the report is still shown.
                    try
                    {
                        _settings.BlockWorkshopRedownload(plan.AllUnsubIds);
                    }
                    catch
                    {
                    }

                    // The shortfall note uses the difference between the planned and the reported
                    // unsubscribe counts. Nothing is added when every id succeeded.
                    var report = StuckSurgicalCleanup.FormatUnstuckReport(plan, unsubscribed);
                    Alert("Unstuck report", report + (unsubscribed < plan.AllUnsubIds.Count
                        ? $"\n\nNote: {plan.AllUnsubIds.Count - unsubscribed} id(s) may still need a manual Steam unsubscribe."
                        : ""));
                    await OfferUnstuckTipShareAsync(sticky, plan, plan.AllUnsubIds);

                    var folders = AskCentered(
                        "Open leftover folders?",
                        "After unsubscribe, clear leftovers if Steam left junk:\n\n" +
                        "• steamapps\\workshop\\content\\221100 (player Workshop — numeric folders)\n" +
                        "• DayZ\\!workshop\n• note appworkshop_221100.acf\n• Documents\\DayZ · AppData\\Local\\DayZ\n\n" +
                        "Do not wipe your DayZ Server / owner profile folders.\n" +
                        "OneDrive / Steam Cloud can restore Documents.",
                        new[] { "Open folders", "Skip", "Cancel" },
                        defaultButton: "Skip");
                    // Cancel ends the coach here. Both "Open folders" and "Skip" go on to the
                    // no-mods test prompt.
                    if (folders == null)
                        return;
                    if (string.Equals(folders, "Open folders", StringComparison.OrdinalIgnoreCase))
                        OpenStuckCleanupFolders();
                    OfferStuckOfficialTest();
                    return;
                }
                // Any step value not handled above ends the coach.
                default:
                    return;
            }
        }
    }

    /// <summary>
    /// Two-stage last resort: first unsubscribe everything, then optionally wipe local content
    /// folders. The Back button appears in each stage only when allowBack is set.
    /// </summary>
    private async Task<StuckNav> RunStuckNuclearBranchAsync(bool allowBack = false)
    {
        var buttons = allowBack
            ? new[] { "Unsubscribe all", "Skip", "Back", "Cancel" }
            : new[] { "Unsubscribe all", "Skip", "Cancel" };
        var choice = AskCentered(
            "Unsubscribe all DayZ Workshop?",
            "LAST RESORT — unsubscribes EVERY DayZ Workshop item via Steam, including always-keep / pinned.\n\n" +
            "You will re-download packs for all Favourites afterward.\n\n" +
            "Prefer Unstuck scan (bait + landing) when you can name the host you land on.",
            buttons,
            defaultButton: "Cancel");
        // Null from either stage returns Done. Back returns Back even after the first stage has
        // already run, so the caller can reopen its own prompt.
        if (choice is null)
            return StuckNav.Done;
        if (string.Equals(choice, "Back", StringComparison.OrdinalIgnoreCase))
            return StuckNav.Back;
        // Skip does not end the branch; it goes straight on to the wipe prompt.
        if (string.Equals(choice, "Unsubscribe all", StringComparison.OrdinalIgnoreCase))
            await RunStuckUnsubscribeAllAsync(wipeFolders: false);

        var wipeButtons = allowBack
            ? new[] { "Wipe folders", "Skip", "Back", "Cancel" }
            : new[] { "Wipe folders", "Skip", "Cancel" };
        var wipe = AskCentered(
            "Wipe all Workshop folders too?",
            "Optional nuclear step: remove local 221100 Workshop content folders (and junctions).\n\n" +
            "We do not delete appworkshop_221100.acf. Recycle Bin keeps a recovery window.\n" +
            "Owner DayZ Server folders are not touched.",
            wipeButtons,
            defaultButton: "Cancel");
        if (wipe is null)
            return StuckNav.Done;
        if (string.Equals(wipe, "Back", StringComparison.OrdinalIgnoreCase))
            return StuckNav.Back;
        // The wipe is a second call with wipeFolders set. The no-mods test prompt follows unless
        // the user cancelled or went back at the wipe prompt.
        if (string.Equals(wipe, "Wipe folders", StringComparison.OrdinalIgnoreCase))
            await RunStuckUnsubscribeAllAsync(wipeFolders: true);
        OfferStuckOfficialTest();
        return StuckNav.Done;
    }

    private void OfferStuckOfficialTest()
    {
        // Informational steps with one optional action. Any answer other than the Steam button,
        // including closing the window, just returns.
        var test = AskCentered(
            "Test without mods",
            "1. Launch Official DayZ once with no mods (Steam → DayZ → Play).\n" +
            "2. Quit, reopen Hygiene → Sync.\n" +
            "3. Join a known IP / Favourite you trust (not the sticky host).\n\n" +
            "Unused count may jump until Favourites rebuild — expected.",
            new[] { "Open DayZ (Steam)", "Done" },
            defaultButton: "Done");
        if (string.Equals(test, "Open DayZ (Steam)", StringComparison.OrdinalIgnoreCase))
            TryOpenSteamUri("steam://run/221100");
    }

    /// <summary>
    /// After a targeted Unstuck, optionally shares the landing host and the cleaned Workshop ids
    /// so other players' Unstuck scans can use them.
    /// </summary>
    private async Task OfferUnstuckTipShareAsync(
        ActiveServerEntry sticky,
        StuckBaitUnstuckPlan plan,
        IReadOnlyList<ulong> cleanedIds)
    {
        // Falls back to the plan's ids when the caller passes an empty list. With both empty,
        // nothing is offered.
        var ids = cleanedIds.Count > 0 ? cleanedIds : plan.AllUnsubIds;
        if (ids.Count == 0)
            return;

        // Local hosts are never shared: the loopback address is compared as text, and other local
        // cases are checked by the service helper.
        if (sticky.Ip.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            HygieneService.IsLocalServer(sticky))
            return;

        var share = AskCentered(
            "Share these findings?",
            "Optional — helps other Hygiene players and the GarleTia spoof-reports channel.\n\n" +
            "Sends only:\n" +
            $"• Landing: {FriendlyName(sticky)} ({sticky.Ip}:{sticky.Port})\n" +
            $"• {ids.Count} Workshop id(s) from this Unstuck\n\n" +
            "No Steam name, no account, no full join history.",
            ["Share", "Skip"],
            defaultButton: "Skip");
        // Only an explicit Share continues. Skip, the default, or closing the window returns
        // without sending.
        if (!string.Equals(share, "Share", StringComparison.OrdinalIgnoreCase))
            return;

        // Names are sent only for the same first 40 ids that are sent, and only when the plan has
        // a non-blank name, which is trimmed. Ids without a name are left out.
        var tipNames = new Dictionary<string, string>();
        foreach (var id in ids.Take(40))
        {
            if (plan.Names.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name))
                tipNames[id.ToString()] = name.Trim();
        }

        // Prefers the informational version, then the assembly version, then an empty string, so
        // the request always carries a non-null version.
        var appVersion = System
            .Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "";

        // Ids and redirect ids are each capped at 40. Names is sent as null rather than as an
        // empty map when no names were found.
        var request = new UnstuckTipShareRequest
        {
            Schema = 1,
            LandingIp = sticky.Ip.Trim(),
            LandingPort = sticky.Port,
            LandingName = FriendlyName(sticky),
            WorkshopIds = ids.Take(40).ToList(),
            RedirectIds = plan.RedirectIds.Take(40).ToList(),
            Names = tipNames.Count > 0 ? tipNames : null,
            AppVersion = appVersion,
        };

        // Sent with no cancellation token, so the coach waits for the service to finish. The
        // returned flag only chooses which message is shown below.
        var ok = await UnstuckTipService.ShareAsync(request, CancellationToken.None);

        Alert("Share findings", ok
            ? "Thanks — tip shared. Other Unstuck scans can use these Workshop ids."
            : "Could not reach the tip feed right now. Your cleanup still finished.");
    }
}
