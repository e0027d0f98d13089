/*
 * Keeps the UI message loop running with no main window. A background thread waits on the
 * show-menu and show-config events and marshals the matching action onto the UI thread through a
 * hidden control. Every action first checks that the program is pinned to the taskbar. Closing the
 * pin help, or closing the config form after CloseProcessRequested is set, ends the message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace RetroStart;

internal sealed class BackgroundContext : ApplicationContext
{
    private MainForm? _menu;
    private ConfigForm? _configForm;
    private PinHelpForm? _pinHelp;
    private readonly Control _sync = new();

    public BackgroundContext(bool configMode, EventWaitHandle showMenu, EventWaitHandle showConfig)
    {
        /* BeginInvoke needs a window handle to marshal onto the UI thread. */
        _ = _sync.Handle;

        var worker = new Thread(() =>
        {
            var events = new WaitHandle[] { showMenu, showConfig };
            while (true)
            {
                // WaitAny returns 0 for showMenu and 1 for showConfig, so each signal queues
                // exactly one action.
                var action = WaitHandle.WaitAny(events) == 0
                    ? (Action)ShowMenu
                    : ShowConfig;

                try
                {
                    _sync.BeginInvoke(action);
                }
                catch
                {
                    // BeginInvoke throws once the control's handle is gone, which ends the wait
                    // loop.
                    return;
                }
            }
        })
        {
            // As a background thread, the watcher does not keep the process alive after the
            // message loop ends.
            IsBackground = true,
        };
        worker.Start();

        if (configMode)
        {
            ShowConfig();
        }
        else
        {
            ShowMenu();
        }
    }

    private void ShowMenu()
    {
        if (!EnsurePinned()) return;

        // Each request closes any open menu and builds a fresh one.
        if (_menu is { IsDisposed: false }) _menu.Close();

        var menu = new MainForm();
        menu.FormClosed += (_, _) =>
        {
            // The field is cleared only if it still refers to this menu, so a closed older menu
            // cannot clear a newer one.
            if (ReferenceEquals(_menu, menu)) _menu = null;
        };
        _menu = menu;
        menu.Show();
    }

    private void ShowConfig()
    {
        if (!EnsurePinned()) return;

        // Only one config form exists at a time; a repeat request brings it to the front instead.
        if (_configForm is { IsDisposed: false })
        {
            _configForm.Activate();
            return;
        }

        var form = new ConfigForm();
        form.FormClosed += (_, _) =>
        {
            _configForm = null;
            if (App.CloseProcessRequested) ExitApplication();
        };
        _configForm = form;
        form.Show();
    }

    /* The menu is opened from its pinned taskbar button; without the pin,
     * help is shown instead and the process exits once it is closed. */
    private bool EnsurePinned()
    {
        if (TaskbarPin.IsPinned()) return true;

        if (_pinHelp is { IsDisposed: false }) { _pinHelp.Activate(); return false; }

        var help = new PinHelpForm();
        // Closing the pin help always ends the process.
        help.FormClosed += (_, _) => { _pinHelp = null; ExitApplication(); };
        _pinHelp = help;
        help.Show();
        return false;
    }

    private void ExitApplication()
    {
        if (_menu is { IsDisposed: false }) _menu.Close();
        ShortcutCache.Clear();
        ExitThread();
    }
}
