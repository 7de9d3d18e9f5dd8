/*
 * Page for the city map overlay, bound to the AppHost. Sync copies the map hotkey's name and the
 * chosen corner from host.S.Map into the page, and runs again whenever those settings change;
 * picking a corner writes it back. Saving and printing render the whole map from CityMap.Instance
 * with the layers HasLayer allows. When the map is missing, both only show a message.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelbeRen.Core;
using TelbeRen.Services;
using TelbeRen.Windows;

namespace TelbeRen.Views.Pages;

public partial class MapPage : UserControl
{
    private readonly AppHost _host;

    public MapPage(AppHost host)
    {
        _host = host;
        InitializeComponent();
        DataContext = host;
        // Sync runs once here because the handler added below fires only on later changes; its
        // empty property name means any property of the map settings.
        Sync();
        // The key is assigned on the settings page; the corner may change elsewhere too.
        PropertyChangedEventManager.AddHandler(host.S.Map, (_, _) => Sync(), "");
    }

    private void Sync()
    {
        var m = _host.S.Map;
        KeyText.Text = $"Клавиша карты: {InputService.KeyName(m.Hotkey)}. Назначается в «Настройках».";
        // Each radio button's Tag holds a MapPosition name. The button whose Tag equals
        // Position.ToString() is checked and the others are cleared, e.g. Tag "TopLeft" when
        // Position is TopLeft.
        foreach (RadioButton rb in Corners.Children) rb.IsChecked = (string)rb.Tag == m.Position.ToString();
    }

    private void Corner_Checked(object sender, RoutedEventArgs e)
        => _host.S.Map.Position = Enum.Parse<MapPosition>((string)((RadioButton)sender).Tag);

    private void Preview_Click(object sender, RoutedEventArgs e) => _host.PreviewMap();

    private void OpenBig_Click(object sender, RoutedEventArgs e) => CityMapWindow.ShowFor(_host.S.Map, Window.GetWindow(this));

    private void Reload_Click(object sender, RoutedEventArgs e) => _host.ReloadMap();

    /// <summary>Карта или то же сообщение, что у большой карты.</summary>
    private static CityMap? LoadedMap()
    {
        var map = CityMap.Instance;
        if (map is null) MessageBox.Show("Не удалось загрузить карту города. Переустановите программу.", "TelbeRen");
        return map;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (LoadedMap() is not { } map) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Картинка PNG|*.png", FileName = "Карта Лути-Бея.png" };
        if (dlg.ShowDialog() != true) return;
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(map.Render(_host.S.Map.HasLayer)));
        using var file = File.Create(dlg.FileName);
        png.Save(file);
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (LoadedMap() is not { } map) return;
        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return;
        var image = map.Render(_host.S.Map.HasLayer);
        // Fitted into the printable area, keeping the proportions.
        var s = Math.Min(dlg.PrintableAreaWidth / image.Width, dlg.PrintableAreaHeight / image.Height);
        var page = new DrawingVisual();
        using (var dc = page.RenderOpen()) dc.DrawImage(image, new Rect(0, 0, image.Width * s, image.Height * s));
        dlg.PrintVisual(page, "Карта Лути-Бея");
    }
}
