/*
 * Stores screen colour adjustments, switched off by default and starting from neutral values (zero
 * offsets, gamma 1.0). Each setter rounds before it passes the value to Set: brightness, contrast,
 * saturation and the three channel values go to whole numbers, and gamma goes to two decimals, so
 * 1.234 becomes 1.23. No range is enforced here. Preset is a free-text name, and OnlyInGame starts
 * true.
 */
using System.Runtime.CompilerServices;

namespace TelbeRen.Core;

public sealed class ColorSettings : ObservableObject
{
    private bool _enabled = false;
    private double _brightness = 0;
    private double _contrast = 0;
    private double _gamma = 1.0;
    private double _saturation = 0;
    private double _red = 0;
    private double _green = 0;
    private double _blue = 0;
    private bool _onlyInGame = true;
    private string _preset = "Свой";

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public double Brightness { get => _brightness; set => Set(ref _brightness, Math.Round(value)); }
    public double Contrast { get => _contrast; set => Set(ref _contrast, Math.Round(value)); }
    public double Gamma { get => _gamma; set => Set(ref _gamma, Math.Round(value, 2)); }
    public double Saturation { get => _saturation; set => Set(ref _saturation, Math.Round(value)); }
    public double Red { get => _red; set => Set(ref _red, Math.Round(value)); }
    public double Green { get => _green; set => Set(ref _green, Math.Round(value)); }
    public double Blue { get => _blue; set => Set(ref _blue, Math.Round(value)); }
    public bool OnlyInGame { get => _onlyInGame; set => Set(ref _onlyInGame, value); }
    public string Preset { get => _preset; set => Set(ref _preset, value); }
}
