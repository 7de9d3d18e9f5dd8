using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TelbeRen.Core;
using TelbeRen.Services;

namespace TelbeRen.Views.Pages;

public partial class OverlayPage : UserControl
{
    private readonly AppHost _host;

    public OverlayPage(AppHost host)
    {
        _host = host;
        InitializeComponent();
        DataContext = host;
        ShowKey();
        // The key is assigned on SettingsPage; weak, so the settings don't keep this page alive.
        PropertyChangedEventManager.AddHandler(host.S.Overlay, (_, _) => ShowKey(), nameof(OverlaySettings.Hotkey));
    }

    private void ShowKey() => OverlayKey.Text = InputService.KeyName(_host.S.Overlay.Hotkey);

    private void PreviewLogo_Click(object sender, RoutedEventArgs e) => _host.PreviewLogo();
}
