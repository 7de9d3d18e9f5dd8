using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using TelbeRen.Shared;
using TelbeRen.Core;

namespace TelbeRen.Services;

/// <summary>
/// Free access pass: a signed token of kind <c>free-all</c> that turns the
/// whole app on. It can come from the build config, from a stored copy, or
/// from the server.
///
/// The token is kept in its own file, apart from the settings.
///
/// Failure in either direction is silent and lands back on "off".
/// </summary>
public static class FreeAccess
{
    static string StorePath => Path.Combine(ProfileService.Root, "free-pass.token");

    /// <summary>True while a valid free pass is present.</summary>
    public static bool IsActive { get; private set; }

    /// <summary>Picks up a built-in or stored pass. No network here.</summary>
    public static void Load()
    {
        // The build-config pass wins and skips reading the stored file.
        if (Valid(ServiceConfig.FreeToken)) { IsActive = true; return; }
        // Last known grant keeps working even when the server is unreachable.
        try
        {
            // Trim drops surrounding whitespace and newlines before the pass is verified.
            if (File.Exists(StorePath) && Valid(File.ReadAllText(StorePath).Trim()))
                IsActive = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Ask the server for a pass. Returns whether access is now on.
    /// Once on, the server isn't asked again.</summary>
    public static async Task<bool> CheckServerAsync()
    {
        if (IsActive) return true;
        if (!ServiceConfig.IsOnline) return false;   // no endpoint — nothing to ask

        try
        {
            // Six seconds. A timeout surfaces as TaskCanceledException, which is caught below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"TelbeRen/{ServiceConfig.AppVersion}");
            using var res = await http.GetAsync(ServiceConfig.ApiUrl + "/api/free");
            // Anything but 200 means there's nothing to apply.
            if (res.StatusCode != HttpStatusCode.OK) return false;

            // Web defaults match the JSON name "token" to Token without regard to case.
            var body = await res.Content.ReadFromJsonAsync<Response>(
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Checked before saving, so only a verified pass is ever written to the store.
            if (!Valid(body?.Token)) return false;

            try
            {
                Directory.CreateDirectory(ProfileService.Root);
                // Token is non-empty here, because it was verified just above.
                File.WriteAllText(StorePath, body!.Token!);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

            // A failed save still turns access on for this run.
            IsActive = true;
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or NotSupportedException or InvalidOperationException) { }
        return false;
    }

    /// <summary>
    /// Without a public key nothing verifies, so access stays off.
    /// </summary>
    static bool Valid(string? token) =>
        !string.IsNullOrWhiteSpace(token) &&
        ServiceConfig.PublicKey is not null &&
        SignedToken.Verify<FreePass>(token, ServiceConfig.PublicKey) is { Kind: "free-all" };

    sealed record Response(string? Token);
}
