using System;
using System.Threading;
using System.Windows;

namespace DayZHygiene.App;

/// <summary>
/// One running copy per user session: a named mutex marks the primary, and a named event lets a
/// second start ask the primary to come to the front before it exits.
/// </summary>
internal static class SingleInstance
{
    const string MutexName = @"Local\DayZHygiene.App.Primary";
    const string ActivateEventName = @"Local\DayZHygiene.App.Activate";

    // Held for the life of the process; releasing the mutex would let a second copy start.
    static Mutex? _mutex;
    static EventWaitHandle? _activate;
    static RegisteredWaitHandle? _listener;

    /// <summary>
    /// True for the first copy. A later copy signals the primary and gets false, so it can exit
    /// before creating any window.
    /// </summary>
    public static bool TryBecomePrimary()
    {
        try
        {
            // The event is created or opened by both sides. A signal sent before the primary starts
            // listening stays set, so an early second start is not lost.
            var activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            var mutex = new Mutex(true, MutexName, out var createdNew);
            if (createdNew)
            {
                _mutex = mutex;
                _activate = activate;
                return true;
            }

            mutex.Dispose();
            activate.Set();
            activate.Dispose();
            return false;
        }
        catch
        {
            // Without named kernel objects the check cannot be made; running is better than not
            // starting at all.
            return true;
        }
    }

    /// <summary>
    /// Brings <paramref name="window"/> to the front (shown, restored, activated) each time a
    /// second start signals. Attached once; later calls are ignored.
    /// </summary>
    public static void StartActivateListener(Window window)
    {
        if (_activate is null || _listener is not null)
            return;

        _listener = ThreadPool.RegisterWaitForSingleObject(_activate, (_, _) =>
        {
            // The wait fires on a pool thread, so the window is touched only on its dispatcher.
            window.Dispatcher.BeginInvoke(new Action(() => BringToFront(window)));
        }, null, Timeout.Infinite, executeOnlyOnce: false);
    }

    static void BringToFront(Window window)
    {
        try
        {
            // A window hidden to the tray is shown again first.
            window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            // Topmost on and off raises the window without leaving it always on top.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }
        catch
        {
            // The window may be closing; nothing to bring forward.
        }
    }
}
