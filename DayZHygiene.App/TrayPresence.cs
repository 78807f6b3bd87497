using System;
using Forms = System.Windows.Forms;

namespace DayZHygiene.App;

/// <summary>
/// The notification-area icon while Hygiene keeps running with its window closed: double-click or
/// "Open" brings the window back, "Exit" quits.
/// </summary>
internal sealed class TrayPresence : IDisposable
{
    readonly Forms.NotifyIcon _icon;
    readonly Forms.ContextMenuStrip _menu;
    bool _disposed;

    public TrayPresence(Action open, Action exit)
    {
        _menu = new Forms.ContextMenuStrip();
        _menu.Items.Add("Open DayZ Hygiene", null, (_, _) => open());
        _menu.Items.Add("Exit", null, (_, _) => exit());

        _icon = new Forms.NotifyIcon
        {
            Text = "DayZ Hygiene",
            Icon = AppIcon(),
            ContextMenuStrip = _menu,
            Visible = false,
        };
        _icon.DoubleClick += (_, _) => open();
    }

    /// <summary>Shows the icon; with <paramref name="balloon"/> also says Hygiene is still running.</summary>
    public void Show(bool balloon = false)
    {
        if (_disposed) return;
        _icon.Visible = true;
        if (balloon)
            _icon.ShowBalloonTip(4000, "DayZ Hygiene",
                "Still running in the tray. Double-click the icon to open it, or right-click to exit.",
                Forms.ToolTipIcon.Info);
    }

    public void Hide()
    {
        if (_disposed) return;
        _icon.Visible = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hidden before disposal so the icon does not linger in the tray until the mouse passes.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }

    /// <summary>The executable's own icon, or the stock application icon when it has none.</summary>
    static System.Drawing.Icon AppIcon()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe) && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } icon)
                return icon;
        }
        catch
        {
            // Fall back below.
        }
        return System.Drawing.SystemIcons.Application;
    }
}
