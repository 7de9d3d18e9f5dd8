using System.Text.Json.Serialization;

namespace TelbeRen.Shared;

/// <summary>Полезная нагрузка лицензии.</summary>
public sealed class LicensePayload
{
    public string Sub { get; set; } = "";
    public string Login { get; set; } = "";
    /// <summary>
    /// "none" is never active. In IsActiveAt, &amp;&amp; binds tighter than ||, so lifetime ignores
    /// Until, while subscription needs now strictly before Until. At now == Until it has already
    /// expired.
    /// </summary>
    public string Plan { get; set; } = "none";

    /// <summary>Конец срока подписки. У остальных тарифов не задаётся.</summary>
    public long? Until { get; set; }

    public string Hwid { get; set; } = "";
    public long Iat { get; set; }

    /// <summary>Период автономной работы в секундах.</summary>
    public long Offline { get; set; }

    /// <summary>Бессрочный тариф без ограничения автономной работы.</summary>
    [JsonIgnore]
    public bool IsPerpetual => IsLifetime && Offline >= Forever;

    /// <summary>Бессрочный тариф.</summary>
    [JsonIgnore]
    public bool IsLifetime => Plan == "lifetime";
    /// <summary>
    /// Equals DateTimeOffset.MaxValue in Unix seconds, the largest value FromUnixTimeSeconds
    /// accepts.
    /// </summary>
    public const long Forever = 253402300799; // 9999-12-31

    /// <summary>Лицензия ещё действует — единое правило для обеих сторон.</summary>
    public bool IsActiveAt(DateTimeOffset now) => IsLifetime || Plan == "subscription"
        && Until.HasValue && now.ToUnixTimeSeconds() < Until.Value;
}

/// <summary>Бесплатный пропуск.</summary>
public sealed class FreePass
{
    public const string AllKind = "free-all";

    public string Kind { get; set; } = "";
    public long Iat { get; set; }
}
