/*
 * Shows an icon in the notification area whose context menu opens the main window, toggles the
 * crosshair of the currently attached host, or exits the app; a left click also opens the window.
 * The host is optional and set by Attach and Detach, and every menu handler reads it at the moment
 * it runs, so the tray can exist before a host is attached and after it is detached. Dispose hides
 * the icon and releases it.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using Forms = System.Windows.Forms;
using TelbeRen.Core;

namespace TelbeRen.Services;

/// Иконка в трее с контекстным меню — чтобы TelbeRen не пропадал бесследно,
/// когда окно закрыто, но работает (прицел, цвет, звук).
public sealed class TrayService : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _crosshair;
    private AppHost? _host;
    private bool _hintShown;

    public TrayService(App app)
    {
        var menu = new Forms.ContextMenuStrip { ShowImageMargin = false, Font = new Font("Segoe UI", 10) };
        menu.Items.Add("Открыть TelbeRen", null, (_, _) => app.ShowMain());
        menu.Items.Add(new Forms.ToolStripSeparator());
        _crosshair = new Forms.ToolStripMenuItem("Кроссхейр") { CheckOnClick = true };
        // With CheckOnClick the item flips its own Checked state, and this handler copies that
        // value into the host's crosshair setting. It does nothing while no host is attached.
        _crosshair.Click += (_, _) => { if (_host is not null) _host.S.Crosshair.Enabled = _crosshair.Checked; };
        menu.Items.Add(_crosshair);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => app.ExitApp());
        // Each time the menu opens it re-reads the host, so the check mark shows the current
        // setting rather than the last click. With no host the item is disabled and unchecked.
        menu.Opening += (_, _) =>
        {
            _crosshair.Enabled = _host is not null;
            _crosshair.Checked = _host?.S.Crosshair.Enabled == true;
        };

        // Any failure while loading the embedded icon, including a missing resource, falls back to
        // the generic application icon, so the tray icon is still created.
        System.Drawing.Icon icon;
        try
        {
            var uri = new Uri("pack://application:,,,/Assets/TelbeRen.ico");
            using var res = System.Windows.Application.GetResourceStream(uri)!.Stream;
            icon = new System.Drawing.Icon(res, Forms.SystemInformation.SmallIconSize);
        }
        catch { icon = System.Drawing.SystemIcons.Application; }

        _icon = new Forms.NotifyIcon
        {
            Icon = icon,
            Text = "TelbeRen",
            Visible = true,
            ContextMenuStrip = menu
        };
        // Only the left button opens the window here; the right button is left to
        // ContextMenuStrip.
        _icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) app.ShowMain(); };
    }

    public void Attach(AppHost host) => _host = host;
    public void Detach() => _host = null;

    public void Notify(string title, string text) =>
        _icon.ShowBalloonTip(3000, title, text, Forms.ToolTipIcon.None);

    /// Показывает подсказку про трей ровно один раз.
    public void HintOnce()
    {
        // The flag is per instance, so the hint appears once for each TrayService object.
        if (_hintShown) return;
        _hintShown = true;
        _icon.ShowBalloonTip(2500, "TelbeRen работает в трее", "Прицел, цвет и звук продолжают работать. Нажмите на иконку, чтобы открыть окно.", Forms.ToolTipIcon.None);
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area right away instead of leaving
        // it there until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
