using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TelbeRen.Services;

/// <summary>
/// Per-machine token: a SHA-256 of Windows' MachineGuid, so it stands still
/// across exe updates and restarts but not across machines. Good enough to
/// tell machines apart, nowhere near DRM.
/// </summary>
public static class Hwid
{
    static string? _value;
    /// <summary>
    /// Computed lazily. A race only computes the same value twice.
    /// </summary>
    public static string Value => _value ??= Compute();

    static string Compute()
    {
        string guid = "";
        try
        {
            // 64-bit view always, or a 32-bit build reads the WOW64 node and
            // ends up with a different id than the 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }

        // This fallback changes with the user and with a machine rename, unlike MachineGuid.
        if (guid.Length == 0) guid = Environment.MachineName + "|" + Environment.UserName;
        // The prefix keeps this id apart from a plain hash of the same input. The first 16 bytes
        // give 32 hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TelbeRen|" + guid)), 0, 16).ToLowerInvariant();
    }
}
