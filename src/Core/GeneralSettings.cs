/*
 * Holds the game path and the auto-update switch. SettingsVersion is a plain property without
 * change notification; AppSettings.Migrate reads it and raises it.
 */
namespace TelbeRen.Core;

public sealed class GeneralSettings : ObservableObject
{
    private string _gamePath = "";
    private bool _autoUpdate = true;

    /// <summary>Версия схемы настроек — для миграции значений прошлых сборок.</summary>
    public int SettingsVersion { get; set; } = 0;

    public string GamePath { get => _gamePath; set => Set(ref _gamePath, value); }
    public bool AutoUpdate { get => _autoUpdate; set => Set(ref _autoUpdate, value); }
}
