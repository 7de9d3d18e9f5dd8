using NAudio.Dsp;
using NAudio.Wave;
using TelbeRen.Core;

namespace TelbeRen.Audio;

/// <summary>Кривые пресетов и параметры цепочки обработки.</summary>
public static class DspParams
{
    /// <summary>Q полос эквалайзера: примерно октава на полосу.</summary>
    public const float BandQ = 1.4f;
    /// <summary>Полоса шагов, которую поднимает «резкость шагов».</summary>
    public const float StepFrequency = 2500f;
    public const float StepQ = 1.2f;
    /// <summary>Подъём полосы шагов при уровне 100, дБ.</summary>
    public const double StepBoostMaxDb = 6;

    // Gains in dB, one per AudioSettings.Frequencies: 31 62 125 250 500 1k 2k 4k 8k 16k.
    private static readonly double[] Steps = [-6, -5, -4, -2, 0, 2, 4, 4, 1, 0];
    private static readonly double[] StepsAndShots = [-3, -2, 0, 1, 0, 1, 3, 3, 1, 0];
    private static readonly double[] Comfort = [-3, -2, -1, 0, 0, 0, 0, -1, -3, -4];

    /// <summary>Кривая пресета (дБ на полосу); для Custom — ровная.</summary>
    public static double[] PresetGains(AudioMode mode) => mode switch
    {
        AudioMode.Steps => (double[])Steps.Clone(),
        AudioMode.StepsAndShots => (double[])StepsAndShots.Clone(),
        AudioMode.Comfort => (double[])Comfort.Clone(),
        _ => new double[AudioSettings.Frequencies.Length]
    };

    /// <summary>Уровень подъёма шагов 0..100. Для пресетов — тот же, что ставит
    /// AudioPage.EditEq_Click при переходе к своему эквалайзеру.</summary>
    public static double StepBoostLevel(AudioSettings s) => s.Mode switch
    {
        AudioMode.Steps => 100,
        AudioMode.StepsAndShots => 75,
        AudioMode.Comfort => 40,
        _ => s.StepBoost
    };

    /// <summary>Итоговые усиления, дБ: по одному на полосу, последним — подъём шагов.
    /// Всё умножено на Intensity / 100.</summary>
    public static double[] ChainGains(AudioSettings s)
    {
        var n = AudioSettings.Frequencies.Length;
        var scale = s.Intensity / 100.0;
        var preset = PresetGains(s.Mode);
        var gains = new double[n + 1];
        for (int i = 0; i < n; i++)
        {
            var g = s.Mode == AudioMode.Custom ? (i < s.Bands.Count ? s.Bands[i].Gain : 0) : preset[i];
            gains[i] = g * scale;
        }
        gains[n] = StepBoostMaxDb * StepBoostLevel(s) / 100.0 * scale;
        return gains;
    }
}

/// <summary>
/// Эквалайзер, подъём шагов и ограничитель поверх любого источника float-сэмплов.
/// Update можно звать с любого потока, пока Read идёт на потоке звука.
/// </summary>
public sealed class AudioChain : ISampleProvider
{
    private const float Ceiling = 0.98f;   // ограничитель держит пик ниже полной шкалы
    private const double ReleaseSeconds = 0.15;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly float[] _freqs;
    private readonly float[] _qs;
    private readonly BiQuadFilter?[][] _filters; // [полоса][канал]; null — полоса ровная
    private readonly double[] _gains;
    private readonly float _release;
    private readonly object _lock = new();
    private float _limit = 1f;

    public AudioChain(ISampleProvider source, AudioSettings settings)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        var n = AudioSettings.Frequencies.Length;
        _freqs = [.. AudioSettings.Frequencies.Select(f => (float)f), DspParams.StepFrequency];
        _qs = [.. Enumerable.Repeat(DspParams.BandQ, n), DspParams.StepQ];
        _filters = new BiQuadFilter?[n + 1][];
        _gains = new double[n + 1];
        for (int b = 0; b <= n; b++) _filters[b] = new BiQuadFilter?[_channels];
        _release = (float)(1 - Math.Exp(-1.0 / (ReleaseSeconds * source.WaveFormat.SampleRate)));
        Update(settings);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Перестроить фильтры под новые настройки; меняются только полосы с новым усилением.</summary>
    public void Update(AudioSettings settings)
    {
        var gains = DspParams.ChainGains(settings);
        var rate = WaveFormat.SampleRate;
        lock (_lock)
        {
            for (int b = 0; b < gains.Length; b++)
            {
                if (gains[b] == _gains[b]) continue;
                _gains[b] = gains[b];
                var bank = _filters[b];
                for (int c = 0; c < _channels; c++)
                {
                    // Ровная полоса не фильтруется вовсе: при нулевой силе звук идёт как есть.
                    if (Math.Abs(gains[b]) < 0.05) bank[c] = null;
                    else if (bank[c] is { } f) f.SetPeakingEq(rate, _freqs[b], _qs[b], (float)gains[b]);
                    else bank[c] = BiQuadFilter.PeakingEQ(rate, _freqs[b], _qs[b], (float)gains[b]);
                }
            }
        }
    }

    public int Read(Span<float> buffer)
    {
        int read = _source.Read(buffer);
        lock (_lock)
        {
            for (int i = 0; i + _channels <= read; i += _channels)
            {
                float peak = 0;
                for (int c = 0; c < _channels; c++)
                {
                    float x = buffer[i + c];
                    foreach (var bank in _filters)
                        if (bank[c] is { } f) x = f.Transform(x);
                    buffer[i + c] = x;
                    peak = Math.Max(peak, Math.Abs(x));
                }
                // Мгновенная атака и плавный отпуск: пик кадра после усиления не выше Ceiling.
                float target = peak > Ceiling ? Ceiling / peak : 1f;
                _limit = target < _limit ? target : _limit + (target - _limit) * _release;
                if (_limit < 1f)
                    for (int c = 0; c < _channels; c++) buffer[i + c] *= _limit;
            }
        }
        return read;
    }
}
