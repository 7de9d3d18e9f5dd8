using System;
using System.IO;
using System.Text.Json;

namespace TelbeRen.Core;

// Zero-UI admin switch. A user-level pointer file names the shared-preset
// source; admin mode is derived from whether that source is available.
public static class AdminMode
{
    private static bool _loaded;
    private static string? _source;

    // User-level pointer file: { "PresetsSource": "<path>" }.
    public static string ConfigPath
        => Path.Combine(ProfileService.Root, "admin.json");

    // The configured shared-preset path, or null when unavailable. The value
    // is read once and cached.
    public static string? PresetsSource
    {
        get
        {
            if (_loaded) return _source;
            // Set before reading, so a missing or unreadable file is also cached as null, and
            // admin mode stays off until the process restarts.
            _loaded = true;
            try
            {
                if (!File.Exists(ConfigPath)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath));
                if (doc.RootElement.TryGetProperty("PresetsSource", out var s))
                {
                    var p = s.GetString();
                    // Only the parent folder must exist, so a source of X:\Presets\Team counts as
                    // reachable when X:\Presets exists, even before Team is created.
                    if (p is { Length: > 0 } && Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(p))))
                        _source = Path.GetFullPath(p);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or JsonException or ArgumentException or NotSupportedException or InvalidOperationException)
            {
                _source = null; // never break on a bad pointer file
            }
            return _source;
        }
    }

    // ON exactly when the shared-preset source is configured and reachable —
    // derived, no toggle and no stored flag.
    public static bool IsAdmin => PresetsSource is not null;
}
