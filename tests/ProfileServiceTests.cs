/*
 * Exercises ProfileService against the temporary config root that TestSetup sets before any test
 * runs. Each test registers a fresh profile with a random name, so tests do not collide in the
 * shared profiles file. Register and Login return null on success and a refusal message otherwise.
 * The login test closes one service before a second instance reads the same profile back.
 */
using TelbeRen.Core;
using Xunit;

namespace TelbeRen.Tests;

// remember is always false: the remembered token uses DPAPI, which exists only on Windows.
public class ProfileServiceTests
{
    /// <summary>
    /// "p" plus eight GUID hex characters gives a nine-character name, which Register accepts.
    /// </summary>
    static string NewName() => "p" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void RegisterOpensTheProfileUnderTheTestRoot()
    {
        // Confirms that Root was read after XDG_CONFIG_HOME pointed at the temp directory.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, ProfileService.Root);
        var ps = new ProfileService();
        var name = NewName();
        Assert.Null(ps.Register(name, "pass", false));
        Assert.Equal(name, ps.Current!.Name);
        Assert.True(Directory.Exists(ps.ProfileDir));
    }

    [Fact]
    public void RegisterRefusals()
    {
        var ps = new ProfileService();
        var name = NewName();
        Assert.Null(ps.Register(name, "pass", false));
        // " ab " is refused as too short, so the name is trimmed before the length check. The
        // padded upper-case duplicate below shows the existing-name lookup also trims and ignores
        // case.
        Assert.Equal("Ник должен быть не короче 3 символов", ps.Register(" ab ", "pass", false));
        Assert.Equal("Ник содержит недопустимые символы", ps.Register("a/b", "pass", false));
        Assert.Equal("Пароль должен быть не короче 4 символов", ps.Register(NewName(), "abc", false));
        Assert.Equal("Профиль с таким ником уже есть", ps.Register(" " + name.ToUpperInvariant(), "pass", false));
    }

    [Fact]
    public void LoginChecksNameAndPassword_AndFlushedSettingsComeBack()
    {
        var name = NewName();
        var first = new ProfileService();
        Assert.Null(first.Register(name, "secret", false));
        first.Settings.Crosshair.Gap = 12;
        // The second service reading Gap 12 relies on Close having written the settings out.
        first.Close();

        var next = new ProfileService();
        Assert.Equal("Профиль не найден", next.Login(name + "x", "secret", false));
        Assert.Equal("Неверный пароль", next.Login(name, "Secret", false));
        // Name matching ignores case while the password does not, as the failed "Secret" attempt
        // above shows.
        Assert.Null(next.Login(name.ToUpperInvariant(), "secret", false));
        Assert.Equal(12, next.Settings.Crosshair.Gap);
    }

    [Fact]
    public void CorruptProfilesFileGivesAnEmptyList()
    {
        Directory.CreateDirectory(ProfileService.Root);
        File.WriteAllText(Path.Combine(ProfileService.Root, "profiles.json"), "{ not json");
        // Unparsable JSON leaves the list empty instead of making the constructor throw.
        Assert.Empty(new ProfileService().Profiles);
    }
}
