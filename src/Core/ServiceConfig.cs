/*
 * Reads service settings once, in the static constructor, from an embedded TelbeRen.Config.json
 * resource. If that resource gives no API address, server.json in the profile root can supply one,
 * and a site address too if it is not blank. Values are trimmed, trailing slashes are removed, the
 * update channel defaults to "stable", and the public key text is loaded through SignedToken. The
 * caught JSON, file-access and key errors leave defaults in place rather than stopping startup.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TelbeRen.Shared;

namespace TelbeRen.Core;

public static class ServiceConfig
{
    public static string ApiUrl { get; }
    public static string SiteUrl { get; }
    public static string UpdateChannel { get; }
    /// <summary>Ключ подписи лицензий; null — клиент собран без ключа.</summary>
    public static ECDsa? PublicKey { get; }
    /// <summary>Токен бесплатного доступа; пуст — функция выключена.</summary>
    public static string FreeToken { get; }
    /// <summary>Заданы ли адрес сервера и ключ подписи.</summary>
    public static bool IsOnline => ApiUrl.Length > 0 && PublicKey != null;

    static ServiceConfig()
    {
        var raw = new Raw();
        try
        {
            using var st = typeof(ServiceConfig).Assembly.GetManifestResourceStream("TelbeRen.Config.json");
            if (st != null) raw = JsonSerializer.Deserialize<Raw>(st) ?? new Raw();
        }
        catch (JsonException) { } // повреждённый встроенный конфиг — работаем от дефолтов

        // Адрес сервера не вшит в сборку — берём его из server.json.
        if (string.IsNullOrWhiteSpace(raw.ApiUrl))
        {
            try
            {
                var path = Path.Combine(ProfileService.Root, "server.json");
                if (File.Exists(path))
                {
                    var loaded = JsonSerializer.Deserialize<Raw>(File.ReadAllText(path));
                    if (loaded != null)
                    {
                        // The file's ApiUrl is copied even when it is blank, which leaves IsOnline
                        // false. The site address is replaced only when the file gives a non-blank
                        // one.
                        raw.ApiUrl = loaded.ApiUrl;
                        if (!string.IsNullOrWhiteSpace(loaded.SiteUrl))
                            raw.SiteUrl = loaded.SiteUrl;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }

        // Missing values become empty strings, so these properties are never null.
        ApiUrl = (raw.ApiUrl ?? "").Trim().TrimEnd('/');
        SiteUrl = (raw.SiteUrl ?? "").Trim().TrimEnd('/');
        FreeToken = (raw.FreeToken ?? "").Trim();
        UpdateChannel = string.IsNullOrWhiteSpace(raw.UpdateChannel) ? "stable" : raw.UpdateChannel.Trim();
        try
        {
            PublicKey = string.IsNullOrWhiteSpace(raw.PublicKey) ? null : SignedToken.LoadPublicKey(raw.PublicKey);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            PublicKey = null; // испорченный ключ — клиент без лицензирования, не сбой запуска
        }
    }

    /// <summary>Версия приложения из сборки.</summary>
    public static Version AppVersion
    {
        get
        {
            var v = typeof(ServiceConfig).Assembly.GetName().Version;
            if (v == null) return new Version(1, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>
    /// No naming policy is passed to the deserializer, so JSON keys must match these property names
    /// exactly, including case.
    /// </summary>
    private sealed class Raw
    {
        public string? ApiUrl { get; set; }
        public string? SiteUrl { get; set; }
        public string? UpdateChannel { get; set; }
        public string? PublicKey { get; set; }
        public string? FreeToken { get; set; }
    }
}
