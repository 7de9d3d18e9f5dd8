using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TelbeRen.Controls;
using TelbeRen.Core;
using TelbeRen.Native;

namespace TelbeRen.Windows;

/// <summary>
/// Карта города поверх игры: квадрат в углу окна игры. Без интерактива — картинка со слоями,
/// клики проходят в игру; с интерактивом — компактный CityMapView.
/// </summary>
public sealed class MapWindow : Window
{
    IntPtr _hwnd;
    CityMap? _map;
    MapSettings? _settings;
    CityMapView? _view;
    Func<string, bool> _layerOn = _ => true;
    readonly Border _frame = new() { Background = CityMapView.Panel, BorderBrush = CityMapView.Line, BorderThickness = new Thickness(1) };

    public IntPtr Handle => _hwnd;
    public bool IsInteractive { get; private set; }
    public event Action? CloseRequested;

    public MapWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Title = "TelbeRen Map";
        // The real size and place come from Place; until then the window stays off-screen.
        Width = Height = 400;
        Left = Top = -10000;
        if (Application.Current.TryFindResource("UiFont") is FontFamily f) FontFamily = f;
        Content = _frame;
        // Same styles as the crosshair window (out of Alt+Tab); click-through follows IsInteractive.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            int ex = Win32.GetWindowLong(_hwnd, Win32.GWL_EXSTYLE);
            Win32.SetWindowLong(_hwnd, Win32.GWL_EXSTYLE, ex | Win32.WS_EX_LAYERED | Win32.WS_EX_TOOLWINDOW);
            ClickThrough(!IsInteractive);
        };
        // Escape closes the view's card or layers panel first, then the map itself.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && _view?.CloseInner() != true) CloseRequested?.Invoke(); };
        Closed += (_, _) => _view?.Detach();
        Reload();
    }

    /// <summary>Слои неинтерактивной карты; перерисовывает без перезагрузки данных.</summary>
    public void SetLayers(Func<string, bool> layerOn)
    {
        _layerOn = layerOn;
        if (_frame.Child is MapPicture p) p.InvalidateVisual();
    }

    public void SetInteractive(bool interactive, MapSettings m)
    {
        // AppHost calls this on every update; only a real change rebuilds the content.
        if (interactive == IsInteractive && ReferenceEquals(m, _settings)) return;
        IsInteractive = interactive;
        _settings = m;
        ClickThrough(!interactive);
        Build();
    }

    /// <summary>Квадрат со стороной Size % от меньшей стороны области, в углу Position с отступом.</summary>
    public void Place(Win32.RECT area, MapSettings m)
    {
        if (_hwnd == IntPtr.Zero) return;
        // 65 % of a 1920×1080 game gives 702 px.
        int side = (int)Math.Round(Math.Min(area.Width, area.Height) * m.Size / 100);
        int margin = (int)Math.Round(12 * VisualTreeHelper.GetDpi(this).DpiScaleX);
        int x = m.Position is MapPosition.TopLeft or MapPosition.BottomLeft ? area.Left + margin : area.Right - margin - side;
        int y = m.Position is MapPosition.TopLeft or MapPosition.TopRight ? area.Top + margin : area.Bottom - margin - side;
        Opacity = m.Opacity;
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, x, y, side, side, Win32.SWP_NOACTIVATE);
    }

    public void BringToTop()
    {
        if (_hwnd == IntPtr.Zero) return;
        Win32.SetWindowPos(_hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);
    }

    /// <summary>Выводит карту перед полноэкранной игрой, чтобы клавиши шли в неё.</summary>
    public void TakeFocus()
    {
        if (_hwnd == IntPtr.Zero) return;
        Win32.ForceForeground(_hwnd);
        Activate();
        _view?.Focus();
    }

    /// <summary>Берёт CityMap.Instance заново: неудачная загрузка повторяется.</summary>
    public void Reload()
    {
        _map = CityMap.Instance;
        Build();
    }

    void ClickThrough(bool on)
    {
        if (_hwnd == IntPtr.Zero) return;
        int ex = Win32.GetWindowLong(_hwnd, Win32.GWL_EXSTYLE);
        int bits = Win32.WS_EX_TRANSPARENT | Win32.WS_EX_NOACTIVATE;
        Win32.SetWindowLong(_hwnd, Win32.GWL_EXSTYLE, on ? ex | bits : ex & ~bits);
    }

    void Build()
    {
        _view?.Detach();
        _view = null;
        if (_map is null)
            _frame.Child = new TextBlock
            {
                Text = "Не удалось загрузить карту города. Переустановите программу.",
                Foreground = CityMapView.TextBrush, FontSize = 14, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16)
            };
        else if (IsInteractive && _settings is not null)
        {
            _view = new CityMapView(_map, _settings, compact: true);
            _view.CloseRequested += () => CloseRequested?.Invoke();
            _frame.Child = _view;
        }
        else
            _frame.Child = new MapPicture(_map, k => _layerOn(k));
    }

    /// <summary>Вся карта, вписанная в окно, без мыши и клавиш.</summary>
    sealed class MapPicture : FrameworkElement
    {
        static readonly Brush Water = CityMapView.Frozen(255, 94, 172, 180);
        readonly CityMap _map;
        readonly Func<string, bool> _layerOn;

        public MapPicture(CityMap map, Func<string, bool> layerOn)
        {
            _map = map; _layerOn = layerOn;
            IsHitTestVisible = false;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Water, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var s = Math.Min(ActualWidth / _map.Width, ActualHeight / _map.Height);
            if (s <= 0) return;
            // Centred; markers sized as in CityMap.Render for a whole-map picture of this width.
            dc.PushTransform(new TranslateTransform((ActualWidth - _map.Width * s) / 2, (ActualHeight - _map.Height * s) / 2));
            _map.Draw(dc, _layerOn, s, Math.Clamp(ActualWidth / 1300, .6, 1.2));
            dc.Pop();
        }
    }
}
