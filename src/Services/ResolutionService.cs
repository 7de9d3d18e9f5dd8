using System.IO;
using Microsoft.Win32;
using TelbeRen.Core;
using TelbeRen.Native;

namespace TelbeRen.Services;

public sealed class ResolutionService
{
    private const uint CDS_FULLSCREEN = 4;

    private string? _device;

    public bool IsChanged { get; private set; }

    /// <summary>
    /// Resolved once and cached, so every later call targets the same monitor even if the primary
    /// display changes while the app runs.
    /// </summary>
    public string DeviceName => _device ??= Win32.PrimaryMonitor().szDevice;

    /// Возвращает сообщение об ошибке или null при успехе.
    public string? ApplyDisplay(int width, int height, bool stretch)
    {
        // Проверяем, что монитор вообще умеет такой режим — иначе ChangeDisplaySettings
        // либо откажет, либо примет режим, которого нет, и экран погаснет.
        var mode = GetModes().FirstOrDefault(m => m.Width == width && m.Height == height);
        if (mode is null) return "Монитор не поддерживает это разрешение";

        var dm = Win32.DEVMODE.Create();
        Win32.EnumDisplaySettings(DeviceName, Win32.ENUM_CURRENT_SETTINGS, ref dm);
        dm.dmPelsWidth = width;
        dm.dmPelsHeight = height;
        dm.dmDisplayFrequency = mode.Hz;   // указываем частоту явно: без неё драйвер берёт
        dm.dmBitsPerPel = 32;              // частоту от прежнего разрешения, которой нового режима нет
        // «масштабировать изображение» у ноутбуков — dmDisplayFixedOutput:
        // 1 (DMDFO_STRETCH) растягивает на панель, 0 (DMDFO_DEFAULT) — выбор драйвера.
        dm.dmDisplayFixedOutput = stretch ? 1 : 0;
        dm.dmFields = Win32.DM_PELSWIDTH | Win32.DM_PELSHEIGHT | Win32.DM_DISPLAYFREQUENCY | Win32.DM_BITSPERPEL | Win32.DM_DISPLAYFIXEDOUTPUT;

        int rc = Win32.ChangeDisplaySettingsEx(DeviceName, ref dm, IntPtr.Zero, CDS_FULLSCREEN, IntPtr.Zero);
        // Видеодрайвер может отказаться менять DisplayFixedOutput — повторяем без этого поля.
        if (rc != Win32.DISP_CHANGE_SUCCESSFUL)
        {
            // Only the fixed-output bit is cleared, so the retry keeps the size, frequency and
            // depth and drops just the stretch choice.
            dm.dmFields &= ~Win32.DM_DISPLAYFIXEDOUTPUT;
            rc = Win32.ChangeDisplaySettingsEx(DeviceName, ref dm, IntPtr.Zero, CDS_FULLSCREEN, IntPtr.Zero);
        }
        if (rc != Win32.DISP_CHANGE_SUCCESSFUL)
            return $"Не удалось сменить разрешение (код {rc})";

        // Set only after a successful change, so Restore does nothing when no mode was ever
        // applied.
        IsChanged = true;
        return null;
    }

    /// Возврат к настройкам рабочего стола, сохранённым в реестре.
    public void Restore()
    {
        if (!IsChanged) return;
        // A null mode with flags 0 returns the device to the mode saved in the registry, which
        // CDS_FULLSCREEN left untouched when the temporary mode was applied.
        Win32.ChangeDisplaySettingsEx(DeviceName, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
        IsChanged = false;
    }

    /// Уникальные (ширина x высота) с максимальной частотой; режимы ниже 32 бит и 800x600 не предлагаем.
    public List<DisplayMode> GetModes()
    {
        // One entry per size, keeping the highest refresh rate, so 1920x1080 reported at 60 and
        // 144 Hz becomes a single 144 Hz mode.
        var best = new Dictionary<(int w, int h), int>();
        var dm = Win32.DEVMODE.Create();
        for (int i = 0; Win32.EnumDisplaySettings(DeviceName, i, ref dm); i++)
        {
            if (dm.dmBitsPerPel < 32 || dm.dmPelsWidth < 800 || dm.dmPelsHeight < 600) continue;
            var key = (dm.dmPelsWidth, dm.dmPelsHeight);
            if (!best.TryGetValue(key, out var hz) || dm.dmDisplayFrequency > hz)
                best[key] = dm.dmDisplayFrequency;
        }
        // Widest first, and for equal widths the tallest first.
        return best.Select(kv => new DisplayMode(kv.Key.w, kv.Key.h, kv.Value))
                   .OrderByDescending(m => m.Width).ThenByDescending(m => m.Height).ToList();
    }

    public DisplayMode Current
    {
        get
        {
            var dm = Win32.DEVMODE.Create();
            Win32.EnumDisplaySettings(DeviceName, Win32.ENUM_CURRENT_SETTINGS, ref dm);
            return new DisplayMode(dm.dmPelsWidth, dm.dmPelsHeight, dm.dmDisplayFrequency);
        }
    }

    /// Разрешение, сохранённое в реестре; если его нет — текущее.
    public DisplayMode Native
    {
        get
        {
            var dm = Win32.DEVMODE.Create();
            // A registry record with zero width counts as missing, and the current mode is used
            // instead.
            if (Win32.EnumDisplaySettings(DeviceName, Win32.ENUM_REGISTRY_SETTINGS, ref dm) && dm.dmPelsWidth > 0)
                return new DisplayMode(dm.dmPelsWidth, dm.dmPelsHeight, dm.dmDisplayFrequency);
            return Current;
        }
    }

    /// Пишет разрешение в настройки игры в реестре.
    /// Unity хранит разрешение под именами вида "Screenmanager Resolution Width_h<хэш>",
    /// так что читаем имена, которые создала сама игра, и пишем только их.
    public string? WriteGameConfig(int width, int height, bool native)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GameService.UnityRegistryKey, true);
            if (key is null) return "Нет доступа к настройкам игры";
            var names = key.GetValueNames();

            void SetDword(string prefix, int value)
            {
                // The suffix after "_h" varies, so names are matched by prefix and only the first
                // match is written. A missing name is skipped without error.
                var name = names.FirstOrDefault(n => n.StartsWith(prefix + "_h", StringComparison.Ordinal));
                if (name is not null) key.SetValue(name, value, RegistryValueKind.DWord);
            }
            SetDword("Screenmanager Resolution Width", width);
            SetDword("Screenmanager Resolution Height", height);
            SetDword("Screenmanager Resolution Use Native", native ? 1 : 0);

            SetDword("Screenmanager Fullscreen mode", 1);

            // Only the width name is checked. When it is missing the call reports failure and the
            // marker file is left as it was.
            if (!names.Any(n => n.StartsWith("Screenmanager Resolution Width_h", StringComparison.Ordinal)))
                return "Запустите игру один раз, чтобы она создала свои настройки";
            // The marker exists while a non-native resolution is in the game settings, and is
            // removed once native is written.
            MarkGameConfig(!native);
            return null;
        }
        catch (Exception ex)
        {
            // Every exception becomes the returned message, so this method never throws.
            return ex.Message;
        }
    }

    // Файл-признак: в настройки игры записано не нативное разрешение.
    private const string TouchedMarkerName = "game-resolution-changed";

    private static string TouchedMarker => Path.Combine(ProfileService.Root, TouchedMarkerName);

    /// Записывал ли TelbeRen в настройки игры не нативное разрешение.
    public static bool GameConfigTouched => File.Exists(TouchedMarker);

    private static void MarkGameConfig(bool touched)
    {
        try
        {
            if (touched)
            {
                Directory.CreateDirectory(ProfileService.Root);
                // Empty file, because only its existence is read.
                File.WriteAllText(TouchedMarker, "");
            }
            else if (File.Exists(TouchedMarker))
                File.Delete(TouchedMarker);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Флажок не критичен.
        }
    }
}
