/*
 * Stores the requested screen size and two switches. A zero or negative width or height means the
 * monitor's native size; IsNative reports this and is not saved to JSON.
 */
using System.Text.Json.Serialization;

namespace TelbeRen.Core;

public sealed class ResolutionSettings : ObservableObject
{
    private int _width = 0;   // 0 = нативное значение монитора
    private int _height = 0;
    private bool _stretch = true;
    private bool _autoApply = true;

    public int Width { get => _width; set => Set(ref _width, value); }
    public int Height { get => _height; set => Set(ref _height, value); }
    public bool Stretch { get => _stretch; set => Set(ref _stretch, value); }
    public bool AutoApply { get => _autoApply; set => Set(ref _autoApply, value); }

    [JsonIgnore]
    public bool IsNative => Width <= 0 || Height <= 0;
}
