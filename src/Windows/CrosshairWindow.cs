/*
 * Provides a 700×700 transparent, always-on-top crosshair overlay that never takes focus and lets
 * mouse input pass through to the window below. After the native handle exists, CenterAt and
 * BringToTop place it with SetWindowPos.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using TelbeRen.Controls;
using TelbeRen.Core;
using TelbeRen.Native;

namespace TelbeRen.Windows;

/// <summary>Оверлей-прицел. Всегда 700×700; CenterAt ставит его центр в заданную точку. Клики проходят насквозь.</summary>
public sealed class CrosshairWindow : Window
{
    const int SizePx = 700;
    /// <summary>
    /// Zero until SourceInitialized fires, so placement calls made before then do nothing.
    /// </summary>
    IntPtr _hwnd;

    public IntPtr Handle => _hwnd;

    public CrosshairWindow(CrosshairSettings settings)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        Title = "TelbeRen Crosshair";
        Width = Height = SizePx;
        Content = new CrosshairView { Settings = settings, ShowOffset = false, IsHitTestVisible = false };
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            int ex = Win32.GetWindowLong(_hwnd, Win32.GWL_EXSTYLE);
            // Transparent plus layered styles let clicks fall through, the tool window style keeps
            // it out of Alt+Tab, and no-activate stops it from taking focus.
            Win32.SetWindowLong(_hwnd, Win32.GWL_EXSTYLE, ex | Win32.WS_EX_TRANSPARENT | Win32.WS_EX_LAYERED | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE);
        };
    }

    public void CenterAt(int x, int y)
    {
        if (_hwnd == IntPtr.Zero) return;
        // The window is offset by half its size to centre it on the point: (960, 540) puts its
        // top-left at (610, 190).
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, x - SizePx / 2, y - SizePx / 2, SizePx, SizePx, Win32.SWP_NOACTIVATE);
    }

    public void BringToTop()
    {
        if (_hwnd == IntPtr.Zero) return;
        // NOSIZE and NOMOVE make this only re-assert topmost order, with the current position and
        // size left unchanged.
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);
    }
}
