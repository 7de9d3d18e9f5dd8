using System.ComponentModel;
using System.Text.Json.Serialization;

namespace TelbeRen.Core;

public sealed class AppSettings
{
    public CrosshairSettings Crosshair { get; set; } = new();
    public ResolutionSettings Resolution { get; set; } = new();
    public ColorSettings Color { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public OverlaySettings Overlay { get; set; } = new();
    public MapSettings Map { get; set; } = new();
    public GeneralSettings General { get; set; } = new();

    /// <summary>Подписка на любое изменение вложенных настроек (для авто-сохранения).</summary>
    [JsonIgnore] public Action? Changed;

    /// <summary>Миграция настроек предыдущих версий.</summary>
    public void Migrate()
    {
        // SettingsVersion starts at 0, so new and old files both pass here once. The bump to 2
        // keeps later loads from resetting HideOnAds again.
        if (General.SettingsVersion < 2)
        {
            // «прицел скрывается при зуме в игре» по умолчанию выключено:
            // прицел остаётся всегда
            Crosshair.HideOnAds = false;
            General.SettingsVersion = 2;
        }
    }

    /// <summary>
    /// Call once per instance, since each call adds another set of handlers. Bands are wired
    /// separately because a band edit does not go through Audio's own properties.
    /// </summary>
    public void Wire()
    {
        foreach (var part in new INotifyPropertyChanged[]
                     { Crosshair, Resolution, Color, Audio, Overlay, Map, General })
            part.PropertyChanged += (_, _) => Changed?.Invoke();
        Audio.WireBands(() => Changed?.Invoke());
    }
}
