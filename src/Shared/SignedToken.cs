/*
 * Turns a payload into a signed token and back. Sign serializes the payload with the shared
 * camelCase options, which leave out null fields, signs those UTF-8 bytes with ECDSA over SHA-256,
 * and joins the two base64url parts with a dot. Verify splits the token and checks the signature
 * on the received bytes before it parses anything. Malformed or forged input yields null instead
 * of an exception.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelbeRen.Shared;

/// <summary>
/// Подписанный сетевой ответ / ключ активации: полезная нагрузка плюс ECDSA-подпись.
/// Формат: base64url(json) + "." + base64url(подпись), ECDSA, SHA-256.
/// </summary>
public static class SignedToken
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public static string Sign<T>(T payload, ECDsa privateKey)
    {
        // The signature covers these exact bytes. Verify checks the received bytes as they are, so
        // it never re-serializes the payload.
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var signature = privateKey.SignData(body, HashAlgorithmName.SHA256);
        return B64(body) + "." + B64(signature);
    }

    /// <summary>
    /// Проверка подписи. <c>null</c> — подделка или неподходящий ключ; разбор JSON
    /// при этом намеренно не выполняется.
    /// </summary>
    public static T? Verify<T>(string token, ECDsa publicKey) where T : class
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        // Base64url text never contains a dot, so a valid token has exactly one. Any other count
        // means the token is malformed.
        var parts = token.Trim().Split('.');
        if (parts.Length != 2) return null;

        try
        {
            var body = UnB64(parts[0]);
            var signature = UnB64(parts[1]);
            if (!publicKey.VerifyData(body, signature, HashAlgorithmName.SHA256)) return null;
            // This can still return null when the signed body is the JSON literal null.
            return JsonSerializer.Deserialize<T>(body, Json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            // Only decoding, JSON and crypto failures become null. Any other exception reaches the
            // caller.
            return null;
        }
    }

    public static ECDsa LoadPublicKey(string pem)
    {
        var ecdsa = ECDsa.Create();
        // A PEM the key cannot import throws here. The caller owns the returned key and disposes
        // it.
        ecdsa.ImportFromPem(pem);
        return ecdsa;
    }

    /// <summary>
    /// Base64url form: padding is dropped, and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string B64(byte[] data) => Convert.ToBase64String(data)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding. A 10-character part gives (4 - 10 % 4) % 4 = 2, so it is padded to
        // 12. A 12-character part gets (4 - 0) % 4 = 0.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
