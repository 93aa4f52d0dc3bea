/*
 * A WinForms application context that owns the tray icon and decides which form is the current
 * MainForm. It builds a ClientController around itself and starts it. The controller then calls
 * back through ShowForm, ShowMainFormHiddenToTray, HideMainFormToTray and ClearVisibleForm.
 * _mainFormHiddenToTray and the icon's visibility change together, and after each such change
 * UpdateTrayMenuState recomputes whether the restore item is enabled. Commands from other launches
 * come in through the external-command methods and are queued onto the captured UI context.
 * Closing the current MainForm or calling ExitApplication ends the message loop.
 */
using System.Threading;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.WinForms.Presentation;
using TorraVan.Client.WinForms.Forms;

namespace TorraVan.Client.WinForms.Application;

public sealed class ClientApplicationContext : ApplicationContext
{
    /// <summary>
    /// Resolved once per process and shared by every instance of this context.
    /// </summary>
    private static readonly Icon TrayIcon = ResolveTrayIcon();

    private readonly ClientController _controller;
    private readonly ClientLaunchOptions _launchOptions;
    private readonly NotifyIcon _notifyIcon;
    private readonly ToolStripMenuItem _openMainFormItem;
    private readonly ToolStripMenuItem _exitItem;
    private readonly SynchronizationContext? _uiContext;
    /// <summary>
    /// True while a live MainForm exists but has been hidden to the tray; it decides whether the
    /// restore menu item is enabled.
    /// </summary>
    private bool _mainFormHiddenToTray;
    /// <summary>
    /// Set only by ExitApplication, so an exit caused by closing the main form leaves it false.
    /// </summary>
    private bool _exitRequested;

    public ClientApplicationContext(ClientLaunchOptions? launchOptions = null, ClientLogService? logService = null)
    {
        _launchOptions = launchOptions ?? new ClientLaunchOptions();
        // Captured on the constructing thread so that RunOnUiThread can post pipe commands back to
        // it. WinForms installs its context only with the first control, so one is made here when
        // none is installed yet.
        _uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _openMainFormItem = new ToolStripMenuItem("显示主界面");
        _exitItem = new ToolStripMenuItem("退出");
        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add(_openMainFormItem);
        contextMenu.Items.Add(_exitItem);
        _notifyIcon = new NotifyIcon
        {
            Icon = TrayIcon,
            Text = "zenrobex",
            ContextMenuStrip = contextMenu,
            Visible = false
        };
        _controller = new ClientController(this, logService);

        _openMainFormItem.Click += (_, _) => RestoreMainFormFromTray();
        _exitItem.Click += (_, _) => _controller.RequestExitFromTray();
        _notifyIcon.DoubleClick += (_, _) => RestoreMainFormFromTray();

        // Started only after every field and tray handler is set, since the controller has already
        // been given this context.
        _controller.Start();
    }

    public ClientLaunchOptions LaunchOptions => _launchOptions;

    public bool ExitRequested => _exitRequested;

    public void ShowForm(Form form)
    {
        // The old form is hidden, not closed, so HandleFormClosed cannot see it as the current
        // MainForm and end the loop.
        if (MainForm is not null && !ReferenceEquals(MainForm, form))
        {
            MainForm.Hide();
        }

        MainForm = form;
        // Detaching first keeps repeated calls with the same form from attaching the handler
        // twice.
        form.FormClosed -= HandleFormClosed;
        form.FormClosed += HandleFormClosed;
        form.Show();
        _mainFormHiddenToTray = false;
        // The tray icon shows only while the current form is a MainForm; any other form hides it.
        _notifyIcon.Visible = form is Forms.MainForm;
        UpdateTrayMenuState();
    }

    public void ShowMainFormHiddenToTray(MainForm form)
    {
        // Already hidden to the tray, so only the icon is brought back.
        if (ReferenceEquals(MainForm, form) && _mainFormHiddenToTray)
        {
            _notifyIcon.Visible = true;
            UpdateTrayMenuState();
            return;
        }

        if (MainForm is not null && !ReferenceEquals(MainForm, form))
        {
            MainForm.Hide();
        }

        MainForm = form;
        form.FormClosed -= HandleFormClosed;
        form.FormClosed += HandleFormClosed;
        // Show followed by Hide creates the window handle without the window ever being seen: it
        // is minimized, fully transparent and absent from the taskbar. ShowInTaskbar stays false
        // until RestoreMainFormFromTray sets it again.
        form.ShowInTaskbar = false;
        form.WindowState = FormWindowState.Minimized;
        form.Opacity = 0;
        form.BeginSilentShow();
        try
        {
            form.Show();
            form.Hide();
        }
        finally
        {
            form.EndSilentShow();
            // Restored in finally so that a failing Show cannot leave the form invisible for good.
            form.Opacity = 1;
        }

        _mainFormHiddenToTray = true;
        _notifyIcon.Visible = true;
        UpdateTrayMenuState();
    }

    public void ExitApplication()
    {
        _exitRequested = true;
        // Hidden before disposal so the icon leaves the notification area right away.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        ExitThread();
    }

    public void HideMainFormToTray()
    {
        // Only a live MainForm can go to the tray; any other current form is ignored.
        if (MainForm is not MainForm mainForm || mainForm.IsDisposed)
        {
            return;
        }

        mainForm.ShowInTaskbar = false;
        mainForm.Hide();
        _mainFormHiddenToTray = true;
        _notifyIcon.Visible = true;
        UpdateTrayMenuState();
        _notifyIcon.ShowBalloonTip(2000, "zenrobex", "主界面已隐藏到托盘。", ToolTipIcon.Info);
    }

    public void RestoreMainFormFromTray()
    {
        if (MainForm is not MainForm mainForm || mainForm.IsDisposed)
        {
            // A current form of another type is simply brought forward, with no tray state
            // changed.
            if (MainForm is not null && !MainForm.IsDisposed)
            {
                MainForm.Show();
                MainForm.BringToFront();
                MainForm.Activate();
            }

            return;
        }

        mainForm.ShowInTaskbar = true;
        mainForm.Show();
        // A form shown silently stays Minimized, so it has to be set back to Normal here.
        if (mainForm.WindowState == FormWindowState.Minimized)
        {
            mainForm.WindowState = FormWindowState.Normal;
        }

        mainForm.BringToFront();
        mainForm.Activate();
        _mainFormHiddenToTray = false;
        UpdateTrayMenuState();
    }

    /// <summary>
    /// With showMainWindow true, the window is restored, or the controller is asked to create one
    /// if none is alive. With false, a visible MainForm is moved to the tray, even when it is on
    /// screen; a form of another type is left alone.
    /// </summary>
    public void ActivateFromExternalCommand(bool showMainWindow)
    {
        RunOnUiThread(() =>
        {
            if (showMainWindow)
            {
                if (MainForm is null || MainForm.IsDisposed)
                {
                    // The controller's task is started and not awaited.
                    _ = _controller.EnsureMainWindowVisibleAsync();
                    return;
                }

                RestoreMainFormFromTray();
                return;
            }

            if (MainForm is MainForm mainForm && !mainForm.IsDisposed)
            {
                if (_mainFormHiddenToTray)
                {
                    _notifyIcon.Visible = true;
                    UpdateTrayMenuState();
                    return;
                }

                ShowMainFormHiddenToTray(mainForm);
            }
        });
    }

    public void HandleLaunchGameFromExternalCommand(int gameId)
    {
        // Queued onto the UI thread; the controller's task is not awaited.
        RunOnUiThread(() => _ = _controller.HandleExternalLaunchGameAsync(gameId));
    }

    public void HandleOpenGameDetailFromExternalCommand(int gameId)
    {
        RunOnUiThread(() => _ = _controller.HandleExternalOpenGameDetailAsync(gameId));
    }

    public void ClearVisibleForm()
    {
        // Once MainForm is cleared, HandleFormClosed no longer matches the old form, so closing it
        // will not end the loop.
        MainForm = null;
        _mainFormHiddenToTray = false;
        _notifyIcon.Visible = false;
        UpdateTrayMenuState();
    }

    public bool IsMainFormHiddenToTray => _mainFormHiddenToTray;

    public void SetTrayText(string? text)
    {
        var normalized = string.IsNullOrWhiteSpace(text) ? "zenrobex" : $"zenrobex - {text}";
        // The text is capped at 63 characters. After the 11-character "zenrobex - " prefix,
        // anything past 52 characters of text is cut.
        _notifyIcon.Text = normalized.Length <= 63 ? normalized : normalized[..63];
    }

    public void ShowTrayNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
    {
        // A balloon tip needs a visible icon, so the icon is shown and stays visible even when
        // there is no main form.
        _notifyIcon.Visible = true;
        _notifyIcon.ShowBalloonTip(3000, title, message, icon);
    }

    private void UpdateTrayMenuState()
    {
        _openMainFormItem.Enabled = MainForm is MainForm mainForm && !mainForm.IsDisposed && _mainFormHiddenToTray;
    }

    private void HandleFormClosed(object? sender, FormClosedEventArgs eventArgs)
    {
        // A form that has already been swapped out can close without ending the loop.
        if (ReferenceEquals(sender, MainForm))
        {
            ExitThread();
        }
    }

    private void RunOnUiThread(Action action)
    {
        if (_uiContext is not null)
        {
            // Post only queues the action, so it runs later even when called on the UI thread.
            _uiContext.Post(_ => action(), null);
            return;
        }

        if (MainForm is not null && MainForm.IsHandleCreated)
        {
            MainForm.BeginInvoke(action);
            return;
        }

        action();
    }

    private static Icon ResolveTrayIcon()
    {
        try
        {
            // The executable's own icon; the generic application icon is used when extraction
            // returns null or throws.
            return Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }
}
