/*
 * Small WPF helpers: a percent converter, a base class raising PropertyChanged, a resolution
 * choice, and the records stored for local profiles.
 */
using System.Globalization;
using System.Windows;

namespace TelbeRen.Core;

/// <summary>Конвертер: десятичные доли * 100.</summary>
public sealed class PercentConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// 0.25 shows as 25; a non-double shows as 100.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) => value is double d ? d * 100.0 : 100.0;
    /// <summary>
    /// 50 becomes 0.5; non-double input falls back to 1.0.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => value is double d ? d / 100.0 : 1.0;
}

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Equal values raise no event and return false, so callers can skip dependent work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

public sealed record ResOption(int Width, int Height, string Label)
{
    /// <summary>
    /// Zero or negative width marks the native-resolution choice; Height is not checked.
    /// </summary>
    public bool IsNative => Width <= 0;
    /// <summary>
    /// Lists and combo boxes show the Label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Файл профилей: список профилей + «запомненный» профиль.</summary>
internal sealed class ProfilesFile
{
    public string? RememberedId { get; set; }
    public string? RememberedToken { get; set; }
    public List<ProfileRecord> Profiles { get; set; } = new();
}

/// <summary>Локальный профиль: ник, соль и хеш пароля.</summary>
public sealed class ProfileRecord
{
    /// <summary>
    /// Each new record gets a 32-hex-character ID unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";
}
