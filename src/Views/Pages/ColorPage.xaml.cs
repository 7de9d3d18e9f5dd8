using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelbeRen.Core;

namespace TelbeRen.Views.Pages;

public partial class ColorPage : UserControl
{
    private const string Custom = "Свой";
    private readonly AppHost _host;

    public ColorPage(AppHost host)
    {
        _host = host;
        InitializeComponent();
        DataContext = host;

        foreach (var name in AppHost.ColorPresets.Select(p => p.Name))
        {
            var button = new RadioButton { Content = name, Margin = new Thickness(0, 0, 16, 8) };
            button.Click += (_, _) => _host.ApplyColorPreset(name);
            Presets.Children.Add(button);
        }
        // «Свой» only marks values moved by hand (AppHost sets it), so it cannot be clicked.
        Presets.Children.Add(new RadioButton
        {
            Content = Custom, Margin = new Thickness(0, 0, 16, 8), IsHitTestVisible = false, Focusable = false,
        });
        MarkPreset();
        // Weak, so the settings don't keep this page alive.
        PropertyChangedEventManager.AddHandler(host.S.Color, (_, _) => MarkPreset(), nameof(ColorSettings.Preset));
    }

    private void MarkPreset()
    {
        foreach (RadioButton button in Presets.Children)
            button.IsChecked = (string)button.Content == _host.S.Color.Preset;
    }
}
