/*
 * Start page bound to the AppHost: one button asks the host to launch the game, and the section
 * buttons pass their string Tag to MainWindow.Navigate.
 */
using System.Windows;
using System.Windows.Controls;
using TelbeRen.Core;

namespace TelbeRen.Views.Pages;

public partial class HomePage : UserControl
{
    private readonly AppHost _host;
    private readonly MainWindow _window;

    public HomePage(AppHost host, MainWindow window)
    {
        _host = host;
        _window = window;
        InitializeComponent();
        DataContext = host;
    }

    private void Launch_Click(object sender, RoutedEventArgs e) => _host.LaunchGame();

    /// <summary>Tag of the button is the nav name of the section to open.</summary>
    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // A sender that is not a FrameworkElement, or whose Tag is not a string, does nothing.
        if (sender is FrameworkElement { Tag: string nav }) _window.Navigate(nav);
    }
}
