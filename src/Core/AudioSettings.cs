/*
 * Holds the sound-processing options: a switch, a mode, two 0..100 strengths rounded to whole
 * numbers, and a ten-band equalizer built from the fixed Frequencies table. After loading,
 * AppSettings.Wire calls WireBands, which checks the band list read from JSON against the table
 * and hooks every band into the shared change callback.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace TelbeRen.Core;

public sealed class EqBand : ObservableObject
{
    private double _gain;

    /// <summary>Центральная частота полосы, Гц.</summary>
    public double Frequency { get; set; }

    /// <summary>Подъём/срез полосы, дБ.</summary>
    public double Gain { get => _gain; set => Set(ref _gain, Math.Round(value, 1)); }

    /// <summary>
    /// Not serialized. For example, 1000 gives "1k", 16000 gives "16k" and 500 gives "500".
    /// </summary>
    [JsonIgnore]
    public string Label => Frequency >= 1000 ? $"{Frequency / 1000:0.#}k" : $"{Frequency:0}";
}

public sealed class AudioSettings : ObservableObject
{
    private bool _enabled = false;
    private AudioMode _mode;
    private double _intensity = 70;
    private double _stepBoost = 60;

    public static readonly double[] Frequencies =
        [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    /// <summary>
    /// Each call creates new bands at Gain 0, so the result never shares band objects with another
    /// collection.
    /// </summary>
    public static ObservableCollection<EqBand> CreateBands() =>
        new(Frequencies.Select(f => new EqBand { Frequency = f }));

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public AudioMode Mode { get => _mode; set => Set(ref _mode, value); }

    /// <summary>Сила обработки 0..100: масштабирует подъём/срез полос.</summary>
    public double Intensity { get => _intensity; set => Set(ref _intensity, Math.Round(value)); }
    /// <summary>Дополнительная резкость шагов в режиме «Контраст шагов» 0..100.</summary>
    public double StepBoost { get => _stepBoost; set => Set(ref _stepBoost, Math.Round(value)); }

    public ObservableCollection<EqBand> Bands { get; set; } = CreateBands();

    internal void WireBands(Action changed)
    {
        // A saved list of a different length is dropped whole, including its gains.
        if (Bands.Count != Frequencies.Length)
            Bands = CreateBands();            // конфиг с другим набором полос — берём дефолт
        // ObservableCollection raises nothing when an item's property changes, so each band both
        // triggers the save callback and raises a Bands change on this object itself.
        foreach (var b in Bands)
            b.PropertyChanged += (_, _) => { changed(); OnPropertyChanged(nameof(Bands)); };
    }
}

/// <summary>Режим обработки звука: готовые пресеты или свой эквалайзер.</summary>
public enum AudioMode { Steps, StepsAndShots, Comfort, Custom }
