/*
 * Tests for signed licence tokens and the client's online features. A token signed with a test key
 * verifies back to its payload, a spliced token or another key yields null, and a subscription
 * ends at Until. Without an embedded public key, the service config, free access and account
 * refresh all stay off.
 */
using System.Security.Cryptography;
using TelbeRen.Core;
using TelbeRen.Services;
using TelbeRen.Shared;
using Xunit;

namespace TelbeRen.Tests;

public class LicenceTests
{
    // A throw-away key of the test's own: the app's key is not shipped, so nothing signed here passes its check.
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    [Fact]
    public void SignedTokenRoundTrip()
    {
        var token = SignedToken.Sign(new LicensePayload { Sub = "a1", Plan = "lifetime" }, Key);
        var back = SignedToken.Verify<LicensePayload>(token, Key);
        // Plan "lifetime" reads back as IsLifetime true.
        Assert.Equal(("a1", true), (back!.Sub, back.IsLifetime));
    }

    [Fact]
    public void TamperedBodyAndWrongKeyAreRefused()
    {
        var real = SignedToken.Sign(new LicensePayload { Plan = "none" }, Key).Split('.');
        // The first segment of a "lifetime" token is joined to the second segment of the "none"
        // token, so the parts no longer match and Verify returns null.
        var forged = SignedToken.Sign(new LicensePayload { Plan = "lifetime" }, Key).Split('.')[0] + "." + real[1];
        Assert.Null(SignedToken.Verify<LicensePayload>(forged, Key));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Null(SignedToken.Verify<LicensePayload>(string.Join('.', real), other));
    }

    [Fact]
    public void SubscriptionEndsAtUntil()
    {
        var p = new LicensePayload { Plan = "subscription", Until = 1000 };
        Assert.True(p.IsActiveAt(DateTimeOffset.FromUnixTimeSeconds(999)));
        // Until is exclusive: the subscription is active at 999 seconds but not at 1000. A payload
        // with no plan is inactive even at time 0.
        Assert.False(p.IsActiveAt(DateTimeOffset.FromUnixTimeSeconds(1000)));
        Assert.False(new LicensePayload { Until = 1000 }.IsActiveAt(DateTimeOffset.FromUnixTimeSeconds(0)));
    }

    [Fact]
    public void WithoutTheEmbeddedKeyOnlineFeaturesStayOff()
    {
        // TestSetup's server.json was read, yet without a key the client is not online.
        Assert.Equal("http://127.0.0.1:9", ServiceConfig.ApiUrl);
        Assert.Null(ServiceConfig.PublicKey);
        Assert.False(ServiceConfig.IsOnline);
    }

    [Fact]
    public async Task FreeAccessStaysOff_EvenWithAStoredPass()
    {
        // The pass is signed with the test key, which the client does not hold, so both the loaded
        // state and the server check must stay false.
        File.WriteAllText(Path.Combine(ProfileService.Root, "free-pass.token"),
            SignedToken.Sign(new FreePass { Kind = FreePass.AllKind }, Key));
        FreeAccess.Load();
        Assert.False(FreeAccess.IsActive);
        Assert.False(await FreeAccess.CheckServerAsync());
    }

    [Fact]
    public async Task RefreshWithoutASessionIsUnavailable()
    {
        var account = new AccountService();
        Assert.False(account.HasSession);
        Assert.Equal(LicenseCheck.Unavailable, await account.RefreshAsync());
    }
}
