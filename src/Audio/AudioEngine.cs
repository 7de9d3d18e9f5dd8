using NAudio.CoreAudioApi;
using NAudio.Wave;
using TelbeRen.Core;

namespace TelbeRen.Audio;

/// <summary>
/// Захватывает звук игры (process loopback её процесса и дочерних), пропускает через
/// AudioChain и играет на устройстве вывода по умолчанию; пока работает, звук самой игры
/// заглушён, чтобы слышна была только обработанная копия.
/// StatusChanged приходит с любого потока.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    private const string Stopped = "Остановлено";

    private readonly object _gate = new();
    private AudioSettings _settings;
    private AudioChain? _chain;
    private WasapiRecorder? _capture;
    private WasapiPlayer? _player;
    private Timer? _muteTimer;
    private int _pid;          // процесс, для которого запущена (или запускается) обработка; 0 — нет
    private int _generation;   // меняется при каждой остановке: запоздавший запуск себя отменяет
    private volatile string _status = Stopped;

    public AudioEngine(AudioSettings settings) => _settings = settings;

    public string Status => _status;
    public event Action? StatusChanged;

    /// <summary>Звук игры сейчас заглушён этим движком.</summary>
    public bool IsMutingGame { get; private set; }

    public void Start(int pid)
    {
        int gen;
        lock (_gate)
        {
            if (_pid == pid) return;
            StopCore();
            _pid = pid;
            gen = _generation;
            SetStatus("Запуск обработки…");
        }
        // Активация process loopback асинхронна; Start не ждёт её и ничего не бросает.
        _ = Task.Run(() => RunAsync(pid, gen));
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopCore();
            SetStatus(Stopped);
        }
    }

    /// <summary>Применить настройки к работающей цепочке без перезапуска захвата.</summary>
    public void Update(AudioSettings settings)
    {
        lock (_gate)
        {
            _settings = settings;
            _chain?.Update(settings);
        }
    }

    public void Dispose() => Stop();

    private async Task RunAsync(int pid, int gen)
    {
        WasapiRecorder? capture = null;
        WasapiPlayer? player = null;
        try
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            {
                Fail(gen, "Нужна Windows 10 версии 2004 или новее, либо Windows 11");
                return;
            }
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device) || device == null)
            {
                Fail(gen, "Нет устройства вывода звука");
                return;
            }

            player = new WasapiPlayerBuilder().WithDevice(device).WithLatency(50).Build();
            // Захват в формате микшера устройства: частота совпадает, пересчёт не нужен.
            var mix = player.DeviceMixFormat;
            var format = WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, mix.Channels);
            capture = await new WasapiRecorderBuilder()
                .WithProcessLoopback((uint)pid, ProcessLoopbackMode.IncludeTargetProcessTree)
                .WithFormat(format)
                .WithBufferLength(20)
                .BuildAsync();

            var buffer = new BufferedWaveProvider(format, TimeSpan.FromMilliseconds(100)) { DiscardOnBufferOverflow = true };
            capture.DataAvailable += (data, flags, _, _) =>
            {
                if ((flags & AudioClientBufferFlags.Silent) != 0) buffer.AddSamples(new byte[data.Length]);
                else buffer.AddSamples(data);
            };
            capture.RecordingStopped += (_, e) => { if (e.Exception != null) Fail(gen, "Ошибка звука: " + e.Exception.Message); };
            player.PlaybackStopped += (_, e) => { if (e.Exception != null) Fail(gen, "Ошибка звука: " + e.Exception.Message); };

            lock (_gate)
            {
                if (gen != _generation) return; // остановили, пока шла активация
                var chain = new AudioChain(buffer.ToSampleProvider(), _settings);
                player.Init(chain.ToWaveProvider());
                capture.StartRecording();
                player.Play();
                (_chain, _capture, _player) = (chain, capture, player);
                capture = null; player = null;
                IsMutingGame = true;
                // Игра может открыть свои сессии позже запуска: заглушаем сразу и повторяем.
                _muteTimer = new Timer(_ => MuteGame(pid, gen), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
                SetStatus("Работает: звук игры обрабатывается");
            }
        }
        catch (Exception ex)
        {
            Fail(gen, "Ошибка звука: " + ex.Message);
        }
        finally
        {
            // Остались только объекты, не переданные движку.
            try { capture?.Dispose(); } catch { }
            try { player?.Dispose(); } catch { }
        }
    }

    private void MuteGame(int pid, int gen)
    {
        lock (_gate)
        {
            if (gen != _generation) return;
            try { GameSessionMute.Set(true, pid); } catch { /* повторим на следующем тике */ }
        }
    }

    /// <summary>Сбой запуска или работы: всё останавливается, игра получает звук обратно.</summary>
    private void Fail(int gen, string status)
    {
        // Из событий остановки нельзя ждать собственный поток звука, поэтому разбор — в пуле.
        Task.Run(() =>
        {
            lock (_gate)
            {
                if (gen != _generation) return;
                StopCore();
                SetStatus(status);
            }
        });
    }

    /// <summary>Остановить захват и вывод и вернуть звук игре. Только под _gate.</summary>
    private void StopCore()
    {
        _generation++;
        var pid = _pid;
        _pid = 0;
        _muteTimer?.Dispose(); _muteTimer = null;
        try { _capture?.Dispose(); } catch { }
        try { _player?.Dispose(); } catch { }
        _capture = null; _player = null; _chain = null;
        if (IsMutingGame)
        {
            try { GameSessionMute.Set(false, pid); } catch { }
            IsMutingGame = false;
        }
    }

    /// <summary>Только под _gate, чтобы строки шли в порядке событий; обработчик не должен блокировать.</summary>
    private void SetStatus(string status)
    {
        if (_status == status) return;
        _status = status;
        StatusChanged?.Invoke();
    }
}
