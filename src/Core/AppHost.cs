/*
 * Drives the program's on-screen extras, display colour, audio processing and display resolution
 * from three inputs: game lifecycle events, watched hotkeys and settings-change events. The
 * constructor wires the services and starts a six-second capture timer. BeginSession subscribes to
 * the settings objects and creates the windows. EndSession first restores the system, then
 * unsubscribes, then closes the windows, and Dispose runs it before disposing the services. The
 * flags _sessionActive, _mapOpen, _hiddenByKey and _adsHeld are shared state. Each Update method
 * recomputes its window's visibility from all of them at once rather than toggling, so any handler
 * may call several Update methods in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using TelbeRen.Audio;
using TelbeRen.Services;
using TelbeRen.Windows;

namespace TelbeRen.Core;

/// <summary>Владелец всех сервисов и окон; живёт всё время работы программы.</summary>
public sealed class AppHost : ObservableObject, IDisposable
{
    /// <summary>
    /// FitGameWindow masks the window style with this value and requires every bit to be set before
    /// it treats the window as captioned, that is windowed, and leaves its size alone.
    /// </summary>
    private const int WsCaption = 0x00C00000;
    /// <summary>
    /// Passed to SetWindowPos together with the no-z-order and no-activate flags, so the window
    /// frame is recalculated after the game window is resized to the monitor.
    /// </summary>
    private const uint SwpFrameChanged = 0x0020;

    public ProfileService Profiles { get; }
    public GameService Game { get; }
    public InputService Input { get; }
    public ResolutionService Resolution { get; }
    public ColorService Color { get; }

    /// <summary>
    /// The audio engine and the four windows exist only between BeginSession and EndSession; every
    /// method that uses them returns early or uses ?. when they are null.
    /// </summary>
    private AudioEngine? _audio;
    private CrosshairWindow? _cross;
    private LogoWindow? _logo;
    private GameOverlayWindow? _overlay;

    private readonly System.Windows.Threading.DispatcherTimer _shotTimer;
    /// <summary>
    /// Flipped by the toggle key and cleared whenever the crosshair's Enabled setting changes, so
    /// re-enabling never leaves the crosshair hidden.
    /// </summary>
    private bool _hiddenByKey;
    /// <summary>
    /// True from KeyDown until KeyUp of the aim key; it is tracked even when HideOnAds is off, so
    /// turning that setting on takes effect on the next redraw.
    /// </summary>
    private bool _adsHeld;
    /// <summary>
    /// Gates key handling, game-start reactions and screenshot capture; outside a session the host
    /// only watches for the game and repairs its config.
    /// </summary>
    private bool _sessionActive;
    private string? _resolutionMessage;
    private System.Windows.Threading.DispatcherTimer? _unmuteTimer;
    /// <summary>
    /// Counts unmute attempts; with a two-second interval the cap of 30 allows about one minute of
    /// retries.
    /// </summary>
    private int _unmuteTries;
    private System.Windows.Threading.DispatcherTimer? _fitTimer;
    /// <summary>
    /// Counts refit ticks; five ticks at 400 ms keep refitting the game window for about two
    /// seconds.
    /// </summary>
    private int _fitTries;
    private System.Windows.Threading.DispatcherTimer? _logoPreviewTimer;
    private MapWindow? _mapWin;
    private bool _mapOpen;
    private System.Windows.Threading.DispatcherTimer? _mapPreviewTimer;
    /// <summary>
    /// Set only while ApplyColorPreset writes its values, so OnColorChanged does not relabel the
    /// preset as custom on each write.
    /// </summary>
    private bool _applyingPreset;
    /// <summary>
    /// MinValue makes the first captured frame after start-up be written to disk at once instead of
    /// waiting a minute.
    /// </summary>
    private DateTime _lastShotSave = DateTime.MinValue;
    /// <summary>
    /// MinValue lets the first "game not running" notice show at once; later ones are throttled to
    /// one per 30 seconds.
    /// </summary>
    private DateTime _lastOverlayNotice = DateTime.MinValue;

    /// <summary>
    /// Read through Profiles on every access rather than cached, so the host always works on
    /// Profiles.Settings as it is at that moment.
    /// </summary>
    public AppSettings S => Profiles.Settings;
    public string ProfileName => Profiles.Current?.Name ?? "";

    public AppHost(ProfileService profiles)
    {
        Profiles = profiles;
        Resolution = new ResolutionService();
        // The colour service is created with the resolution service's device name, so colour
        // changes go to the same display whose mode may be switched.
        Color = new ColorService(Resolution.DeviceName);
        Game = new GameService();
        // Returns true only for the handle of the overlay or the map window. && binds tighter than
        // ||, so each window is checked on its own, and a null window makes only its own half
        // false.
        Game.IsOwnOverlayWindow = h =>
            _overlay != null && _overlay.Handle == h || _mapWin != null && _mapWin.Handle == h;
        Input = new InputService(System.Windows.Application.Current.Dispatcher);

        Game.Started += OnGameStarted;
        Game.Exited += OnGameExited;
        // Foreground changes re-run every visibility rule that depends on Game.IsForeground, then
        // notify the bound IsGameForeground.
        Game.ForegroundChanged += () => { UpdateCrosshair(); UpdateColor(); UpdateMap(); UpdateLogo(); OnPropertyChanged(nameof(IsGameForeground)); };
        // A window move changes no visibility, so it only re-places the crosshair, the map and the
        // logo; the Update methods place whatever is visible.
        Game.WindowMoved += () => { PositionCrosshair(); UpdateMap(); UpdateLogo(); };
        Input.KeyDown += OnKeyDown;
        Input.KeyUp += OnKeyUp;

        // Кадры игры для галереи.
        _shotTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(6),
        };
        // The timer runs from construction, but CaptureGameShot returns at once while no session
        // is active.
        _shotTimer.Tick += (_, _) => CaptureGameShot();
        _shotTimer.Start();

        // Built before any session, so the resolution picker already has entries when it is first
        // bound.
        RebuildResolutionOptions();
        // Если прошлый сеанс программы оборвался, не сбросив конфиг игры нашим
        // разрешением, — вернём родное, чтобы игра не открывалась маленькой.
        try { ResetGameConfigIfTouched(); } catch { }
        // Can start the unmute retry timer before BeginSession; the timer does not depend on the
        // session.
        RestoreGameAudioSoon();
    }

    /// <summary>Начать работу всех функций (программа запущена).</summary>
    public void BeginSession()
    {
        // Set first, so the handlers attached below and the OnGameStarted call at the end see an
        // active session.
        _sessionActive = true;
        // Путь игры мог не сохраниться в прошлом сеансе — найдём снова, иначе
        // сторож разрешения считает игру закрытой и возвращает родное.
        if (string.IsNullOrEmpty(S.General.GamePath))
            S.General.GamePath = GameService.DetectGamePath() ?? "";
        // These six subscriptions match the six removals in EndSession; a new settings handler
        // needs a matching removal there, or it keeps firing after the session ends.
        S.Crosshair.PropertyChanged += OnCrosshairChanged;
        S.Color.PropertyChanged += OnColorChanged;
        S.Audio.PropertyChanged += OnAudioChanged;
        S.Overlay.PropertyChanged += OnOverlayChanged;
        S.Map.PropertyChanged += OnMapChanged;
        S.Resolution.PropertyChanged += OnResolutionChanged;

        // Presets stays null until this line despite its null! initializer, so it must not be read
        // before BeginSession.
        Presets = new CrosshairPresetLibrary(Profiles.ProfileDir);

        // The map window is shown and then collapsed at once, so it exists with a handle while
        // staying hidden until UpdateMap decides to show it.
        _mapWin = new MapWindow();
        _mapWin.SetLayers(S.Map.HasLayer);
        _mapWin.CloseRequested += CloseMap;
        _mapWin.Show();
        _mapWin.Visibility = Visibility.Collapsed;
        _mapOpen = false;

        // Порядок z: игра → карта → прицел → оверлей. Поздно созданные окна
        // ложатся поверх более ранних.
        _cross = new CrosshairWindow(S.Crosshair);
        _cross.Show();
        _cross.Visibility = Visibility.Collapsed;

        _logo = new LogoWindow();
        _logo.Show();
        _logo.Visibility = Visibility.Collapsed;

        // The engine starts stopped here; UpdateAudio further down starts it only if audio is
        // enabled and the game is running.
        _audio = new AudioEngine(S.Audio);
        // The status change is queued onto the UI dispatcher with BeginInvoke, so AudioStatus is
        // notified there whichever thread raises StatusChanged.
        _audio.StatusChanged += () =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(nameof(AudioStatus))));

        // With a custom resolution and no game running, the config is written now, so the next
        // game launch starts at the chosen size.
        if (!S.Resolution.IsNative && !Game.IsRunning)
            Resolution.WriteGameConfig(S.Resolution.Width, S.Resolution.Height, false);

        // Shows the last saved frame before the first live capture, which comes at least six
        // seconds later.
        LoadSavedShot();

        RefreshBindings();
        UpdateCrosshair();
        UpdateColor();
        UpdateAudio();
        UpdateLogo();

        // A game that is already running gets the same start handling as one that starts later in
        // the session.
        if (Game.IsRunning) OnGameStarted();
        OnPropertyChanged(string.Empty); // обновить всё разом
    }

    public CrosshairPresetLibrary Presets { get; private set; } = null!;
    public event Action? PresetsChanged;
    public void NotifyPresetsChanged() => PresetsChanged?.Invoke();

    public void ApplyPreset(CrosshairPreset preset)
    {
        // Apply writes into the live crosshair settings, so during a session each changed property
        // goes through OnCrosshairChanged and redraws the crosshair.
        preset.Design.Apply(S.Crosshair);
        // Узор из пресета — это уже готовый прицел: запоминаем его имя.
        S.Crosshair.DraftName = preset.Name;
    }

    public void EndSession()
    {
        // Makes the method idempotent: a second call, including the one from Dispose after an
        // explicit EndSession, does nothing.
        if (!_sessionActive) return;
        _sessionActive = false;
        // Сначала возвращаем изменения, затем отцепляем обработчики. Уже идущие
        // реакции не должны оставлять изменённый прицел, баланс или разрешение.
        RestoreSystem();
        S.Crosshair.PropertyChanged -= OnCrosshairChanged;
        S.Color.PropertyChanged -= OnColorChanged;
        S.Audio.PropertyChanged -= OnAudioChanged;
        S.Overlay.PropertyChanged -= OnOverlayChanged;
        S.Map.PropertyChanged -= OnMapChanged;
        S.Resolution.PropertyChanged -= OnResolutionChanged;
        // CloseOverlay hides the overlay and hands the foreground back to the game before the
        // window is actually closed on the next line.
        CloseOverlay();
        _overlay?.Close(); _overlay = null;
        _cross?.Close(); _cross = null;
        _logo?.Close(); _logo = null;
        _mapWin?.Close(); _mapWin = null;
        _audio?.Dispose(); _audio = null;
        // Settings are flushed last, after every window and the audio engine have been torn down.
        Profiles.FlushSettings();
    }

    /// <summary>Вернуть всё, к чему подключалась программа: цвета, разрешение,
    /// конфиг игры и отключённый звук игры.</summary>
    public void RestoreSystem()
    {
        // Each restore step has its own try block, so a failure in one does not skip the ones
        // after it.
        try { Color.Clear(); } catch { }
        try
        {
            // IsChanged is read before Restore runs, so the refit decision reflects the display
            // state from before restoring.
            bool changed = Resolution.IsChanged;
            Resolution.Restore();
            // Родной режим — на весь экран без рамки: игра должна его занять.
            if (changed && Game.IsRunning) FitGameWindow();
        }
        catch { }
        try { ResetGameConfigIfTouched(); } catch { }
        try
        {
            // Only a session the program recorded as left muted is unmuted; otherwise the game's
            // mute state is left alone.
            if (GameSessionMute.WasLeftMuted)
                GameSessionMute.Set(false, Game.Pid);
        }
        catch { }
    }

    /// <summary>Если прошлый сеанс программы оборвался без возврата звука игры,
    /// он останется заглушённым; вернём его, как только появится её аудиосессия.</summary>
    private void RestoreGameAudioSoon()
    {
        // Does nothing unless a previous run left the game muted.
        if (!GameSessionMute.WasLeftMuted) return;
        _unmuteTries = 0;
        // The timer is created once and reused; later calls only reset the try count and restart
        // it.
        if (_unmuteTimer == null)
        {
            _unmuteTimer = new() { Interval = TimeSpan.FromSeconds(2) };
            _unmuteTimer.Tick += (_, _) =>
            {
                // The pre-increment lets ticks 1 to 30 make attempts and stops the timer on tick
                // 31, about 62 seconds in, or as soon as the muted flag clears.
                if (!GameSessionMute.WasLeftMuted || ++_unmuteTries > 30)
                {
                    _unmuteTimer!.Stop();
                    return;
                }
                // Skips the attempt while the engine is muting the game on purpose, or while there
                // is no game process to address.
                if (_audio?.IsMutingGame == true || !Game.IsRunning) return;
                try { GameSessionMute.Set(false, Game.Pid); } catch { }
            };
        }
        _unmuteTimer.Start();
    }

    /// <summary>Вернуть игру в рамку экрана после смены её разрешения: игра
    /// меняет его асинхронно и ещё через секунды заново раздувает окно.</summary>
    private void FitGameWindowSoon()
    {
        // One fit happens immediately, then five more at 0.4, 0.8, 1.2, 1.6 and 2.0 seconds;
        // _fitTries reaches 5 on the last tick and stops the timer.
        FitGameWindow();
        _fitTries = 0;
        if (_fitTimer == null)
        {
            _fitTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
            _fitTimer.Tick += (_, _) =>
            {
                FitGameWindow();
                if (++_fitTries >= 5) _fitTimer!.Stop();
            };
        }
        // Stop before Start restarts the full interval, so a second call during a running series
        // begins a fresh series of five.
        _fitTimer.Stop();
        _fitTimer.Start();
    }

    private void FitGameWindow()
    {
        IntPtr handle = Game.Window;
        // A missing, destroyed or minimised game window is left untouched.
        if (handle == IntPtr.Zero || !Native.Win32.IsWindow(handle) || Native.Win32.IsIconic(handle)) return;
        // Окно с заголовком — оконный режим: его размер не трогаем.
        if ((Native.Win32.GetWindowLong(handle, Native.Win32.GWL_STYLE) & WsCaption) == WsCaption) return;
        var monitor = Native.Win32.GetMonitor(Native.Win32.MonitorFromWindow(handle, Native.Win32.MONITOR_DEFAULTTONEAREST));
        // Окно на другом экране — его не трогаем.
        if (!string.Equals(monitor.szDevice, Resolution.DeviceName, StringComparison.OrdinalIgnoreCase)) return;
        var area = monitor.rcMonitor;
        // Окно уже занимает весь экран.
        if (Native.Win32.GetWindowRect(handle, out var cur)
            && cur.Left == area.Left && cur.Top == area.Top
            && cur.Width == area.Width && cur.Height == area.Height) return;
        Native.Win32.SetWindowPos(handle, IntPtr.Zero, area.Left, area.Top,
            area.Width, area.Height, Native.Win32.SWP_NOZORDER | Native.Win32.SWP_NOACTIVATE | SwpFrameChanged);
        // Прицел и карта следуют за новым положением окна.
        PositionCrosshair();
        UpdateMap();
    }

    private void ResetGameConfigIfTouched()
    {
        // Runs only if the game config was touched and the game is not running; with the game
        // running nothing is written.
        if (!ResolutionService.GameConfigTouched || Game.IsRunning) return;
        var native = Resolution.Native;
        // Writes the native size with native: true.
        Resolution.WriteGameConfig(native.Width, native.Height, native: true);
    }

    // ===========================================================
    // СТАТУС
    // ===========================================================
    public bool IsGameRunning => Game.IsRunning;
    public bool IsGameForeground => Game.IsForeground;

    public string GameStatus
    {
        get
        {
            if (!Game.IsRunning) return "Игра не запущена";
            return "Игра запущена";
        }
    }

    public string AudioStatus
    {
        get
        {
            // Checked in order: disabled, then no game, then the engine's own status; "—" appears
            // only if the session has not created the engine.
            if (!S.Audio.Enabled) return "Выключено";
            if (!Game.IsRunning) return "Ждёт запуска игры";
            return _audio?.Status ?? "—";
        }
    }

    public string? ColorError => Color.LastError;

    public string? ResolutionMessage
    {
        get => _resolutionMessage;
        private set => Set(ref _resolutionMessage, value);
    }

    public string CurrentDisplay => Resolution.Current.Title;

    // ===========================================================
    // ИГРА
    // ===========================================================
    private void OnGameStarted()
    {
        // The unmute retry runs on every game start, even outside a session, before the session
        // check below.
        RestoreGameAudioSoon();
        if (!_sessionActive) return; // программа только проверяет запуск: игра не трогается
        // Only a custom resolution with AutoApply switches the display at game start; native mode
        // changes nothing here.
        if (S.Resolution.AutoApply && !S.Resolution.IsNative)
        {
            var error = Resolution.ApplyDisplay(S.Resolution.Width, S.Resolution.Height, S.Resolution.Stretch);
            ResolutionMessage = error
                ?? $"Разрешение {S.Resolution.Width} × {S.Resolution.Height} применено";
            // Смена экрана заставляет игру заново раздуть окно под экран: вписываем
            // его сразу и ещё несколько раз позже.
            if (error == null) FitGameWindowSoon();
        }
        // Starts audio processing for the new process, then centres the crosshair on the game and
        // notifies all status bindings.
        UpdateAudio();
        PositionCrosshair();
        RaiseGameState();
    }

    private void OnGameExited()
    {
        if (!_sessionActive) // функции не работают — возвращаем только конфиг игры
        {
            try { ResetGameConfigIfTouched(); } catch { }
            return;
        }
        Resolution.Restore();                 // возвращаем родное разрешение
        if (!S.Resolution.IsNative)           // и пишем конфиг игры, только если разрешение своё
            Resolution.WriteGameConfig(S.Resolution.Width, S.Resolution.Height, native: false);
        CloseOverlay();
        UpdateAudio();
        UpdateCrosshair();
        UpdateColor();
        RaiseGameState();
    }

    private void RaiseGameState()
    {
        OnPropertyChanged(nameof(IsGameRunning));
        OnPropertyChanged(nameof(GameStatus));
        OnPropertyChanged(nameof(AudioStatus));
        OnPropertyChanged(nameof(CurrentDisplay));
    }

    /// <summary>
    /// The config is written before launching, so the game reads the chosen size when it starts;
    /// the return value from WriteGameConfig becomes the resolution message.
    /// </summary>
    public void LaunchGame()
    {
        if (!S.Resolution.IsNative)
            ResolutionMessage = Resolution.WriteGameConfig(S.Resolution.Width, S.Resolution.Height, native: false);
        // A launch failure is shown in a message box instead of propagating to the caller.
        try { GameService.Launch(); }
        catch (Exception ex) { System.Windows.MessageBox.Show($"Не удалось запустить игру через Steam: {ex.Message}", "TelbeRen"); }
    }

    /// <summary>
    /// While true, OnKeyDown returns at once, so no hotkey action fires until it is cleared.
    /// </summary>
    public bool IsCapturingKey { get; set; }

    // ===========================================================
    // ЛОГОТИП
    // ===========================================================
    private void OnOverlayChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The overlay hotkey may be the changed property, so all watched keys are re-registered
        // before the logo is updated.
        RefreshBindings();
        UpdateLogo();
    }

    private void UpdateLogo()
    {
        if (_logo == null) return;
        var o = S.Overlay;
        // A running preview timer shows the logo whatever ShowLogo and foreground say.
        bool preview = _logoPreviewTimer?.IsEnabled == true;
        if (preview || (o.ShowLogo && Game.IsForeground))
        {
            // Without a game client rectangle the logo is placed on the primary monitor.
            if (!Game.TryGetClientScreenRect(out var rect))
                rect = Native.Win32.PrimaryMonitor().rcMonitor;
            // The window is laid out right after being made visible, so Place works with its final
            // size.
            if (_logo.Visibility != Visibility.Visible) { _logo.Visibility = Visibility.Visible; _logo.UpdateLayout(); }
            _logo.Place(rect, o.LogoCorner, o.LogoOpacity);
        }
        else if (_logo.Visibility == Visibility.Visible)
        {
            _logo.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Each call restarts the preview for the given number of seconds; when the timer stops itself,
    /// UpdateLogo sees it disabled and applies the normal rule again.
    /// </summary>
    public void PreviewLogo(double seconds = 4)
    {
        if (_logoPreviewTimer == null)
        {
            _logoPreviewTimer = new();
            _logoPreviewTimer.Tick += (_, _) => { _logoPreviewTimer!.Stop(); UpdateLogo(); };
        }
        _logoPreviewTimer.Stop();
        _logoPreviewTimer.Interval = TimeSpan.FromSeconds(seconds);
        _logoPreviewTimer.Start();
        UpdateLogo();
    }

    // ===========================================================
    // ВВОД: КЛАВИШИ, ПРИЦЕЛ
    // ===========================================================
    private void RefreshBindings()
    {
        // All four hotkeys are registered in one call, so a change to any one of them needs this
        // call again.
        Input.Watch(new[] { S.Crosshair.ToggleKey, S.Crosshair.AdsKey, S.Overlay.Hotkey, S.Map.Hotkey });
    }

    private void OnKeyDown(int vk)
    {
        if (!_sessionActive || IsCapturingKey) return;
        // The key checks are independent ifs, so a key bound to several actions triggers all of
        // them in the order written.
        if (vk == S.Overlay.Hotkey && S.Overlay.Enabled) ToggleOverlay();
        if (vk == S.Crosshair.ToggleKey && S.Crosshair.Enabled)
        {
            _hiddenByKey = !_hiddenByKey;
            OnPropertyChanged(nameof(CrosshairHiddenByKey));
        }
        // Aim is recorded even when the crosshair is disabled, so the state is correct once it is
        // re-enabled.
        if (vk == S.Crosshair.AdsKey) _adsHeld = true;
        if (vk == S.Map.Hotkey && S.Map.Enabled)
        {
            // In hold mode a key press always opens the map. In toggle mode it flips the state:
            // closed becomes open, and open becomes closed.
            _mapOpen = S.Map.HoldMode || !_mapOpen; // удержание — открыта, пока держат
            UpdateMap();
        }
        // Always re-evaluated after a key, because the toggle, aim and map states all feed the
        // crosshair's visibility.
        UpdateCrosshair();
    }

    public bool IsMapOpen => _mapOpen;

    private void OnMapChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MapSettings.Hotkey)) RefreshBindings();
        // Disabling the map also marks it closed, so re-enabling it does not make it reappear
        // open.
        if (e.PropertyName == nameof(MapSettings.Enabled) && !S.Map.Enabled) _mapOpen = false;
        if (e.PropertyName == nameof(MapSettings.Layers))
            _mapWin?.SetLayers(S.Map.HasLayer); // слои меняются без перезагрузки карты
        UpdateMap();
    }

    private void UpdateMap()
    {
        if (_mapWin == null) return;
        bool preview = _mapPreviewTimer?.IsEnabled == true;
        var m = S.Map;
        // Example: Enabled, opened by key, OnlyInGame on, game in background gives visible false;
        // a running preview gives visible true regardless.
        bool visible = preview || (m.Enabled && _mapOpen && (!m.OnlyInGame || Game.IsForeground));
        // Кликабельна только открытая клавишей карта: не предпросмотр и не режим удержания.
        bool interactive = visible && _mapOpen && !preview && m.Interactive && !m.HoldMode;
        if (visible)
        {
            if (!Game.TryGetClientScreenRect(out var rect))
                rect = Native.Win32.PrimaryMonitor().rcMonitor;
            // Taken before SetInteractive changes the window, so the map takes focus only when it
            // becomes interactive, not on every update.
            bool wasInteractive = _mapWin.IsInteractive && _mapWin.Visibility == Visibility.Visible;
            _mapWin.SetInteractive(interactive, m);
            if (_mapWin.Visibility != Visibility.Visible) _mapWin.Visibility = Visibility.Visible;
            _mapWin.Place(rect, m);
            _mapWin.BringToTop();
            // Клики получает окно переднего плана: без этого в полноэкранном
            // режиме они остались бы у игры.
            if (_mapWin.IsInteractive && !wasInteractive) _mapWin.TakeFocus();
        }
        else if (_mapWin.Visibility == Visibility.Visible)
        {
            // Фокус был у карты — возвращаем его игре.
            bool wasInteractive = _mapWin.IsInteractive && _mapWin.IsActive;
            _mapWin.Visibility = Visibility.Collapsed;
            _mapWin.SetInteractive(false, m);
            if (wasInteractive && Game.Window != IntPtr.Zero)
                Native.Win32.SetForegroundWindow(Game.Window);
        }
        // The crosshair's visibility depends on MapCoversMouse, so it is recomputed after every
        // map change.
        UpdateCrosshair(); // точка прячется, когда в ней карта
        OnPropertyChanged(nameof(IsMapOpen));
    }

    /// <summary>Закрыть карту, если она открыта.</summary>
    public void CloseMap()
    {
        // Closing an already closed map does nothing and sends no notifications.
        if (!_mapOpen) return;
        _mapOpen = false;
        UpdateMap();
    }

    /// <summary>Кликабельная карта на экране: прицел под ней прячется.</summary>
    private bool MapCoversMouse =>
        _mapWin is { IsInteractive: true, Visibility: Visibility.Visible };

    public void PreviewMap(double seconds = 4)
    {
        if (_mapPreviewTimer == null)
        {
            _mapPreviewTimer = new();
            // The tick stops the timer before calling UpdateMap, so the map sees the preview as
            // ended and falls back to its normal rule.
            _mapPreviewTimer.Tick += (_, _) => { _mapPreviewTimer!.Stop(); UpdateMap(); };
        }
        _mapPreviewTimer.Stop();
        _mapPreviewTimer.Interval = TimeSpan.FromSeconds(seconds);
        _mapPreviewTimer.Start();
        UpdateMap();
    }

    /// <summary>
    /// Reloads the map content, then reapplies visibility and placement to the reloaded window.
    /// </summary>
    public void ReloadMap() { _mapWin?.Reload(); UpdateMap(); }

    private void OnKeyUp(int vk)
    {
        // Releasing the aim key clears the flag and redraws the crosshair, so HideOnAds hides it
        // only while the key is held.
        if (vk == S.Crosshair.AdsKey) { _adsHeld = false; UpdateCrosshair(); }
        // In hold mode a release of the map key closes the map; toggle mode ignores key releases.
        if (vk == S.Map.Hotkey && S.Map.HoldMode && _mapOpen) { _mapOpen = false; UpdateMap(); }
    }

    public bool CrosshairHiddenByKey => _hiddenByKey;

    private void OnCrosshairChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change to either crosshair key re-registers all watched hotkeys.
        if (e.PropertyName is nameof(CrosshairSettings.ToggleKey) or nameof(CrosshairSettings.AdsKey))
            RefreshBindings();
        if (e.PropertyName == nameof(CrosshairSettings.Enabled)) _hiddenByKey = false;
        UpdateCrosshair();
    }

    private void UpdateCrosshair()
    {
        if (_cross == null) return;
        var c = S.Crosshair;
        // Every condition must hold at once: enabled, not toggled off, not under an interactive
        // map, not hidden by aiming, and, with OnlyInGame set, the game in the foreground.
        bool visible = c.Enabled && !_hiddenByKey && !MapCoversMouse
                       && !(c.HideOnAds && _adsHeld)
                       && (!c.OnlyInGame || Game.IsForeground);
        if (visible)
        {
            PositionCrosshair();
            if (_cross.Visibility != Visibility.Visible) _cross.Visibility = Visibility.Visible;
            // Brought to the top on every update, so it stays above the map and overlay windows
            // created or raised later.
            _cross.BringToTop();
        }
        else if (_cross.Visibility == Visibility.Visible)
        {
            _cross.Visibility = Visibility.Collapsed;
        }
    }

    private void PositionCrosshair()
    {
        if (_cross == null) return;
        // Example: client rectangle at Left 0, Width 1920 with OffsetX 5.7 gives x = 0 + 960 + 5;
        // offsets are truncated toward zero by the int cast.
        if (Game.TryGetClientScreenRect(out var rect))
            _cross.CenterAt(rect.Left + rect.Width / 2 + (int)S.Crosshair.OffsetX,
                            rect.Top + rect.Height / 2 + (int)S.Crosshair.OffsetY);
        else
        {
            // Игра не найдена — по центру основного экрана.
            var m = Native.Win32.PrimaryMonitor().rcMonitor;
            _cross.CenterAt(m.Left + m.Width / 2 + (int)S.Crosshair.OffsetX,
                            m.Top + m.Height / 2 + (int)S.Crosshair.OffsetY);
        }
    }

    // ===========================================================
    // ЦВЕТ КАРТИНКИ
    // ===========================================================
    private void OnColorChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A manual edit of any of these seven values relabels the preset as the custom one; edits
        // made by ApplyColorPreset skip this because of _applyingPreset.
        if (!_applyingPreset && e.PropertyName is
            nameof(ColorSettings.Brightness) or nameof(ColorSettings.Saturation)
            or nameof(ColorSettings.Contrast) or nameof(ColorSettings.Gamma)
            or nameof(ColorSettings.Green) or nameof(ColorSettings.Red) or nameof(ColorSettings.Blue))
            S.Color.Preset = "Свой";
        UpdateColor();
    }

    private void UpdateColor()
    {
        var c = S.Color;
        // Colour is applied only while enabled and, with OnlyInGame set, only while the game is in
        // the foreground; otherwise it is cleared.
        if (c.Enabled && (!c.OnlyInGame || Game.IsForeground))
            Color.Apply(ColorTransform.From(c));
        else
            Color.Clear();
        OnPropertyChanged(nameof(ColorError));
    }

    /// <summary>
    /// Tuple order is Name, Brightness, Contrast, Gamma, Saturation, Red, Green, Blue. For example,
    /// the second row sets contrast 8 and saturation 45 with gamma 1.0 and no colour shift.
    /// </summary>
    public static readonly (string Name, double Brightness, double Contrast, double Gamma, double Saturation, double Red, double Green, double Blue)[] ColorPresets =
    {
        ("Стандарт",       0,  0,    1.0,  0,  0,  0,  0),
        ("Яркие цвета",    0,  8,    1.0, 45,  0,  0,  0),
        ("Видно в тенях",  6,  0,    1.35,15,  0,  0,  0),
        ("Чёткость",      -2, 18,    1.1, 25,  0,  0,  0),
        ("Тёплый",         0,  4,    1.0, 15,  8,  2, -8),
        ("Холодный",       0,  4,    1.0, 10, -6,  0, 10),
    };

    public void ApplyColorPreset(string name)
    {
        // Array.Find returns a default tuple when nothing matches, and its null Name is how an
        // unknown preset name is detected and ignored.
        var p = Array.Find(ColorPresets, x => x.Name == name);
        if (p.Name == null) return;
        var c = S.Color;
        // The finally block clears the flag even if a setter throws, so later manual edits still
        // relabel the preset.
        _applyingPreset = true;
        try
        {
            c.Brightness = p.Brightness; c.Contrast = p.Contrast;
            c.Gamma = p.Gamma; c.Saturation = p.Saturation;
            c.Red = p.Red; c.Green = p.Green; c.Blue = p.Blue;
        }
        finally { _applyingPreset = false; }
        // Set after the flag is cleared; Preset is not one of the seven watched names, so
        // OnColorChanged only reapplies the colour.
        c.Preset = name;
    }

    // ===========================================================
    // ГАЛЕРЕЯ: КАДРЫ ИГРЫ
    // ===========================================================
    private BitmapSource? _gameShot;

    /// <summary>Последний снимок игры — уменьшенная копия.</summary>
    public BitmapSource? GameShot
    {
        get => _gameShot;
        private set => Set(ref _gameShot, value);
    }

    /// <summary>
    /// A single file in the profile directory; each capture overwrites it.
    /// </summary>
    private string ShotPath => Path.Combine(Profiles.ProfileDir, "preview.png");

    private void LoadSavedShot()
    {
        try
        {
            // A missing file clears the shown frame instead of keeping one from another profile.
            if (!File.Exists(ShotPath)) { GameShot = null; return; }
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file during EndInit and releases it, so CaptureGameShot can
            // later overwrite the same file with File.Create.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(ShotPath);
            bmp.EndInit();
            // Freezing makes the image immutable, so WPF can share it with bindings without
            // copying it.
            bmp.Freeze();
            GameShot = bmp;
        }
        catch { GameShot = null; }
    }

    /// <summary>Снимок игры, пока она на переднем плане и оверлей закрыт.</summary>
    private void CaptureGameShot()
    {
        // Reads screen pixels, so capture is skipped when the game is not in front or the overlay
        // is open; otherwise the frame would show other windows.
        if (!_sessionActive || !Game.IsForeground || _overlay?.IsVisible == true) return;
        if (!Game.TryGetClientScreenRect(out var rect)) return;

        // Копия небольшая, 640 пикселей в ширину: галерее больше не нужно.
        const int w = 640;
        // Height keeps the client aspect ratio: a 1920 × 1080 client gives 640 × 360, and Math.Max
        // keeps the height at least 1 for very wide rectangles.
        int h = Math.Max(1, (int)Math.Round(w * (double)rect.Height / rect.Width));
        IntPtr desk = Native.Win32.GetDC(IntPtr.Zero);
        IntPtr mem = Native.Win32.CreateCompatibleDC(desk);
        IntPtr bitmap = Native.Win32.CreateCompatibleBitmap(desk, w, h);
        try
        {
            IntPtr old = Native.Win32.SelectObject(mem, bitmap);
            // HALFTONE averages source pixels when shrinking, giving a smoother thumbnail than the
            // default stretch mode.
            Native.Win32.SetStretchBltMode(mem, Native.Win32.HALFTONE);
            Native.Win32.StretchBlt(mem, 0, 0, w, h,
                desk, rect.Left, rect.Top, rect.Width, rect.Height, Native.Win32.SRCCOPY);
            // The original bitmap is selected back into the memory DC before this bitmap is read
            // into WPF and later deleted.
            Native.Win32.SelectObject(mem, old);

            // The GDI copy is converted to Bgra32 and frozen, so it can be shown and also passed
            // to the PNG encoder.
            var frame = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    bitmap, IntPtr.Zero, Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()),
                System.Windows.Media.PixelFormats.Bgra32, null, 0);
            frame.Freeze();
            GameShot = frame;

            // В файл — раз в минуту: диск не должен писаться каждые несколько секунд.
            if ((DateTime.Now - _lastShotSave).TotalSeconds > 60)
            {
                _lastShotSave = DateTime.Now;
                var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frame));
                using var stream = File.Create(ShotPath);
                png.Save(stream);
            }
        }
        catch { /* кадр не получился — перепробуем в следующий раз */ }
        finally
        {
            // The finally block frees the bitmap and memory DC and releases the screen DC on every
            // path, including early failures.
            Native.Win32.DeleteObject(bitmap);
            Native.Win32.DeleteDC(mem);
            Native.Win32.ReleaseDC(IntPtr.Zero, desk);
        }
    }

    // ===========================================================
    // ЗВУК
    // ===========================================================
    private void OnAudioChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every audio setting is pushed to the running engine; only a change of Enabled starts or
        // stops it.
        _audio?.Update(S.Audio);
        if (e.PropertyName == nameof(AudioSettings.Enabled)) UpdateAudio();
        OnPropertyChanged(nameof(AudioStatus));
    }

    private void UpdateAudio()
    {
        if (_audio == null) return;
        // Processing follows the game's current process id, and the engine stops whenever audio is
        // disabled or the game is not running.
        if (S.Audio.Enabled && Game.IsRunning) _audio.Start(Game.Pid);
        else _audio.Stop();
        OnPropertyChanged(nameof(AudioStatus));
    }

    public void ApplyAudioPresetToBands(AudioMode mode)
    {
        // Gains are copied band by band up to the shorter of the two lengths; extra bands keep
        // their current gains.
        var g = DspParams.PresetGains(mode);
        for (int i = 0; i < g.Length && i < S.Audio.Bands.Count; i++)
            S.Audio.Bands[i].Gain = g[i];
    }

    // ===========================================================
    // РАЗРЕШЕНИЕ
    // ===========================================================
    public List<ResOption> ResolutionOptions { get; private set; } = new();
    public List<DisplayMode> Modes { get; private set; } = new();

    public void RebuildResolutionOptions()
    {
        Modes = Resolution.GetModes();
        var native = Resolution.Native;
        var opts = new List<ResOption>
        {
            new(0, 0, $"Родное · {native.Width} × {native.Height}"),
        };
        // Only modes whose aspect string is one of these four are offered; others, such as 16:9,
        // do not appear.
        string[] esports = { "4:3", "5:4", "16:10", "5:3" };
        foreach (var m in Modes.Where(m => esports.Contains(m.Aspect)))
            opts.Add(new ResOption(m.Width, m.Height, $"{m.Width} × {m.Height}  ·  {m.Aspect}"));
        ResolutionOptions = opts;
        OnPropertyChanged(nameof(ResolutionOptions));
        // SelectedResolution is notified too, because the list it searches has just been replaced.
        OnPropertyChanged(nameof(SelectedResolution));
    }

    public ResOption SelectedResolution
    {
        get
        {
            var r = S.Resolution;
            // A native setting matches the entry flagged native, a custom one matches exact width
            // and height, and anything else falls back to the first entry.
            return ResolutionOptions.FirstOrDefault(o =>
                       r.IsNative ? o.IsNative : o.Width == r.Width && o.Height == r.Height)
                   ?? ResolutionOptions.FirstOrDefault()!;
        }
        set
        {
            // A null selection, which bindings can push while the list is rebuilt, is ignored.
            if (value == null) return;
            ChooseResolution(value.Width, value.Height);
        }
    }

    /// <summary>
    /// Width и Height меняются по очереди, и промежуточное сочетание применилось бы
    /// отдельно; здесь оба поля меняются одной операцией.
    /// </summary>
    private bool _choosingResolution;

    public void ChooseResolution(int width, int height)
    {
        // Choosing the size already set does nothing, not even a notification.
        if (S.Resolution.Width == width && S.Resolution.Height == height) return;
        _choosingResolution = true;
        try
        {
            S.Resolution.Width = width;
            S.Resolution.Height = height;
        }
        finally { _choosingResolution = false; }
        // One notification follows once both fields are set; it carries the Width name so it
        // passes the property filter in OnResolutionChanged.
        OnResolutionChanged(this, new(nameof(ResolutionSettings.Width)));
    }

    private void OnResolutionChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores the two intermediate change events while ChooseResolution assigns width and
        // height.
        if (_choosingResolution) return;
        OnPropertyChanged(nameof(SelectedResolution));
        // Only width, height and stretch changes affect the display; other resolution settings
        // only refresh the selected item.
        if (e.PropertyName is not (nameof(ResolutionSettings.Width)
            or nameof(ResolutionSettings.Height) or nameof(ResolutionSettings.Stretch))) return;

        var r = S.Resolution;
        string? msg;
        if (r.IsNative)
        {
            var native = Resolution.Native;
            // With the game running the config is left alone and only the display is restored and
            // refitted.
            msg = Game.IsRunning ? null : Resolution.WriteGameConfig(native.Width, native.Height, native: true);
            Resolution.Restore();
            if (Game.IsRunning) FitGameWindowSoon();
            // Without a message from the config write, the user sees that native resolution is in
            // use.
            msg ??= "Используется родное разрешение";
        }
        else
        {
            // The config is written only while the game is closed; a running game gets the display
            // mode switched directly instead.
            msg = Game.IsRunning ? null : Resolution.WriteGameConfig(r.Width, r.Height, native: false);
            if (Game.IsRunning)
            {
                var error = Resolution.ApplyDisplay(r.Width, r.Height, r.Stretch);
                if (error == null) FitGameWindowSoon();
                msg = error ?? $"Разрешение {r.Width} × {r.Height} применено";
            }
            else
                // Разрешение применится при следующем запуске игры.
                msg ??= $"Готово: {r.Width} × {r.Height} включится при запуске игры";
        }
        ResolutionMessage = msg;
        OnPropertyChanged(nameof(CurrentDisplay));
        // The crosshair is re-centred because the display mode may have changed the game's client
        // rectangle.
        PositionCrosshair();
    }

    // ===========================================================
    // ОВЕРЛЕЙ
    // ===========================================================
    public bool IsOverlayOpen => _overlay?.IsVisible == true;

    public event Action<string, string>? Notice;

    public void ToggleOverlay()
    {
        // Pressing the hotkey while the overlay is open always closes it, whatever the game state.
        if (IsOverlayOpen) { CloseOverlay(); return; }
        var keyName = InputService.KeyName(S.Overlay.Hotkey);
        if (!Game.IsRunning)
        {
            // Without a game only a notice is raised, at most once every 30 seconds, however often
            // the key is pressed.
            if ((DateTime.Now - _lastOverlayNotice).TotalSeconds > 30)
            {
                _lastOverlayNotice = DateTime.Now;
                Notice?.Invoke("Оверлей TelbeRen", $"Запустите ROB RUN — оверлей открывается поверх игры по клавише {keyName}.");
            }
            return;
        }
        if (!Game.IsForeground) return;
        // The overlay window is created lazily on first open and then reused; EndSession closes it
        // and clears the field.
        if (_overlay == null) _overlay = new GameOverlayWindow(this);
        // Накрывает клиентскую область игры, а не весь монитор.
        if (Game.TryGetClientScreenRect(out var rect)) _overlay.Cover(rect);
        _overlay.Open();
        // Прицел остаётся поверх открытого оверлея.
        _cross?.BringToTop();
        OnPropertyChanged(nameof(IsOverlayOpen));
    }

    public void CloseOverlay()
    {
        // Hiding an overlay that is not open does nothing, so focus is not moved to the game
        // needlessly.
        if (_overlay == null || !_overlay.IsVisible) return;
        _overlay.Hide();
        // Focus goes back to the game so its input resumes after the overlay closes.
        if (Game.Window != IntPtr.Zero) Native.Win32.SetForegroundWindow(Game.Window);
        OnPropertyChanged(nameof(IsOverlayOpen));
    }

    // ===========================================================
    public void Dispose()
    {
        // EndSession runs first, while the services it uses to restore colour, resolution and
        // audio are still alive, before they are disposed below.
        EndSession();
        _shotTimer.Stop();
        Input.Dispose();
        Game.Dispose();
        Color.Dispose();
    }
}
