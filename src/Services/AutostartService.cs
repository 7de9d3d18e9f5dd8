using System.IO;
using Microsoft.Win32;
using TelbeRen.Core;

namespace TelbeRen.Services;

/// <summary>
/// Autostart with Windows — a per-user Run key (HKCU, no elevation needed),
/// started with --autostart so it goes straight to tray without bringing up
/// the window. Synced to the setting on every launch: survives moving the
/// exe, disappears when turned off, and never trusts a stale path.
/// </summary>
public static class AutostartService
{
    public const string Arg = "--autostart";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "TelbeRen";

    // Source of truth on disk rather than in settings: this marker file is the
    // whole story. File present = the Run key is deleted.
    static string OffMarker => Path.Combine(ProfileService.Root, "autostart-off");

    /// <summary>
    /// No marker file, as on a fresh install, counts as enabled.
    /// </summary>
    public static bool IsEnabled => !File.Exists(OffMarker);

    /// <summary>Make the Run key match the setting. Quiet when it can't.</summary>
    public static void Sync()
    {
        try
        {
            if (IsEnabled) Register();
            else Unregister();
        }
        catch (Exception ex) when (ex is IOException or
                                   UnauthorizedAccessException or
                                   System.Security.SecurityException)
        {
            // Autostart is nice-to-have; never bring the app down over it.
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            if (enabled) { if (File.Exists(OffMarker)) File.Delete(OffMarker); }
            else { Directory.CreateDirectory(ProfileService.Root); File.WriteAllText(OffMarker, ""); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Sync reads the marker back, so if writing or deleting it failed, the Run key follows
        // whatever is actually on disk.
        Sync();
    }

    static void Register()
    {
        var exe = Environment.ProcessPath;
        // Only a real published exe may sleep in autostart. A `dotnet run`
        // host or another dotnet tool would log in, start doing nothing, and
        // never get uninstalled — registering any of them would be pranking
        // the user on their next reboot.
        if (string.IsNullOrEmpty(exe) ||
            !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) return;

        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
        // The quotes keep an exe path that contains spaces as one argument.
        var want = $"\"{exe}\" {Arg}";
        // Written only when it differs, which also repairs a value left pointing at an old exe
        // location.
        if (key?.GetValue(ValueName) as string != want)
            key?.SetValue(ValueName, want);
    }

    static void Unregister()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        // With false, a missing value is not an error, and a missing Run key gives null and
        // nothing happens.
        key?.DeleteValue(ValueName, false);
    }
}
