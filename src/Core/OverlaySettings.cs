namespace TelbeRen.Core;

/// <summary>
/// LogoOpacity is rounded before clamping: 0.256 becomes 0.26, then 0.3. LogoCorner defaults to the
/// enum's zero value.
/// </summary>
public sealed class OverlaySettings : ObservableObject
{
    private bool _enabled = true;
    private int _hotkey = 0x2D; // INSERT
    private bool _showLogo = true;
    private ScreenCorner _logoCorner;
    private double _logoOpacity = 0.8;

    /// <summary>Слой оверлея: надписи, меню, картинки.</summary>
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    /// <summary>Клавиша открытия главного меню, VK.</summary>
    public int Hotkey { get => _hotkey; set => Set(ref _hotkey, value); }
    /// <summary>Показывать угловой логотип поверх игры.</summary>
    public bool ShowLogo { get => _showLogo; set => Set(ref _showLogo, value); }
    /// <summary>Угол экрана для логотипа.</summary>
    public ScreenCorner LogoCorner { get => _logoCorner; set => Set(ref _logoCorner, value); }
    /// <summary>Прозрачность логотипа 0.3..1.</summary>
    public double LogoOpacity { get => _logoOpacity; set => Set(ref _logoOpacity, Math.Clamp(Math.Round(value, 2), 0.3, 1)); }
}

public enum ScreenCorner { TopLeft, TopRight, BottomLeft, BottomRight }
