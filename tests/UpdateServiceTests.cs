/*
 * Drives UpdateService with hand-built single-file manifests. With the test configuration,
 * CheckAsync finds nothing. A path that leaves the update folder is refused. The hash test serves
 * one response from an HttpListener on a free loopback port and expects the download to be
 * rejected when its SHA-256 differs from the manifest.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TelbeRen.Services;
using TelbeRen.Shared;
using Xunit;

namespace TelbeRen.Tests;

// DownloadAndInstallAsync takes the manifest as given and fetches absolute http URLs as they are,
// so a local listener serves the files without any signing key.
public class UpdateServiceTests
{
    /// <summary>
    /// The random 99.0.x version differs on each call, and Size 5 matches the five bytes of "hello"
    /// served below.
    /// </summary>
    static UpdateManifest Manifest(string path, string url, string sha) => new()
    {
        Version = "99.0." + Random.Shared.Next(1_000_000),
        Files = [new UpdateFile { Path = path, Url = url, Size = 5, Sha256 = sha }]
    };

    [Fact]
    public async Task CheckWhenNotConfiguredFindsNothing()
    {
        var u = new UpdateService();
        // The call returns null and explains itself through Status rather than throwing.
        Assert.Null(await u.CheckAsync());
        Assert.Equal("Сервер обновлений не настроен", u.Status);
    }

    [Fact]
    public async Task DownloadRefusesAPathOutOfTheUpdateFolder()
    {
        var u = new UpdateService();
        // A path climbing out with ../ makes the call return false, and Status reports the invalid
        // path.
        Assert.False(await u.DownloadAndInstallAsync(Manifest("../evil.dll", "http://127.0.0.1:9/evil.dll", "")));
        Assert.Contains("Недопустимый путь", u.Status);
    }

    [Fact]
    public async Task DownloadRefusesAFileWhoseHashDoesNotMatch()
    {
        // Binding port 0 lets the OS pick a free port. The probe is then stopped so HttpListener
        // can take that port for its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener { Prefixes = { prefix } };
        listener.Start();
        // Serves exactly one request with "hello" and closes it. Awaiting serve afterwards shows
        // the file was really fetched.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync("hello"u8.ToArray());
            ctx.Response.Close();
        });

        var u = new UpdateService();
        // The expected hash is the lower-case hex SHA-256 of "other", so the downloaded "hello"
        // cannot match and Status reports the file as damaged.
        var sha = Convert.ToHexString(SHA256.HashData("other"u8)).ToLowerInvariant();
        Assert.False(await u.DownloadAndInstallAsync(Manifest("bin/a.dll", prefix + "a.dll", sha)));
        await serve;
        Assert.Contains("повреждён", u.Status);
    }
}
