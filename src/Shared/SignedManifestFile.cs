/*
 * Holds a signed update-manifest token as a string, empty until it is set.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelbeRen.Shared;

/// <summary>Подписанный токен манифеста обновлений.</summary>
public sealed class SignedManifestFile
{
    public string Token { get; set; } = "";
}
