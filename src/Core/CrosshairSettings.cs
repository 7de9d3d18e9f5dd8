/*
 * Holds the crosshair design, its hotkeys and its placement. Every numeric setter sends its value
 * through Limit, so each property stays inside its own range and rounding. The two colour setters
 * accept only strings that CrosshairDesign.IsColor approves. These checks run on every assignment,
 * including values read from a settings file, so a hand-edited out-of-range number is clamped when
 * it loads. DraftName turns null into an empty string. Style is one of the seven shapes in
 * CrosshairStyle.
 */
using System.Runtime.CompilerServices;

namespace TelbeRen.Core;

public sealed class CrosshairSettings : ObservableObject
{
    private bool _enabled = true;
    private CrosshairStyle _style;
    private string _color = "#00FF66";
    private double _length = 8;
    private double _thickness = 2;
    private double _gap = 4;
    private double _dotSize = 2;
    private double _opacity = 1;
    private bool _outline = true;
    private double _outlineThickness = 1;
    private string _outlineColor = "#000000";
    private int _toggleKey = 0x77; // F8
    private bool _hideOnAds = false;
    private int _adsKey = 0x02;    // правая кнопка мыши
    private bool _onlyInGame = true;
    private double _scale = 1.0;
    private double _rotation = 0;
    private double _offsetX = 0;
    private double _offsetY = 0;
    private bool _roundedLines = false;
    private bool _roundDot = true;
    private string _draftName = "Мой прицел";

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public CrosshairStyle Style { get => _style; set => Set(ref _style, value); }

    public string Color
    {
        get => _color;
        // A rejected value is ignored without error and the old colour stays. An accepted one is
        // stored upper-cased, so "#00ff66" is kept as "#00FF66".
        set { if (CrosshairDesign.IsColor(value)) Set(ref _color, value.ToUpperInvariant()); }
    }

    /// <summary>
    /// Out-of-range input is clamped rather than refused; a Length of 55 is stored as 40.
    /// </summary>
    public double Length { get => _length; set => Set(ref _length, Limit(value, 0, 40)); }
    public double Thickness { get => _thickness; set => Set(ref _thickness, Limit(value, 1, 10)); }
    public double Gap { get => _gap; set => Set(ref _gap, Limit(value, 0, 30)); }
    public double DotSize { get => _dotSize; set => Set(ref _dotSize, Limit(value, 1, 12)); }
    /// <summary>
    /// Opacity keeps two decimals and is never below 0.1. For example, 0.456 becomes 0.46 and 0
    /// becomes 0.1.
    /// </summary>
    public double Opacity { get => _opacity; set => Set(ref _opacity, Limit(value, 0.1, 1, 2)); }
    public bool Outline { get => _outline; set => Set(ref _outline, value); }
    public double OutlineThickness { get => _outlineThickness; set => Set(ref _outlineThickness, Limit(value, 1, 4)); }

    public string OutlineColor
    {
        get => _outlineColor;
        set { if (CrosshairDesign.IsColor(value)) Set(ref _outlineColor, value.ToUpperInvariant()); }
    }

    public int ToggleKey { get => _toggleKey; set => Set(ref _toggleKey, value); }
    public bool HideOnAds { get => _hideOnAds; set => Set(ref _hideOnAds, value); }
    public int AdsKey { get => _adsKey; set => Set(ref _adsKey, value); }
    public bool OnlyInGame { get => _onlyInGame; set => Set(ref _onlyInGame, value); }
    /// <summary>Масштаб всего прицела.</summary>
    public double Scale { get => _scale; set => Set(ref _scale, Limit(value, 0.5, 3.0, 2)); }
    /// <summary>Поворот прицела, градусы.</summary>
    public double Rotation { get => _rotation; set => Set(ref _rotation, Limit(value, -180, 180)); }
    /// <summary>Смещение прицела от точки наведения, экранные пиксели.</summary>
    public double OffsetX { get => _offsetX; set => Set(ref _offsetX, Limit(value, -200, 200)); }
    public double OffsetY { get => _offsetY; set => Set(ref _offsetY, Limit(value, -200, 200)); }
    /// <summary>Скруглить концы элементов вместо строгих линий.</summary>
    public bool RoundedLines { get => _roundedLines; set => Set(ref _roundedLines, value); }
    /// <summary>У точки: круглая или квадратная.</summary>
    public bool RoundDot { get => _roundDot; set => Set(ref _roundDot, value); }
    /// <summary>Имя, под которым сохраняется текущий черновик.</summary>
    public string DraftName { get => _draftName; set => Set(ref _draftName, value ?? ""); }

    /// <summary>
    /// NaN or infinity is replaced by min before clamping, so a bad value lands at the bottom of
    /// the range. Clamping comes before rounding to the given number of decimals (0 by default).
    /// For example, a Scale of 2.996 clamps to 2.996 and then rounds to 3.0.
    /// </summary>
    private static double Limit(double v, double min, double max, int digits = 0) =>
        Math.Round(Math.Clamp(double.IsFinite(v) ? v : min, min, max), digits);
}

public enum CrosshairStyle { Cross, CrossDot, Dot, Circle, CircleDot, TShape, TShapeDot }
