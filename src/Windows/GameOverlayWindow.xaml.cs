/*
 * In-game overlay window laid over the game window, bound to the AppHost, with one picker for
 * colour presets and one for crosshair presets. Open fills both pickers from the current settings
 * while _loadingPreset is set, so the selection handlers ignore that fill. A later pick by the
 * user applies the preset through the host and turns the matching feature on. Escape, the close
 * button and a click on the backdrop each ask the host to close the overlay.
 */
using TelbeRen.Core;
using TelbeRen.Native;

namespace TelbeRen.Windows;

public partial class GameOverlayWindow
{
    readonly AppHost _host;
    bool _loadingPreset;
    public GameOverlayWindow(AppHost host)
    {
        _host = host;
        InitializeComponent();
        DataContext = host;
        // "Свой" is appended last; Preset_Changed ignores it, so choosing it changes nothing.
        PresetBox.ItemsSource = AppHost.ColorPresets.Select(p => p.Name).Append("Свой").ToList();

        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) _host.CloseOverlay(); };
        SourceInitialized += (_, _) =>
        {
            Handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int ex = Win32.GetWindowLong(Handle, Win32.GWL_EXSTYLE);
            Win32.SetWindowLong(Handle, Win32.GWL_EXSTYLE, ex | Win32.WS_EX_TOOLWINDOW);
        };
    }

    public IntPtr Handle { get; private set; }

    /// <summary>Подстраиваем под окно игры: поверх неё.</summary>
    public void Cover(Win32.RECT r)
    {
        // With no handle yet, the window is shown off-screen at 10×10. Showing it raises
        // SourceInitialized, which sets Handle before SetWindowPos uses it.
        if (Handle == IntPtr.Zero) { Left = -10000; Top = -10000; Width = 10; Height = 10; Show(); } // чтобы хэндл создался
        Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, r.Left, r.Top, r.Width, r.Height, 0);
    }

    public void Open()
    {
        _loadingPreset = true;
        PresetBox.SelectedItem = _host.S.Color.Preset;
        // Built-in presets come before personal ones, so the design-only fallback picks a built-in
        // one when both match.
        var crosshairs = _host.Presets.BuiltIn.Concat(_host.Presets.Personal).ToList();
        var current = CrosshairDesign.Capture(_host.S.Crosshair);
        CrosshairBox.ItemsSource = crosshairs;
        // сначала пресет, которому настройки ровно соответствуют и имя совпадает — иначе одинаковые прицелы слились бы в один выбор
        CrosshairBox.SelectedItem = crosshairs.FirstOrDefault(p => p.Design == current && p.Name == _host.S.Crosshair.DraftName)
                                    ?? crosshairs.FirstOrDefault(p => p.Design == current);
        _loadingPreset = false;
        if (!IsVisible) Show();
        Win32.ForceForeground(Handle);
        Activate();
    }

    void Crosshair_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingPreset || CrosshairBox.SelectedItem is not CrosshairPreset p) return;
        _host.ApplyPreset(p);
        _host.S.Crosshair.Enabled = true;
    }

    void Preset_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingPreset || PresetBox.SelectedItem is not string name || name == "Свой") return;
        _host.ApplyColorPreset(name);
        _host.S.Color.Enabled = true;
    }

    void Close_Click(object sender, System.Windows.RoutedEventArgs e) => _host.CloseOverlay();
    void Backdrop_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => _host.CloseOverlay();
}
