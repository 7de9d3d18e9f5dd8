/*
 * Draws a small semi-transparent name plate with the logo as a click-through, non-activating
 * topmost window. It sizes itself to its content and starts off-screen. Place later pins it to a
 * corner of a given screen area. Place converts WPF device-independent units to physical pixels
 * using the window's DPI, then moves the native window without resizing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using TelbeRen.Core;
using TelbeRen.Native;

namespace TelbeRen.Windows;

/// <summary>Маленькая иконка с названием, показывается в углу поверх игры.</summary>
public sealed class LogoWindow : Window
{
    /// <summary>
    /// Native handle, zero until SourceInitialized, which Place uses to skip placement.
    /// </summary>
    IntPtr _hwnd;

    public LogoWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        Title = "TelbeRen Logo";
        SizeToContent = SizeToContent.WidthAndHeight;
        Left = Top = -10000; // стартуем за экраном, пока не нашли окно игры

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(new System.Windows.Controls.Image { Source = (ImageSource)Application.Current.FindResource("LogoImage"), Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock
        {
            Text = "TelbeRen", Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(5, 0, 1, 1), VerticalAlignment = VerticalAlignment.Center,
            FontFamily = Application.Current.TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI")
        });

        var plate = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 16, 16, 18)),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(5, 3, 7, 3),
            Child = row
        };

        Content = plate;
        // With the plate ignoring hit tests and the WS_EX_TRANSPARENT style below, mouse input
        // reaches the window underneath.
        plate.IsHitTestVisible = false; // клик проходит в игру
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            int ex = Win32.GetWindowLong(_hwnd, Win32.GWL_EXSTYLE);
            Win32.SetWindowLong(_hwnd, Win32.GWL_EXSTYLE, ex | Win32.WS_EX_TRANSPARENT | Win32.WS_EX_LAYERED | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE);
        };
    }

    /// <summary>Ставит лого в указанный угол области с отступом 10 px с учётом DPI.</summary>
    public void Place(Win32.RECT area, ScreenCorner corner, double opacity)
    {
        if (_hwnd == IntPtr.Zero) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // ActualWidth is in device-independent units, so it is scaled to pixels and rounded up: 80
        // units at 150% become 120 px.
        int w = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        int h = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        // The 10-unit margin is scaled with the horizontal DPI factor for both axes: 15 px at
        // 150%.
        int margin = (int)Math.Round(10 * dpi.DpiScaleX);
        // Left corners use area.Left + margin. Right corners subtract margin and width from
        // area.Right, so at 150% the logo's left edge is 135 px inside the right edge.
        int x = corner is ScreenCorner.TopLeft or ScreenCorner.BottomLeft ? area.Left + margin : area.Right - margin - w;
        int y = corner is ScreenCorner.TopLeft or ScreenCorner.TopRight ? area.Top + margin : area.Bottom - margin - h;
        Opacity = opacity;
        // NOSIZE keeps the size that SizeToContent chose, so only the position and topmost order
        // change.
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, x, y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }
}
