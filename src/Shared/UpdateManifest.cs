using System.Text.Json.Serialization;

namespace TelbeRen.Shared;

/// <summary>Канал обновлений: версия и список файлов.</summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// Used when the JSON omits the version.
    /// </summary>
    public string Version { get; set; } = "0.0.0";
    public string Channel { get; set; } = "stable";
    public string Notes { get; set; } = "";
    public DateTimeOffset Published { get; set; }
    /// <summary>Обязательное обновление.</summary>
    public bool Mandatory { get; set; }
    /// <summary>
    /// An empty list when the JSON omits files.
    /// </summary>
    public List<UpdateFile> Files { get; set; } = new();
}

/// <summary>Файл обновления: путь, адрес, размер и контрольная сумма.</summary>
public sealed class UpdateFile
{
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
